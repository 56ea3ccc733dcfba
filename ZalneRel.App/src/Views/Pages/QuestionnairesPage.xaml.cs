/*
 * Lists question templates from the database in a grid, filtered by subject, and generates
 * questionnaires for a course. Each database access opens its own DI scope and DbContext, reads
 * without change tracking, and disposes the scope when the method returns. The constructor fills
 * the combo boxes before loading questions, so the subject filter already has a selection when the
 * grid is first queried. After a successful add, edit or delete the grid is reloaded from the
 * database. Generation passes the chosen course, subject, instructor and counts to
 * QuestionnaireGeneratorService and writes into a timestamped folder under Documents.
 */
using System.Windows;
using System.Windows.Controls;
using ZalneRel.App.Services.Questionnaires;
using ZalneRel.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ZalneRel.App.Views.Pages;

public partial class QuestionnairesPage : Page
{
    public QuestionnairesPage()
    {
        InitializeComponent();
        LoadCombos();
        LoadQuestions();
    }

    private void LoadCombos()
    {
        try
        {
            using var scope = App.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ZalneRel.Infrastructure.Data.ZalneRelDbContext>();
            // Only active subjects are offered, ordered by name; the same list feeds both subject
            // combos.
            var subjects = db.Subjects.AsNoTracking().Where(s => s.IsActive).OrderBy(s => s.Name).ToList();
            // A copy is made so the "(tutte)" entry goes only into the filter combo and not into
            // the generation combo.
            var subjectsWithAll = new List<Subject>(subjects);
            subjectsWithAll.Insert(0, new Subject { Name = "(tutte)" });
            QbSubjectCombo.ItemsSource = subjectsWithAll;
            QbSubjectCombo.SelectedIndex = 0;
            // The generation combo gets no placeholder, so a real subject must be chosen before
            // Generate_Click proceeds.
            GenSubjectCombo.ItemsSource = subjects;
            GenCourseCombo.ItemsSource = db.CourseInstances.AsNoTracking().OrderByDescending(c => c.StartDate).ToList();
            var instructors = db.Instructors.AsNoTracking().OrderBy(i => i.Name).ToList();
            // Generate_Click sends a null InstructorId when the selected instructor's id is
            // Guid.Empty.
            instructors.Insert(0, new Instructor { Name = "(qualunque)" });
            GenInstructorCombo.ItemsSource = instructors;
            GenInstructorCombo.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            // Load errors are shown on the generation status line, not the question status line.
            GenStatus.Text = $"Errore: {ex.Message}";
        }
    }

    private void QbFilter_Changed(object sender, SelectionChangedEventArgs e)
    {
        LoadQuestions();
    }

    private void LoadQuestions()
    {
        try
        {
            using var scope = App.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ZalneRel.Infrastructure.Data.ZalneRelDbContext>();
            IQueryable<QuestionTemplate> q = db.QuestionTemplates.AsNoTracking().AsQueryable();
            // A null selection, or an item whose SubjectId is Guid.Empty, leaves the query
            // unfiltered.
            if (QbSubjectCombo.SelectedItem is Subject sel && sel.SubjectId != Guid.Empty)
                q = q.Where(x => x.SubjectId == sel.SubjectId);
            // Rows come oldest first and are capped at 1000, so the status count never exceeds
            // 1000.
            var rows = q.OrderBy(x => x.CreatedAtUtc).Take(1000).ToList();
            // The map holds all subjects, inactive ones included; a question whose subject id is
            // missing shows an empty name.
            var subjMap = db.Subjects.AsNoTracking().ToDictionary(x => x.SubjectId, x => x.Name);
            var gridRows = rows.Select(qt =>
            {
                var opts = ParseOpts(qt.OptionsJson);
                // The first option flagged correct is shown; with no flagged option or unreadable
                // JSON the placeholder text appears.
                var correct = opts.FirstOrDefault(o => o.IsCorrect)?.Text ?? "(no correct flagged)";
                return new QbRow
                {
                    Id = qt.QuestionTemplateId,
                    SubjectName = subjMap.TryGetValue(qt.SubjectId, out var s) ? s : "",
                    Text = qt.Text,
                    CorrectOption = correct
                };
            }).ToList();
            QbGrid.ItemsSource = gridRows;
            QbStatus.Text = $"{gridRows.Count} domande";
        }
        catch (Exception ex)
        {
            QbStatus.Text = $"Errore: {ex.Message}";
        }
    }

    /// <summary>
    /// Malformed JSON or a JSON null yields an empty list, so one bad row cannot stop the grid from
    /// loading.
    /// </summary>
    private static List<QuestionOption> ParseOpts(string json)
    {
        try { return System.Text.Json.JsonSerializer.Deserialize<List<QuestionOption>>(json) ?? new(); }
        catch { return new(); }
    }

    private void AddQuestion_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new ZalneRel.App.Views.Windows.QuestionEditDialog(null) { Owner = Window.GetWindow(this) };
        // The grid is reloaded only when the dialog returns true.
        if (dlg.ShowDialog() == true) LoadQuestions();
    }

    private void EditQuestion_Click(object sender, RoutedEventArgs e)
    {
        if (QbGrid.SelectedItem is not QbRow row) return;
        var dlg = new ZalneRel.App.Views.Windows.QuestionEditDialog(row.Id) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true) LoadQuestions();
    }

    private void DeleteQuestion_Click(object sender, RoutedEventArgs e)
    {
        if (QbGrid.SelectedItem is not QbRow row) return;
        if (MessageBox.Show("Eliminare la domanda?", "Conferma", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        try
        {
            using var scope = App.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ZalneRel.Infrastructure.Data.ZalneRelDbContext>();
            // First throws if the row no longer exists; the catch below reports it in the status
            // line.
            var q = db.QuestionTemplates.First(x => x.QuestionTemplateId == row.Id);
            db.QuestionTemplates.Remove(q);
            db.SaveChanges();
            LoadQuestions();
        }
        catch (Exception ex)
        {
            QbStatus.Text = $"Errore: {ex.Message}";
        }
    }

    private void Generate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (GenCourseCombo.SelectedItem is not CourseInstance course) { GenStatus.Text = "Seleziona corso"; return; }
            if (GenSubjectCombo.SelectedItem is not Subject subject) { GenStatus.Text = "Seleziona materia"; return; }
            Instructor? instructor = GenInstructorCombo.SelectedItem as Instructor;
            // Text that does not parse falls back to 20 students and 1 group; parsed values such
            // as 0 or negatives are passed on as they are.
            int students = int.TryParse(StudentsBox.Text, out var s) ? s : 20;
            int groups = int.TryParse(GroupsBox.Text, out var g) ? g : 1;
            // The UTC timestamp (format yyyyMMdd_HHmmss) gives each run its own folder, except for
            // two runs within the same second.
            var outDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "ZalneRel", "Questionari",
                DateTime.UtcNow.ToString("yyyyMMdd_HHmmss"));
            var gen = App.Services.GetRequiredService<QuestionnaireGeneratorService>();
            // CourseTitle falls back to CourseName when Title is null, empty or whitespace.
            var result = gen.Generate(new QuestionnaireGeneratorService.GenerateRequest
            {
                CourseInstanceId = course.CourseInstanceId,
                SubjectId = subject.SubjectId,
                InstructorId = instructor != null && instructor.InstructorId != Guid.Empty ? instructor.InstructorId : (Guid?)null,
                StudentCount = students,
                GroupCount = groups,
                OutputDirectory = outDir,
                CourseTitle = string.IsNullOrWhiteSpace(course.Title) ? course.CourseName : course.Title,
                SubjectName = subject.Name
            });
            GenStatus.Text = $"Generati {result.VariantPdfPaths.Count} questionari + chiavi in: {outDir}";
            // Opening Explorer is best effort; a failure there leaves the success message in
            // place.
            try { System.Diagnostics.Process.Start("explorer.exe", outDir); } catch { }
        }
        catch (Exception ex)
        {
            GenStatus.Text = $"Errore: {ex.Message}";
        }
    }

    /// <summary>
    /// Flattened view of a QuestionTemplate for the grid; Id carries the template's primary key for
    /// the edit and delete handlers.
    /// </summary>
    public sealed class QbRow
    {
        public Guid Id { get; set; }
        public string SubjectName { get; set; } = "";
        public string Text { get; set; } = "";
        public string CorrectOption { get; set; } = "";
    }
}
