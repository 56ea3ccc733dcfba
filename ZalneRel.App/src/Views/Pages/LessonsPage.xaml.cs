/*
 * Backs a WPF page that lists lesson definitions and lets the user create, edit and delete them
 * through a form with instructor and room combo boxes. On load it fills both combo boxes, clears
 * the form and then reads all lessons into an in-memory list of grid rows, which the search box
 * filters without querying again. Selecting a grid row copies the stored lesson into the form and
 * records its id, which points Update and Delete at that lesson, while ResetForm clears the id and
 * returns to create mode. Each write path saves through the shared context, writes an audit entry,
 * shows a message, then resets the form and reloads the list.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using ZalneRel.Domain.Entities;
using ZalneRel.Infrastructure.Data;
using ZalneRel.App.Services;
using ZalneRel.App.Views.Windows;
using Microsoft.EntityFrameworkCore;

namespace ZalneRel.App.Views.Pages;

public partial class LessonsPage : Page
{
    /// <summary>
    /// The one context serves every handler, so entities read for update or delete are tracked by
    /// it and SaveChangesAsync writes the changes made to them.
    /// </summary>
    private readonly ZalneRelDbContext _dbContext;
    private readonly AuditLogger _auditLogger;
    /// <summary>
    /// Id of the lesson loaded into the form; null means create mode. Update and Delete stop while
    /// it is null, and ValidateTitleAsync uses it to skip the lesson's own row.
    /// </summary>
    private Guid? _selectedLessonId;
    /// <summary>
    /// Every lesson as last loaded; ApplyLessonSearch filters this list, so typing in the search
    /// box does not query the database until the next LoadLessonsAsync.
    /// </summary>
    private List<LessonGridRow> _allLessons = [];

    public LessonsPage(ZalneRelDbContext dbContext, AuditLogger auditLogger)
    {
        InitializeComponent();
        _dbContext = dbContext;
        _auditLogger = auditLogger;
        // Loading waits for Loaded, after InitializeComponent has created the named controls that
        // the load methods fill.
        Loaded += LessonsPage_Loaded;
    }

    private async void LessonsPage_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // The combo boxes are filled before ResetForm, which selects their placeholder entries
            // by value. A failure at any step stops the remaining steps and is shown as one error
            // box.
            await LoadInstructorsAsync();
            await LoadRoomsAsync();
            ResetForm();
            await LoadLessonsAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(BuildDetailedExceptionMessage(ex), "Lessons Load Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task LoadInstructorsAsync()
    {
        // Every instructor is listed, labelled "Name (Role)" when a role is set, or just the name;
        // a name X with role Y shows as "X (Y)".
        var instructors = await _dbContext.Instructors
            .OrderBy(x => x.Name)
            .Select(x => new InstructorComboItem(
                x.InstructorId,
                string.IsNullOrWhiteSpace(x.Role)
                    ? x.Name
                    : string.Format("{0} ({1})", x.Name, x.Role)))
            .ToListAsync();

        // The Guid.Empty placeholder comes first; GetSelectedInstructorGuidOrNull turns that id
        // into null, so choosing it stores no instructor.
        var items = new List<InstructorComboItem>
        {
            new InstructorComboItem(Guid.Empty, "— No default instructor —")
        };

        items.AddRange(instructors);

        LessonInstructorComboBox.ItemsSource = items;
        LessonInstructorComboBox.SelectedValue = Guid.Empty;
    }

    private async Task LoadRoomsAsync()
    {
        // Unlike instructors, only active rooms are offered, with the same "Name (Type)"
        // labelling.
        var rooms = await _dbContext.Rooms
            .Where(x => x.IsActive)
            .OrderBy(x => x.Name)
            .Select(x => new RoomComboItem(
                x.RoomId,
                string.IsNullOrWhiteSpace(x.Type)
                    ? x.Name
                    : string.Format("{0} ({1})", x.Name, x.Type)))
            .ToListAsync();

        var items = new List<RoomComboItem>
        {
            new RoomComboItem(Guid.Empty, "— No preferred room —")
        };

        items.AddRange(rooms);

        LessonRoomComboBox.ItemsSource = items;
        LessonRoomComboBox.SelectedValue = Guid.Empty;
    }

    private async Task LoadLessonsAsync()
    {
        // PreferredRoom is included for the grid's room name, while instructor names come from a
        // separate lookup of all instructors.
        var lessons = await _dbContext.LessonDefinitions
            .Include(x => x.PreferredRoom)
            .OrderBy(x => x.Title)
            .ToListAsync();

        // A lesson with no instructor, or with an id missing from this lookup, shows "—" in the
        // grid.
        var instructorLookup = await _dbContext.Instructors
            .ToDictionaryAsync(x => x.InstructorId, x => x.Name);

        _allLessons = lessons.Select(x => new LessonGridRow
        {
            LessonDefinitionId = x.LessonDefinitionId,
            Title = x.Title,
            ShortCode = x.ShortCode,
            Instructor = x.InstructorId.HasValue && instructorLookup.TryGetValue(x.InstructorId.Value, out var instructorName)
                ? instructorName
                : "—",
            Room = x.PreferredRoom?.Name ?? "—",
            Notes = x.Notes
        }).ToList();

        // Reapplying the current search keeps the grid filtered after a reload instead of showing
        // every lesson.
        ApplyLessonSearch();
    }

    private void ApplyLessonSearch()
    {
        IEnumerable<LessonGridRow> query = _allLessons;

        // The text is trimmed, so a search of only spaces shows the full list.
        var search = LessonSearchTextBox.Text?.Trim() ?? string.Empty;

        if (!string.IsNullOrWhiteSpace(search))
        {
            // A row matches when the text appears, ignoring case, in any of the five displayed
            // columns; "pia" matches a title "Piano Basics". Rows showing "—" for instructor or
            // room also match a search for "—".
            query = query.Where(x =>
                x.Title.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                x.ShortCode.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                x.Instructor.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                x.Room.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                x.Notes.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        LessonsDataGrid.ItemsSource = query.ToList();
    }

    private async void SaveLessonButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // With isUpdate false the duplicate-title check covers every lesson, including a
            // selected one, so Save always creates a new record even while the form is in edit
            // mode.
            var validation = await ValidateLessonFormAsync(isUpdate: false);
            if (!validation.isValid)
            {
                MessageBox.Show(validation.message, "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // model is set whenever isValid is true, because ValidateLessonFormAsync returns it
            // only on success.
            var model = validation.model!;

            // Fields not on the form get fixed values: 35 minutes, category "General", active, and
            // the next sequence number, which is read before the lesson is added and so is one
            // past the highest stored value.
            var lesson = new LessonDefinition
            {
                LessonDefinitionId = Guid.NewGuid(),
                LessonCode = model.LessonCode,
                Title = model.Title,
                ShortCode = model.ShortCode,
                InstructorId = model.InstructorId,
                PreferredRoomId = model.PreferredRoomId,
                DefaultDurationMinutes = 35,
                SequenceOrder = await GetNextSequenceOrderAsync(),
                Category = "General",
                Notes = model.Notes,
                IsActive = true
            };

            await AddLessonAsync(lesson);
        }
        catch (Exception ex)
        {
            MessageBox.Show(BuildDetailedExceptionMessage(ex), "Lesson Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Opens the add-lesson window and stores its lesson through the same title checks and save
    /// path as the Save button.
    /// </summary>
    private async void AddLessonButton_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks until the window closes; only a true result continues, and cancelling
        // returns without touching the database.
        var dialog = new AddLessonWindow { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            // Only the title of the window's lesson is checked here; its other fields are saved as
            // given.
            var titleError = await ValidateTitleAsync(dialog.CreatedLesson.Title, isUpdate: false);
            if (titleError != null)
            {
                MessageBox.Show(titleError, "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            await AddLessonAsync(dialog.CreatedLesson);
        }
        catch (Exception ex)
        {
            MessageBox.Show(BuildDetailedExceptionMessage(ex), "Lesson Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Stores a new lesson, logs it and returns the page to create mode with the list reloaded.
    /// </summary>
    private async Task AddLessonAsync(LessonDefinition lesson)
    {
        _dbContext.LessonDefinitions.Add(lesson);
        // The audit entry is written only after the save succeeds. If SaveChangesAsync throws,
        // the caller's catch shows the error and nothing is logged.
        await _dbContext.SaveChangesAsync();

        await _auditLogger.LogAsync(
            "CREATE",
            "Lesson",
            lesson.LessonDefinitionId.ToString(),
            $"Created lesson '{lesson.Title}'.");

        MessageBox.Show("Lesson saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);

        // Returning to create mode clears _selectedLessonId, so later Update or Delete clicks need
        // a new grid selection.
        ResetForm();
        await LoadLessonsAsync();
    }

    private async void UpdateLessonButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Update only works on a lesson chosen in the grid; the id stays set until ResetForm.
            if (_selectedLessonId == null)
            {
                MessageBox.Show("Please select a lesson to update.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // isUpdate true excludes the selected lesson from the duplicate search, so saving it
            // under its unchanged title passes.
            var validation = await ValidateLessonFormAsync(isUpdate: true);
            if (!validation.isValid)
            {
                MessageBox.Show(validation.message, "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var model = validation.model!;

            // Reading by id again catches a lesson removed since it was selected; the entity
            // returned is tracked, so assigning its properties is what the save writes.
            var lesson = await _dbContext.LessonDefinitions
                .FirstOrDefaultAsync(x => x.LessonDefinitionId == _selectedLessonId.Value);

            if (lesson == null)
            {
                MessageBox.Show("Selected lesson was not found.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only form-derived fields change; sequence, duration, category and active flag keep
            // their stored values, while LessonCode and ShortCode are rebuilt from the new title.
            lesson.Title = model.Title;
            lesson.LessonCode = model.LessonCode;
            lesson.ShortCode = model.ShortCode;
            lesson.InstructorId = model.InstructorId;
            // A room that is no longer active is not in the combo, which then shows no selection;
            // the lesson keeps that room unless another entry is picked.
            lesson.PreferredRoomId = LessonRoomComboBox.SelectedValue is null ? lesson.PreferredRoomId : model.PreferredRoomId;
            lesson.Notes = model.Notes;

            await _dbContext.SaveChangesAsync();

            await _auditLogger.LogAsync(
                "UPDATE",
                "Lesson",
                lesson.LessonDefinitionId.ToString(),
                $"Updated lesson '{lesson.Title}'.");

            MessageBox.Show("Lesson updated successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);

            ResetForm();
            await LoadLessonsAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(BuildDetailedExceptionMessage(ex), "Lesson Update Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void DeleteLessonButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_selectedLessonId == null)
            {
                MessageBox.Show("Please select a lesson to delete.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var lesson = await _dbContext.LessonDefinitions
                .FirstOrDefaultAsync(x => x.LessonDefinitionId == _selectedLessonId.Value);

            if (lesson == null)
            {
                MessageBox.Show("Selected lesson was not found.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The title is copied before removal for the confirmation text and the audit message.
            var lessonTitle = lesson.Title;

            // A lesson referenced by any schedule entry is not removed, and this check runs before
            // the confirmation so the user is never asked about a delete that cannot happen.
            var isUsedInSchedule = await _dbContext.ScheduleEntries
                .AnyAsync(x => x.LessonDefinitionId == lesson.LessonDefinitionId);

            if (isUsedInSchedule)
            {
                MessageBox.Show(
                    "This lesson is already used in the timetable and cannot be deleted.",
                    "Delete blocked",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var result = MessageBox.Show(
                $"Delete lesson '{lessonTitle}'?",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
                return;

            _dbContext.LessonDefinitions.Remove(lesson);
            await _dbContext.SaveChangesAsync();

            // _selectedLessonId is still set here because ResetForm runs only after logging.
            await _auditLogger.LogAsync(
                "DELETE",
                "Lesson",
                _selectedLessonId.Value.ToString(),
                $"Deleted lesson '{lessonTitle}'.");

            MessageBox.Show("Lesson deleted successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);

            ResetForm();
            await LoadLessonsAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(BuildDetailedExceptionMessage(ex), "Lesson Delete Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void LessonsDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            // ResetForm sets SelectedItem to null, which raises this event with no row; the
            // pattern match then returns early and leaves the form as reset.
            if (LessonsDataGrid.SelectedItem is not LessonGridRow row)
                return;

            // The form is filled from the stored entity rather than the grid row, because the row
            // holds names, not instructor and room ids.
            var lesson = await _dbContext.LessonDefinitions
                .FirstOrDefaultAsync(x => x.LessonDefinitionId == row.LessonDefinitionId);

            if (lesson == null)
                return;

            _selectedLessonId = lesson.LessonDefinitionId;
            LessonEditorModeTextBlock.Text = "Edit Selected Lesson";
            LessonTitleTextBox.Text = lesson.Title;
            // A lesson without instructor or room selects the Guid.Empty placeholder; the two
            // codes are not shown because they are rebuilt from the title on save.
            LessonInstructorComboBox.SelectedValue = lesson.InstructorId ?? Guid.Empty;
            LessonRoomComboBox.SelectedValue = lesson.PreferredRoomId ?? Guid.Empty;
            LessonNotesTextBox.Text = lesson.Notes;
        }
        catch (Exception ex)
        {
            MessageBox.Show(BuildDetailedExceptionMessage(ex), "Selection Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void LessonSearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyLessonSearch();
    }

    private void ResetLessonSearchButton_Click(object sender, RoutedEventArgs e)
    {
        LessonSearchTextBox.Clear();
        ApplyLessonSearch();
    }

    private void ClearFormButton_Click(object sender, RoutedEventArgs e)
    {
        ResetForm();
    }

    private void ResetForm()
    {
        // Clearing the id is what makes Update and Delete require a selection again.
        _selectedLessonId = null;
        LessonEditorModeTextBlock.Text = "Create New Lesson";
        LessonTitleTextBox.Clear();
        LessonNotesTextBox.Clear();
        LessonInstructorComboBox.SelectedValue = Guid.Empty;
        LessonRoomComboBox.SelectedValue = Guid.Empty;
        LessonsDataGrid.SelectedItem = null;
    }

    private async Task<(bool isValid, string message, LessonFormModel? model)> ValidateLessonFormAsync(bool isUpdate)
    {
        var title = LessonTitleTextBox.Text.Trim();
        var notes = LessonNotesTextBox.Text.Trim();
        // Placeholder entries and an empty selection both come back as null.
        var selectedInstructorId = GetSelectedInstructorGuidOrNull(LessonInstructorComboBox);
        var selectedRoomId = GetSelectedRoomGuidOrNull(LessonRoomComboBox);

        var titleError = await ValidateTitleAsync(title, isUpdate);
        if (titleError != null)
            return (false, titleError, null);

        // The ids are checked against the database because the combo lists were read when the page
        // loaded. The room check ignores IsActive, so any stored room passes.
        if (selectedInstructorId.HasValue)
        {
            var instructorExists = await _dbContext.Instructors
                .AnyAsync(x => x.InstructorId == selectedInstructorId.Value);

            if (!instructorExists)
                return (false, "Selected default instructor was not found.", null);
        }

        if (selectedRoomId.HasValue)
        {
            var roomExists = await _dbContext.Rooms
                .AnyAsync(x => x.RoomId == selectedRoomId.Value);

            if (!roomExists)
                return (false, "Selected preferred room was not found.", null);
        }

        // LessonCode upper-cases the title and turns each space into a dash, then trims dashes
        // from the ends only: "Piano Basics" gives "PIANO-BASICS", and two spaces in a row give
        // two dashes.
        var model = new LessonFormModel
        {
            Title = title,
            Notes = string.IsNullOrWhiteSpace(notes) ? string.Empty : notes,
            InstructorId = selectedInstructorId,
            PreferredRoomId = selectedRoomId,
            LessonCode = title.ToUpperInvariant().Replace(" ", "-").Trim('-'),
            ShortCode = BuildShortCode(title)
        };

        return (true, string.Empty, model);
    }

    /// <summary>
    /// The title is required and unique; the message of the first check it fails, or null.
    /// </summary>
    private async Task<string?> ValidateTitleAsync(string title, bool isUpdate)
    {
        // The title is compared exactly as passed; the form passes it trimmed, while the
        // add-window path passes the window's value unchanged.
        if (string.IsNullOrWhiteSpace(title))
            return "Lesson Title is required.";

        var duplicateQuery = _dbContext.LessonDefinitions
            .Where(x => x.Title == title);

        // In update mode the selected lesson is excluded so its own row is not counted as a
        // duplicate; with no selection every row counts.
        if (isUpdate && _selectedLessonId != null)
        {
            duplicateQuery = duplicateQuery.Where(x => x.LessonDefinitionId != _selectedLessonId.Value);
        }

        var duplicateExists = await duplicateQuery.AnyAsync();
        return duplicateExists ? "A lesson with the same title already exists." : null;
    }

    private async Task<int> GetNextSequenceOrderAsync()
    {
        // Casting to int? lets MaxAsync return null on an empty table instead of throwing; the
        // first lesson then gets 1, and a table whose highest value is 7 gives 8.
        var maxSequence = await _dbContext.LessonDefinitions
            .Select(x => (int?)x.SequenceOrder)
            .MaxAsync();

        return (maxSequence ?? 0) + 1;
    }

    private static string BuildShortCode(string title)
    {
        // Takes the upper-cased first letter of up to four space-separated words: "intro to piano
        // for beginners" gives "ITPF". Words joined by tabs or hyphens count as one.
        var words = title.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => x.Length >= 1 ? x.Substring(0, 1).ToUpperInvariant() : string.Empty)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Take(4)
            .ToArray();

        // "LESS" is the result when the title yields no words.
        if (words.Length == 0)
            return "LESS";

        return string.Concat(words);
    }

    private static Guid? GetSelectedInstructorGuidOrNull(ComboBox comboBox)
    {
        // Guid.Empty is the placeholder id, so it maps to null just like no selection or a value
        // that is not a Guid.
        if (comboBox.SelectedValue is Guid id && id != Guid.Empty)
            return id;

        return null;
    }

    private static Guid? GetSelectedRoomGuidOrNull(ComboBox comboBox)
    {
        if (comboBox.SelectedValue is Guid id && id != Guid.Empty)
            return id;

        return null;
    }

    private static string BuildDetailedExceptionMessage(Exception ex)
    {
        var sb = new StringBuilder();
        var current = ex;
        var depth = 0;

        // Walks the InnerException chain from the outermost exception, numbering levels from 0, so
        // a wrapped cause is shown along with its wrapper; an exception with one inner exception
        // prints Level 0 and Level 1.
        while (current != null)
        {
            sb.AppendLine($"Level {depth}: {current.GetType().FullName}");
            sb.AppendLine(current.Message);
            sb.AppendLine();
            current = current.InnerException;
            depth++;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Combo entries pairing an id with the label built in the load methods.
    /// </summary>
    private sealed record InstructorComboItem(Guid InstructorId, string DisplayName);
    private sealed record RoomComboItem(Guid RoomId, string DisplayName);

    /// <summary>
    /// Flattened display row for the grid; Instructor and Room hold names or "—" rather than ids.
    /// </summary>
    private sealed class LessonGridRow
    {
        public Guid LessonDefinitionId { get; set; }
        public string Title { get; set; } = string.Empty;
        public string ShortCode { get; set; } = string.Empty;
        public string Instructor { get; set; } = string.Empty;
        public string Room { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
    }

    /// <summary>
    /// Validated form values passed from ValidateLessonFormAsync to the save and update handlers,
    /// with both codes already derived from the title.
    /// </summary>
    private sealed class LessonFormModel
    {
        public string Title { get; set; } = string.Empty;
        public string LessonCode { get; set; } = string.Empty;
        public string ShortCode { get; set; } = string.Empty;
        public Guid? InstructorId { get; set; }
        public Guid? PreferredRoomId { get; set; }
        public string Notes { get; set; } = string.Empty;
    }
}
