using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Extensions.DependencyInjection;
using ZalneRel.App.Views.Pages;

namespace ZalneRel.App;

/// <summary>
/// The program's window: a menu of the pages and a frame that shows one of them under a title and
/// subtitle. Each menu navigation resolves its page in a new DI scope, so the scoped database
/// context lives only as long as the page is shown.
/// </summary>
public partial class MainWindow : Window
{
    private static readonly (string Title, string Subtitle, Type PageType)[] MenuPages =
    [
        ("Dashboard", "Stato del sistema, della licenza e della sincronizzazione", typeof(DashboardPage)),
        ("Course setup", "Blocco, archiviazione ed eliminazione dei corsi", typeof(CourseSetupPage)),
        ("Nuovo corso", "Wizard: materie, classi e istruttori", typeof(CourseWizardPage)),
        ("Calendario", "Pianificazione lezioni", typeof(CalendarPage)),
        ("Tabella lezioni", "Tutte le lezioni pianificate", typeof(LessonsTablePage)),
        ("Lessons", "Lesson definitions", typeof(LessonsPage)),
        ("Instructors", "Instructor management", typeof(InstructorsPage)),
        ("Rooms", "Room management", typeof(RoomsPage)),
        ("Weekly timetable", "Generate, move and export the week", typeof(WeeklyTimetablePage)),
        ("Lost time", "Fixed events and timetable reflow", typeof(LostTimePage)),
        ("PDF export", "Course timetable as PDF", typeof(PdfExportPage)),
        ("Questionari", "Banca domande e generazione", typeof(QuestionnairesPage)),
        ("Operations", "Backups, audit log and database maintenance", typeof(OperationsPage))
    ];

    private readonly IServiceScopeFactory _scopeFactory;
    private IServiceScope? _pageScope;

    public MainWindow(IServiceScopeFactory scopeFactory)
    {
        InitializeComponent();
        _scopeFactory = scopeFactory;

        foreach (var entry in MenuPages)
        {
            var button = new Button { Content = entry.Title, Margin = new Thickness(0, 0, 0, 4), Padding = new Thickness(8, 6, 8, 6), HorizontalContentAlignment = HorizontalAlignment.Left };
            button.Click += (_, _) => NavigateTo(entry.PageType, entry.Title, entry.Subtitle);
            MenuPanel.Children.Add(button);
        }

        Loaded += (_, _) => NavigateTo(typeof(DashboardPage), MenuPages[0].Title, MenuPages[0].Subtitle);
        Closed += (_, _) => _pageScope?.Dispose();
    }

    /// <summary>
    /// Shows a page that another page created; it has no scope of its own to dispose.
    /// </summary>
    public void NavigateExternal(Page page, string title, string subtitle) => Show(page, title, subtitle, null);

    private void NavigateTo(Type pageType, string title, string subtitle)
    {
        var scope = _scopeFactory.CreateScope();
        try
        {
            Show((Page)scope.ServiceProvider.GetRequiredService(pageType), title, subtitle, scope);
        }
        catch (Exception ex)
        {
            scope.Dispose();
            Services.ClientLogService.Write($"[ERROR] Navigation to {pageType.Name}: {ex}");
            MessageBox.Show(ex.Message, "ZalneRel", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Show(Page page, string title, string subtitle, IServiceScope? scope)
    {
        _pageScope?.Dispose();
        _pageScope = scope;
        TitleTextBlock.Text = title;
        SubtitleTextBlock.Text = subtitle;
        MainFrame.Navigate(page);
    }

    /// <summary>
    /// No back navigation: a page left behind may belong to a disposed scope.
    /// </summary>
    private void MainFrame_Navigated(object sender, NavigationEventArgs e)
    {
        while (MainFrame.CanGoBack)
            MainFrame.RemoveBackEntry();
    }
}
