/*
 * Shows a filterable table of scheduled lessons and can open the calendar at a chosen one. The
 * constructor fills the course and subject combos, each with a leading placeholder, and then runs
 * Refresh. Filter_Changed runs Refresh again. Refresh builds one query from the course, subject
 * and status selections and keeps the earliest 2000 entries by date and slot. It then turns class,
 * subject and instructor ids into names through dictionaries held in memory. Errors in either load
 * go to StatusText, so nothing is thrown to the page.
 */
using ZalneRel.Domain.Entities;
using ZalneRel.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ZalneRel.App.Views.Pages;

public partial class LessonsTablePage : System.Windows.Controls.Page
{
    /// <summary>
    /// One flattened grid line per schedule entry; the ids are kept so a double-click can position
    /// the calendar.
    /// </summary>
    public sealed class Row
    {
        public int ScheduleEntryId { get; set; }
        public Guid CourseInstanceId { get; set; }
        public Guid? ClassGroupId { get; set; }
        public DateTime EntryDate { get; set; }
        public int SlotNumber { get; set; }
        public string TimeRange { get; set; } = "";
        public string ClassName { get; set; } = "";
        public string SubjectName { get; set; } = "";
        public string InstructorName { get; set; } = "";
        public string LessonStatus { get; set; } = "";
        public string Notes { get; set; } = "";
    }

    public LessonsTablePage()
    {
        InitializeComponent();
        // The combos are filled first so Refresh reads their initial placeholder selections.
        LoadCombos();
        Refresh();
    }

    private void LoadCombos()
    {
        try
        {
            using var scope = App.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ZalneRelDbContext>();
            var courses = db.CourseInstances.AsNoTracking().OrderByDescending(c => c.StartDate).ToList();
            // The prepended placeholder is selected by default and stands for "no course filter";
            // the subject combo follows the same pattern.
            courses.Insert(0, new CourseInstance { CourseName = "(tutti)", Title = "(tutti)" });
            CourseCombo.ItemsSource = courses; CourseCombo.SelectedIndex = 0;

            var subjects = db.Subjects.AsNoTracking().OrderBy(s => s.Name).ToList();
            subjects.Insert(0, new Subject { Name = "(tutte)" });
            SubjectCombo.ItemsSource = subjects; SubjectCombo.SelectedIndex = 0;
        }
        catch (Exception ex) { StatusText.Text = "Errore: " + ex.Message; }
    }

    private void Filter_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => Refresh();

    private void Refresh()
    {
        try
        {
            using var scope = App.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ZalneRelDbContext>();

            var q = db.ScheduleEntries.AsNoTracking().AsQueryable();
            if (CourseCombo.SelectedItem is CourseInstance ci && ci.CourseInstanceId != Guid.Empty) q = q.Where(x => x.CourseInstanceId == ci.CourseInstanceId);
            if (SubjectCombo.SelectedItem is Subject s && s.SubjectId != Guid.Empty) q = q.Where(x => x.SubjectId == s.SubjectId);
            // The status filter compares the item's Tag, the stored LessonStatus value, with
            // LessonStatus; "(tutti)" has no Tag and applies no filter.
            if (StatusCombo.SelectedItem is System.Windows.Controls.ComboBoxItem cb && cb.Tag is string stSel) q = q.Where(x => x.LessonStatus == stSel);

            // Ordering comes before Take, so the cap drops the latest matching lessons, not
            // arbitrary ones.
            var entries = q.OrderBy(x => x.EntryDate).ThenBy(x => x.SlotNumber).Take(2000).ToList();

            // The three lookups load their whole tables once per refresh instead of joining in the
            // query.
            var classMap = db.ClassGroups.AsNoTracking().ToDictionary(x => x.ClassGroupId, x => x.Name);
            var subjectMap = db.Subjects.AsNoTracking().ToDictionary(x => x.SubjectId, x => x.Name);
            var instructorMap = db.Instructors.AsNoTracking().ToDictionary(x => x.InstructorId, x => x.Name);

            // TimeRange renders as start–end, e.g. "08:00–08:50". A missing or unknown subject
            // falls back to the entry's Title, while a missing class or instructor becomes an
            // empty string.
            var rows = entries.Select(x => new Row
            {
                ScheduleEntryId = x.ScheduleEntryId,
                CourseInstanceId = x.CourseInstanceId,
                ClassGroupId = x.ClassGroupId,
                EntryDate = x.EntryDate,
                SlotNumber = x.SlotNumber,
                TimeRange = $"{x.StartTime:hh\\:mm}–{x.EndTime:hh\\:mm}",
                ClassName = x.ClassGroupId.HasValue && classMap.TryGetValue(x.ClassGroupId.Value, out var cn) ? cn : "",
                SubjectName = x.SubjectId.HasValue && subjectMap.TryGetValue(x.SubjectId.Value, out var snn) ? snn : x.Title,
                InstructorName = x.InstructorId.HasValue && instructorMap.TryGetValue(x.InstructorId.Value, out var ins) ? ins : "",
                LessonStatus = x.LessonStatus,
                Notes = x.Notes ?? ""
            }).ToList();

            Grid.ItemsSource = rows;
            StatusText.Text = $"{rows.Count} lezioni";
        }
        catch (Exception ex) { StatusText.Text = "Errore: " + ex.Message; }
    }

    /// <summary>
    /// The calendar page is navigated to first and then positioned on the row's course, date, class
    /// and slot. If the host window is not a MainWindow, navigation is skipped but NavigateToSlot
    /// still runs.
    /// </summary>
    private void Grid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (Grid.SelectedItem is not Row r) return;
        var cal = App.Services.GetRequiredService<CalendarPage>();
        (System.Windows.Window.GetWindow(this) as MainWindow)?.NavigateExternal(cal, "Calendario", "Pianificazione lezioni");
        cal.NavigateToSlot(r.CourseInstanceId, r.EntryDate, r.ClassGroupId, r.SlotNumber);
    }

    /// <summary>
    /// Opens the calendar without positioning it on any lesson.
    /// </summary>
    private void GoCalendar_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var c = App.Services.GetRequiredService<CalendarPage>();
        (System.Windows.Window.GetWindow(this) as MainWindow)?.NavigateExternal(c, "Calendario", "Pianificazione lezioni");
    }
}
