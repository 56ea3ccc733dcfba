/*
 * Drives a weekly timetable screen. The user picks a course and one of its Sunday-to-Thursday
 * weeks, and TimetableGenerationService generates that week's lessons. The result is saved as
 * ScheduleEntries, shown in a data grid and a visual grid, and totalled in summary cards. A
 * clicked lesson card becomes the selected entry, which can be previewed and moved to another day
 * and slot, or marked as lost time through ITimetableLostTimeService; the whole week can also be
 * exported to PDF. Generation has to come first, because it fills _currentEntries,
 * _currentTimeSlots and _currentWeek, which moving, exporting and lost-time marking all read. Slot
 * times for saving and moving all come from BuildSlotWindow, and each database action opens its
 * own short-lived context from the factory.
 */
using System.Windows;
using System.Windows.Controls;
using ZalneRel.App.Controls;
using ZalneRel.App.Services.Pdf;
using ZalneRel.App.Views.Dialogs;
using ZalneRel.Application.Contracts.Timetables;
using ZalneRel.Application.Interfaces;
using ZalneRel.Application.Services;
using ZalneRel.Domain.Entities;
using ZalneRel.Domain.Enums;
using ZalneRel.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;

namespace ZalneRel.App.Views.Pages;

public partial class WeeklyTimetablePage : Page
{
    /// <summary>
    /// A factory rather than a single context: each load, generation, move and lost-time save
    /// creates and disposes its own context.
    /// </summary>
    private readonly IDbContextFactory<ZalneRelDbContext> _dbContextFactory;
    /// <summary>
    /// Generate receives only the request built by BuildGenerationRequest and returns entries,
    /// counts and messages; saving is done here, not by the service.
    /// </summary>
    private readonly TimetableGenerationService _generationService;
    /// <summary>
    /// Used only by MarkLostTimeButton_Click, which passes it the selected entry together with the
    /// shown entries.
    /// </summary>
    private readonly ITimetableLostTimeService _lostTimeService;

    /// <summary>
    /// Courses read at load, newest start date first. Combo rows hold only ids, so
    /// GetSelectedCourse and ReloadWeeksForSelectedCourse look the full course up here.
    /// </summary>
    private List<CourseInstance> _courses = [];
    /// <summary>
    /// Entries from the last generation. Both grids, the move conflict checks, lost-time marking
    /// and PDF export all work from this list, and ClearVisuals empties it whenever the course
    /// changes.
    /// </summary>
    private List<TimetableEntryDto> _currentEntries = [];
    /// <summary>
    /// Slot rows from the last generation request, kept so the visual grid and the PDF can be drawn
    /// again with the same times.
    /// </summary>
    private List<TimeSlotDefinition> _currentTimeSlots = [];

    /// <summary>
    /// The lesson card last clicked; a successful move rewrites its Day, StartSlotIndex, status and
    /// notes in place after the database save.
    /// </summary>
    private TimetableEntryDto? _selectedEntry;
    /// <summary>
    /// Set only by PreviewMoveButton_Click and cleared by every day or slot change, generation,
    /// selection, move or reset, so ApplyMoveButton_Click reuses it only while it still matches the
    /// combos.
    /// </summary>
    private MovePreviewResult? _lastMovePreview;
    // The week that _currentEntries were generated for; the week combo may have changed since.
    private WeekComboRow? _currentWeek;

    public WeeklyTimetablePage(
        IDbContextFactory<ZalneRelDbContext> dbContextFactory,
        TimetableGenerationService generationService,
        ITimetableLostTimeService lostTimeService)
    {
        InitializeComponent();
        _dbContextFactory = dbContextFactory;
        _generationService = generationService;
        _lostTimeService = lostTimeService;

        // Data loading waits for Loaded, where it can be awaited inside a try block; a failing
        // load then shows a message instead of throwing from the constructor.
        Loaded += WeeklyTimetablePage_Loaded;
        // Subscribed once here, because the constructor runs only once per page, unlike Loaded.
        VisualGrid.EntryClicked += VisualGrid_EntryClicked;
    }

    private async void WeeklyTimetablePage_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again when the page is shown again, so the handler is removed before it
        // is added, which keeps a single subscription. It must be in place before
        // LoadInitialDataAsync selects the first course, because that selection is what fills the
        // week combo.
        CourseComboBox.SelectionChanged -= CourseComboBox_SelectionChanged;
        CourseComboBox.SelectionChanged += CourseComboBox_SelectionChanged;

        try
        {
            await LoadInitialDataAsync();
            // Day options are set up after the data load; ResetSelectionPanel then clears the day
            // choice and the slot list, so no move target is preselected.
            LoadMoveDayOptions();
            ResetSelectionPanel();
        }
        catch (Exception ex)
        {
            // ex.ToString() shows the exception type and stack trace, not just its message.
            MessageBox.Show(ex.ToString(), "Timetable load error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task LoadInitialDataAsync()
    {
        // The context lives only for the course query; the list stays in _courses after the
        // context is disposed.
        await using var dbContext = await _dbContextFactory.CreateDbContextAsync();

        _courses = await dbContext.CourseInstances
            .OrderByDescending(x => x.StartDate)
            .ThenBy(x => x.CourseName)
            .ToListAsync();

        // Combo rows carry the id and a label with both course dates in dd/MM/yyyy form; the full
        // entity is looked up in _courses by id when it is needed.
        CourseComboBox.ItemsSource = _courses.Select(x => new CourseComboRow
        {
            CourseInstanceId = x.CourseInstanceId,
            DisplayName = $"{x.CourseName} [{x.StartDate:dd/MM/yyyy} - {x.EndDate:dd/MM/yyyy}]"
        }).ToList();

        // Selecting index 0 raises SelectionChanged, so the first course's weeks are built at
        // once; with no courses nothing is selected.
        if (CourseComboBox.Items.Count > 0)
            CourseComboBox.SelectedIndex = 0;
    }

    private void CourseComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ReloadWeeksForSelectedCourse();
    }

    private void ReloadWeeksForSelectedCourse()
    {
        // Weeks and all shown results are cleared first, so an empty or unknown selection leaves
        // no stale timetable from the previous course.
        WeekComboBox.ItemsSource = null;
        ClearVisuals();

        if (CourseComboBox.SelectedItem is not CourseComboRow selectedCourseRow)
            return;

        var course = _courses.FirstOrDefault(x => x.CourseInstanceId == selectedCourseRow.CourseInstanceId);
        if (course is null)
            return;

        // One row per Sunday-based week that the course touches; the first week is selected so
        // Generate can run without a further choice.
        var weeks = BuildWeekRows(course);
        WeekComboBox.ItemsSource = weeks;

        if (weeks.Count > 0)
            WeekComboBox.SelectedIndex = 0;
    }

    private async void GenerateTimetableButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (CourseComboBox.SelectedItem is not CourseComboRow selectedCourseRow)
            {
                MessageBox.Show("Select a course first.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (WeekComboBox.SelectedItem is not WeekComboRow selectedWeekRow)
            {
                MessageBox.Show("Select a week first.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // One context serves both the reads below and PersistGeneratedEntriesAsync, so the
            // replacement of this week's lessons is saved in the same context.
            await using var dbContext = await _dbContextFactory.CreateDbContextAsync();

            // The course is read again from the database instead of from _courses, so generation
            // uses the stored slot and time settings.
            var course = await dbContext.CourseInstances
                .FirstOrDefaultAsync(x => x.CourseInstanceId == selectedCourseRow.CourseInstanceId);

            if (course is null)
            {
                MessageBox.Show("Selected course not found.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only active lessons are scheduled, ordered by SequenceOrder and then Title;
            // PreferredRoom is included because BuildGenerationRequest reads the room name from
            // it.
            var lessons = await dbContext.LessonDefinitions
                .Include(x => x.PreferredRoom)
                .Where(x => x.IsActive)
                .OrderBy(x => x.SequenceOrder)
                .ThenBy(x => x.Title)
                .ToListAsync();

            // With nothing to schedule, the shown results are cleared and no database change is
            // made, so this course's saved lessons for the week stay as they were.
            if (lessons.Count == 0)
            {
                MessageBox.Show("No active lessons found.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                ClearVisuals();
                return;
            }

            // All instructors are loaded so that both lesson requests and existing entries can
            // turn an InstructorId into a name.
            var instructors = await dbContext.Instructors.ToListAsync();

            // The week runs Sunday to Thursday: the start date plus four days, with both ends
            // inclusive.
            var weekStartDate = selectedWeekRow.WeekStartDate.Date;
            var weekEndDate = weekStartDate.AddDays(4);

            // This loads entries for every course in the week, not just the selected one, so the
            // generator can see instructor and room clashes across courses. This course's own
            // lessons are left out, because the save below replaces them.
            var existingEntriesInWeek = await dbContext.ScheduleEntries
                .Include(x => x.LessonDefinition)
                    .ThenInclude(x => x!.PreferredRoom)
                .Where(x => x.EntryDate.Date >= weekStartDate && x.EntryDate.Date <= weekEndDate)
                .Where(x => !(x.CourseInstanceId == course.CourseInstanceId && x.EntryType == ScheduleEntryType.Lesson))
                .ToListAsync();

            var request = BuildGenerationRequest(
                course,
                selectedWeekRow,
                lessons,
                instructors,
                existingEntriesInWeek);

            // Generate is synchronous and works only from the request; nothing is saved until the
            // next step.
            var result = _generationService.Generate(request);

            // Saving comes before any screen state changes, so if it throws, the catch shows the
            // error and the fields still hold the previous timetable.
            await PersistGeneratedEntriesAsync(dbContext, course, selectedWeekRow, lessons, result);

            // The screen shows result.Entries as returned, including any entries that the save
            // left out for falling outside the course dates or the slot range.
            _currentEntries = result.Entries.ToList();
            _currentTimeSlots = request.TimeSlots.ToList();
            // This recorded week is what later moves, exports and lost-time marks use to turn
            // AcademicDay values into dates.
            _currentWeek = selectedWeekRow;
            _selectedEntry = null;
            _lastMovePreview = null;

            EntriesDataGrid.ItemsSource = null;
            EntriesDataGrid.ItemsSource = _currentEntries;
            VisualGrid.Render(_currentEntries, _currentTimeSlots);

            UpdateSummaryCards(result);
            ResetSelectionPanel();

            // The message lists the generator's messages when there are any, and the icon turns to
            // a warning when ConflictCount is above zero.
            MessageBox.Show(
                result.Messages.Count > 0 ? string.Join(Environment.NewLine, result.Messages) : "Timetable generated successfully.",
                "Generation completed",
                MessageBoxButton.OK,
                result.ConflictCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "Timetable generation error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task PersistGeneratedEntriesAsync(
        ZalneRelDbContext dbContext,
        CourseInstance course,
        WeekComboRow selectedWeekRow,
        List<LessonDefinition> lessons,
        TimetableGenerationResult result)
    {
        var weekStartDate = selectedWeekRow.WeekStartDate.Date;
        var weekEndDate = weekStartDate.AddDays(4);

        // Only this course's Lesson rows in the Sunday-to-Thursday window are replaced; other
        // entry types and other courses' rows in the week are kept.
        var existingLessonEntriesInWeek = await dbContext.ScheduleEntries
            .Where(x =>
                x.CourseInstanceId == course.CourseInstanceId &&
                x.EntryDate.Date >= weekStartDate &&
                x.EntryDate.Date <= weekEndDate &&
                x.EntryType == ScheduleEntryType.Lesson)
            .ToListAsync();

        // The removal is only marked here; it is sent together with the inserts below by the
        // single SaveChangesAsync at the end.
        if (existingLessonEntriesInWeek.Count > 0)
            dbContext.ScheduleEntries.RemoveRange(existingLessonEntriesInWeek);

        // Maps generated lesson titles back to their definitions; ToDictionary throws if two
        // active lessons share a title, and that exception reaches the caller's catch.
        var lessonLookup = lessons.ToDictionary(x => x.Title, x => x);

        foreach (var entry in result.Entries)
        {
            // The day's offset from the week's Sunday gives the real date; days before the course
            // start or after its end, in the first or last week, are not saved.
            var actualDate = ResolveDateFromAcademicDay(selectedWeekRow.WeekStartDate, entry.Day);
            if (actualDate < course.StartDate.Date || actualDate > course.EndDate.Date)
                continue;

            // Entries whose start slot or length do not fit the day's capacity get no time window
            // and are not saved.
            var slotWindow = BuildSlotWindow(course, entry.Day, entry.StartSlotIndex, entry.DurationSlots);
            if (slotWindow is null)
                continue;

            // A title with no matching definition is still saved, with a null LessonDefinitionId.
            lessonLookup.TryGetValue(entry.LessonTitle, out var lessonDefinition);

            // SlotNumber and SequenceIndex both hold the start slot, and ApplyMoveAsync later
            // finds the row by date, slot number and title. Notes hold the status, followed by ":
            // " and the conflict details when there are any; the colour follows the status, with
            // grey as the fallback.
            dbContext.ScheduleEntries.Add(new ScheduleEntry
            {
                CourseInstanceId = course.CourseInstanceId,
                EntryDate = actualDate,
                StartTime = slotWindow.Value.Start,
                EndTime = slotWindow.Value.End,
                SlotNumber = entry.StartSlotIndex,
                EntryType = ScheduleEntryType.Lesson,
                Title = entry.LessonTitle,
                LessonDefinitionId = lessonDefinition?.LessonDefinitionId,
                SequenceIndex = entry.StartSlotIndex,
                Notes = string.IsNullOrWhiteSpace(entry.ConflictDetails)
                    ? entry.Status.ToString()
                    : $"{entry.Status}: {entry.ConflictDetails}",
                ColorHex = entry.Status switch
                {
                    TimetableEntryStatus.Ok => "#4CAF50",
                    TimetableEntryStatus.Warning => "#FFB300",
                    TimetableEntryStatus.Conflict => "#E53935",
                    _ => "#90A4AE"
                }
            });
        }

        // One save covers both the removed and the added rows.
        await dbContext.SaveChangesAsync();
    }

    private void VisualGrid_EntryClicked(object? sender, TimetableEntryDto entry)
    {
        // A new selection makes any earlier preview outdated.
        _selectedEntry = entry;
        _lastMovePreview = null;

        UpdateSelectionPanel(entry);
        // Day options are rebuilt, and the day and slot combos are then set to the entry's current
        // position, so a move starts from where the lesson is. The slot list for that day is
        // loaded before the slot value is set, because the value has to be one of the listed
        // slots.
        LoadMoveDayOptions();

        MoveDayComboBox.SelectedValue = entry.Day;
        LoadMoveSlotOptions(entry.Day);
        MoveSlotComboBox.SelectedValue = entry.StartSlotIndex;

        // The selection is cleared first so the grid's selection is set afresh even if it already
        // held this entry; the grid is then scrolled to it.
        EntriesDataGrid.SelectedItem = null;
        EntriesDataGrid.SelectedItem = entry;
        EntriesDataGrid.ScrollIntoView(entry);
    }

    private void UpdateSelectionPanel(TimetableEntryDto entry)
    {
        // An empty title, instructor or room is shown as "-".
        SelectedLessonTextBlock.Text = string.IsNullOrWhiteSpace(entry.LessonTitle) ? "-" : entry.LessonTitle;
        SelectedInstructorTextBlock.Text = string.IsNullOrWhiteSpace(entry.InstructorName) ? "-" : entry.InstructorName;
        SelectedRoomTextBlock.Text = string.IsNullOrWhiteSpace(entry.RoomName) ? "-" : entry.RoomName;
        SelectedDayTextBlock.Text = entry.Day.ToString();
        SelectedSlotTextBlock.Text = entry.StartSlotIndex.ToString();
        SelectedStatusTextBlock.Text = entry.Status.ToString();
        // Conflict details take precedence over notes; with neither, a no-issues text is shown.
        SelectedNotesTextBlock.Text =
            !string.IsNullOrWhiteSpace(entry.ConflictDetails)
                ? entry.ConflictDetails
                : string.IsNullOrWhiteSpace(entry.Notes)
                    ? "No issues reported for this entry."
                    : entry.Notes;

        MovePreviewTextBlock.Text = "Select a new day and slot, then click Preview Move.";
    }

    private void ResetSelectionPanel()
    {
        SelectedLessonTextBlock.Text = "No lesson selected";
        SelectedInstructorTextBlock.Text = "-";
        SelectedRoomTextBlock.Text = "-";
        SelectedDayTextBlock.Text = "-";
        SelectedSlotTextBlock.Text = "-";
        SelectedStatusTextBlock.Text = "-";
        SelectedNotesTextBlock.Text = "Select a lesson card to inspect details.";
        MovePreviewTextBlock.Text = "Select a lesson, choose a new day and slot, then preview the move.";

        // Clearing the day combo and the slot list leaves no move target, so BuildMovePreview asks
        // for a day before anything can be moved.
        EntriesDataGrid.SelectedItem = null;
        MoveDayComboBox.SelectedItem = null;
        MoveSlotComboBox.ItemsSource = null;
    }

    private void ClearSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        // Only the selection and the preview are dropped; the generated timetable and _currentWeek
        // stay.
        _selectedEntry = null;
        _lastMovePreview = null;
        ResetSelectionPanel();
    }

    private void MoveDayComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Slot choices depend on the day, since Thursday has its own slot count; when the chosen
        // day is the entry's own day, its current slot is preselected.
        if (MoveDayComboBox.SelectedValue is AcademicDay selectedDay)
        {
            LoadMoveSlotOptions(selectedDay);

            if (_selectedEntry is not null && _selectedEntry.Day == selectedDay)
                MoveSlotComboBox.SelectedValue = _selectedEntry.StartSlotIndex;
        }
        else
        {
            // With no day chosen, no slots are offered.
            MoveSlotComboBox.ItemsSource = null;
        }

        // After any day change the preview no longer matches the combos.
        _lastMovePreview = null;
    }

    /// <summary>
    /// Any slot change makes the earlier preview outdated too.
    /// </summary>
    private void MoveSlotComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => _lastMovePreview = null;

    private void PreviewMoveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedEntry is null)
        {
            MessageBox.Show("Select a lesson card first.", "Move Lesson", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // BuildMovePreview returns null only after showing its own warning, so nothing more is
        // shown here; a non-null preview is kept for ApplyMoveButton_Click.
        var preview = BuildMovePreview();
        if (preview is null)
            return;

        _lastMovePreview = preview;
        MovePreviewTextBlock.Text = preview.Message;
    }

    private async void ApplyMoveButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_selectedEntry is null)
            {
                MessageBox.Show("Select a lesson card first.", "Move Lesson", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // If no preview was made, or the day or slot was changed after one, a fresh preview is
            // built from the current combo values.
            var preview = _lastMovePreview ?? BuildMovePreview();
            if (preview is null)
                return;

            // A move to the same day and slot is refused before any database work.
            if (preview.NewDay == _selectedEntry.Day && preview.NewSlot == _selectedEntry.StartSlotIndex)
            {
                MessageBox.Show("The lesson is already in the selected slot.", "Move Lesson", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The database row is updated first, and the in-memory entry changes only if that save
            // succeeds, so a failure leaves the shown entry where it was.
            await ApplyMoveAsync(_selectedEntry, preview);

            // IsConflict follows the preview status; the entry keeps its DurationSlots.
            _selectedEntry.Day = preview.NewDay;
            _selectedEntry.StartSlotIndex = preview.NewSlot;
            _selectedEntry.Status = preview.Status;
            _selectedEntry.IsConflict = preview.Status == TimetableEntryStatus.Conflict;
            _selectedEntry.ConflictDetails = preview.ConflictDetails;
            _selectedEntry.Notes = preview.Notes;

            // Redraws both grids and the counts from _currentEntries, then selects the moved entry
            // again.
            RefreshVisualState();
            UpdateSelectionPanel(_selectedEntry);
            MovePreviewTextBlock.Text = "Move applied successfully.";
            _lastMovePreview = null;

            MessageBox.Show(
                preview.Status == TimetableEntryStatus.Conflict
                    ? "Move applied, but the lesson still has conflicts."
                    : "Lesson moved successfully.",
                "Move Lesson",
                MessageBoxButton.OK,
                preview.Status == TimetableEntryStatus.Conflict
                    ? MessageBoxImage.Warning
                    : MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "Move Lesson error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private MovePreviewResult? BuildMovePreview()
    {
        if (_selectedEntry is null)
            return null;

        // A missing day or slot choice is reported with a message and gives null.
        if (MoveDayComboBox.SelectedValue is not AcademicDay newDay)
        {
            MessageBox.Show("Select the new day.", "Move Lesson", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        if (MoveSlotComboBox.SelectedValue is not int newSlot)
        {
            MessageBox.Show("Select the new slot.", "Move Lesson", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        // Capacity comes from the course in _courses that matches the chosen course row.
        var course = GetSelectedCourse();
        if (course is null)
        {
            MessageBox.Show("Selected course not found.", "Move Lesson", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        // Out-of-range choices come back as Conflict previews, not null. If such a preview is
        // applied, ApplyMoveAsync gets no slot window for it and throws, and its caller shows that
        // as an error.
        var slotCapacity = GetSlotCapacity(course, newDay);
        if (newSlot < 1 || newSlot > slotCapacity)
        {
            return new MovePreviewResult
            {
                NewDay = newDay,
                NewSlot = newSlot,
                Status = TimetableEntryStatus.Conflict,
                ConflictDetails = "Selected slot is outside the available range for that day.",
                Notes = "Invalid slot selection.",
                Message = "Conflict preview: the selected slot is outside the available range for that day."
            };
        }

        // Checks that the whole lesson fits. With 6 slots on the day, a 2-slot lesson may start at
        // slot 5 (5 + 2 - 1 = 6) but not at slot 6 (6 + 2 - 1 = 7); a duration below 1 counts as
        // 1.
        if (newSlot + Math.Max(1, _selectedEntry.DurationSlots) - 1 > slotCapacity)
        {
            return new MovePreviewResult
            {
                NewDay = newDay,
                NewSlot = newSlot,
                Status = TimetableEntryStatus.Conflict,
                ConflictDetails = "Lesson duration exceeds the remaining slots of the selected day.",
                Notes = "Invalid duration for destination slot.",
                Message = "Conflict preview: the lesson does not fit in the selected destination."
            };
        }

        // Clashes are checked only against the shown entries, not against the database.
        var conflicts = FindMoveConflicts(_selectedEntry, newDay, newSlot);

        // Any conflict makes the whole preview a Conflict, and the details are joined with " | ".
        var status = conflicts.Count == 0
            ? TimetableEntryStatus.Ok
            : TimetableEntryStatus.Conflict;

        var conflictDetails = conflicts.Count == 0
            ? string.Empty
            : string.Join(" | ", conflicts);

        var notes = conflicts.Count == 0
            ? "Moved manually."
            : "Moved manually with conflicts.";

        var message = conflicts.Count == 0
            ? $"Preview OK: {_selectedEntry.LessonTitle} can be moved to {newDay}, slot {newSlot}."
            : "Conflict preview: " + conflictDetails;

        return new MovePreviewResult
        {
            NewDay = newDay,
            NewSlot = newSlot,
            Status = status,
            ConflictDetails = conflictDetails,
            Notes = notes,
            Message = message
        };
    }

    private List<string> FindMoveConflicts(TimetableEntryDto entry, AcademicDay newDay, int newSlot)
    {
        var conflicts = new List<string>();

        // The moving entry is skipped by Id, so it never clashes with its own old position.
        foreach (var other in _currentEntries.Where(x => x.Id != entry.Id))
        {
            if (other.Day != newDay)
                continue;

            // Only entries on the target day whose slot ranges overlap can clash. Each of them is
            // then checked for instructor, room and course in turn, so one entry can add up to
            // three messages.
            if (!Overlaps(newSlot, entry.DurationSlots, other.StartSlotIndex, other.DurationSlots))
                continue;

            // Names are compared ignoring case, and an empty instructor or room name never
            // clashes.
            if (!string.IsNullOrWhiteSpace(entry.InstructorName) &&
                string.Equals(entry.InstructorName, other.InstructorName, StringComparison.OrdinalIgnoreCase))
            {
                conflicts.Add($"Instructor conflict: {entry.InstructorName}");
            }

            if (!string.IsNullOrWhiteSpace(entry.RoomName) &&
                string.Equals(entry.RoomName, other.RoomName, StringComparison.OrdinalIgnoreCase))
            {
                conflicts.Add($"Room conflict: {entry.RoomName}");
            }

            // Two overlapping entries of the same course clash whatever their instructor or room.
            if (entry.CourseId == other.CourseId)
            {
                conflicts.Add("Course double booking detected.");
            }
        }

        // Repeated messages from several overlapping entries collapse into one; for example, two
        // overlapping lessons of the same course yield "Course double booking detected." only
        // once.
        return conflicts.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private async Task ApplyMoveAsync(TimetableEntryDto entry, MovePreviewResult preview)
    {
        // The course comes from the combo, but the week comes from _currentWeek, the week that was
        // generated.
        if (CourseComboBox.SelectedItem is not CourseComboRow selectedCourseRow)
            throw new InvalidOperationException("No course selected.");

        if (_currentWeek is not WeekComboRow selectedWeekRow)
            throw new InvalidOperationException("No week selected.");

        var course = GetSelectedCourse();
        if (course is null)
            throw new InvalidOperationException("Selected course could not be resolved.");

        await using var dbContext = await _dbContextFactory.CreateDbContextAsync();

        // Dates are worked out from the week that was generated, even when the week combo has
        // changed since.
        var originalDate = ResolveDateFromAcademicDay(selectedWeekRow.WeekStartDate, entry.Day);
        var destinationDate = ResolveDateFromAcademicDay(selectedWeekRow.WeekStartDate, preview.NewDay);

        // The row is found by course, Lesson type, original date, slot number and title, the same
        // fields PersistGeneratedEntriesAsync writes; if several rows match, the one with the
        // highest SequenceIndex is moved.
        var scheduleEntry = await dbContext.ScheduleEntries
            .Where(x =>
                x.CourseInstanceId == selectedCourseRow.CourseInstanceId &&
                x.EntryType == ScheduleEntryType.Lesson &&
                x.EntryDate.Date == originalDate.Date &&
                x.SlotNumber == entry.StartSlotIndex &&
                x.Title == entry.LessonTitle)
            .OrderByDescending(x => x.SequenceIndex)
            .FirstOrDefaultAsync();

        if (scheduleEntry is null)
            throw new InvalidOperationException("The selected lesson could not be found in the database.");

        // The window uses the entry's own duration on the new day; null means the slot or the run
        // does not fit that day's capacity.
        var slotWindow = BuildSlotWindow(course, preview.NewDay, preview.NewSlot, entry.DurationSlots);
        if (slotWindow is null)
            throw new InvalidOperationException("The destination slot is invalid.");

        // SlotNumber and SequenceIndex both take the new slot, as generated rows do, so a later
        // move can find the row again by its new slot.
        scheduleEntry.EntryDate = destinationDate;
        scheduleEntry.StartTime = slotWindow.Value.Start;
        scheduleEntry.EndTime = slotWindow.Value.End;
        scheduleEntry.SlotNumber = preview.NewSlot;
        scheduleEntry.SequenceIndex = preview.NewSlot;
        // Notes and colour follow the same status rules as in PersistGeneratedEntriesAsync.
        scheduleEntry.Notes = string.IsNullOrWhiteSpace(preview.ConflictDetails)
            ? preview.Status.ToString()
            : $"{preview.Status}: {preview.ConflictDetails}";
        scheduleEntry.ColorHex = preview.Status switch
        {
            TimetableEntryStatus.Ok => "#4CAF50",
            TimetableEntryStatus.Warning => "#FFB300",
            TimetableEntryStatus.Conflict => "#E53935",
            _ => "#90A4AE"
        };

        await dbContext.SaveChangesAsync();
    }

    private void RefreshVisualState()
    {
        // Reset to null first, because assigning the same list instance again would not refresh
        // the grid; this way the rows are rebuilt from the edited entries.
        EntriesDataGrid.ItemsSource = null;
        EntriesDataGrid.ItemsSource = _currentEntries;
        VisualGrid.Render(_currentEntries, _currentTimeSlots);

        // A result holding only the current entries lets UpdateSummaryCards refresh the cards
        // without running the generator again.
        var result = new TimetableGenerationResult
        {
            Entries = _currentEntries
        };

        UpdateSummaryCards(result);

        // The selection is restored because rebinding the grid drops it.
        if (_selectedEntry is not null)
        {
            EntriesDataGrid.SelectedItem = _selectedEntry;
            EntriesDataGrid.ScrollIntoView(_selectedEntry);
        }
    }

    private void LoadMoveDayOptions()
    {
        // Only Sunday to Thursday are offered, the same five days that generation uses.
        MoveDayComboBox.ItemsSource = new List<AcademicDayRow>
        {
            new() { Value = AcademicDay.Sunday, DisplayName = "Sunday" },
            new() { Value = AcademicDay.Monday, DisplayName = "Monday" },
            new() { Value = AcademicDay.Tuesday, DisplayName = "Tuesday" },
            new() { Value = AcademicDay.Wednesday, DisplayName = "Wednesday" },
            new() { Value = AcademicDay.Thursday, DisplayName = "Thursday" }
        };
    }

    private void LoadMoveSlotOptions(AcademicDay day)
    {
        // Without a course, the slot list is emptied.
        var course = GetSelectedCourse();
        if (course is null)
        {
            MoveSlotComboBox.ItemsSource = null;
            return;
        }

        var slotCapacity = GetSlotCapacity(course, day);
        // Slots are offered from 1 to the day's capacity, for example 1 to 6 for a capacity of 6;
        // a capacity of 0 gives an empty list.
        MoveSlotComboBox.ItemsSource = Enumerable.Range(1, slotCapacity)
            .Select(x => new SlotRow { Value = x, DisplayName = $"Slot {x}" })
            .ToList();
    }

    private CourseInstance? GetSelectedCourse()
    {
        if (CourseComboBox.SelectedItem is not CourseComboRow selectedCourseRow)
            return null;

        return _courses.FirstOrDefault(x => x.CourseInstanceId == selectedCourseRow.CourseInstanceId);
    }

    /// <summary>
    /// Thursday has its own slot count; every other day uses NormalDaySlotCount.
    /// </summary>
    private static int GetSlotCapacity(CourseInstance course, AcademicDay day) =>
        day == AcademicDay.Thursday ? course.ThursdaySlotCount : course.NormalDaySlotCount;

    private void UpdateSummaryCards(TimetableGenerationResult result)
    {
        // The first three cards show the result's count properties; the total is the number of
        // entries.
        OkCountTextBlock.Text = result.OkCount.ToString();
        WarningCountTextBlock.Text = result.WarningCount.ToString();
        ConflictCountTextBlock.Text = result.ConflictCount.ToString();
        TotalEntriesTextBlock.Text = result.Entries.Count.ToString();
    }

    private void ClearVisuals()
    {
        // _currentWeek is kept, but with _currentEntries empty and no selection, export, moving
        // and lost-time marking all stop at their checks.
        _currentEntries = [];
        _currentTimeSlots = [];
        _selectedEntry = null;
        _lastMovePreview = null;

        EntriesDataGrid.ItemsSource = null;
        // The visual grid is drawn empty instead of being left showing the old week.
        VisualGrid.Render(Array.Empty<TimetableEntryDto>(), Array.Empty<TimeSlotDefinition>());

        OkCountTextBlock.Text = "0";
        WarningCountTextBlock.Text = "0";
        ConflictCountTextBlock.Text = "0";
        TotalEntriesTextBlock.Text = "0";

        ResetSelectionPanel();
    }

    private static TimetableGenerationRequest BuildGenerationRequest(
        CourseInstance course,
        WeekComboRow selectedWeekRow,
        List<LessonDefinition> lessons,
        List<Instructor> instructors,
        List<ScheduleEntry> existingEntriesInWeek)
    {
        // Maps instructor ids to names; ToDictionary needs every InstructorId to be unique.
        var instructorLookup = instructors.ToDictionary(x => x.InstructorId, x => x.Name);

        var days = new List<AcademicDay>
        {
            AcademicDay.Sunday,
            AcademicDay.Monday,
            AcademicDay.Tuesday,
            AcademicDay.Wednesday,
            AcademicDay.Thursday
        };

        // Time rows cover the longer of the two day lengths, so a longer Thursday still gets rows
        // for its extra slots.
        var maxSlotsInWeek = Math.Max(course.NormalDaySlotCount, course.ThursdaySlotCount);
        var timeSlots = new List<TimeSlotDefinition>();

        for (var slotIndex = 1; slotIndex <= maxSlotsInWeek; slotIndex++)
        {
            // Slot times are built from the day with the most slots, so every slot index up to
            // maxSlotsInWeek gets a row; the times are the same on every day.
            var slotWindow = BuildSlotWindow(course, course.ThursdaySlotCount > course.NormalDaySlotCount ? AcademicDay.Thursday : AcademicDay.Sunday, slotIndex, 1);
            // A slot that has no window is left out of the rows.
            if (slotWindow is null)
                continue;

            timeSlots.Add(new TimeSlotDefinition
            {
                Index = slotIndex,
                Label = $"Slot {slotIndex}",
                StartTime = slotWindow.Value.Start.ToString(@"hh\:mm"),
                EndTime = slotWindow.Value.End.ToString(@"hh\:mm")
            });
        }

        // CourseCode is the first 8 hex digits of the course id in "N" format, in upper case.
        // DurationSlots rounds lesson minutes up to whole slots: 90 minutes with 45-minute slots
        // gives 2, 100 gives 3, and 0 gives 1. A lesson length of 0 is treated as 1 minute to
        // avoid dividing by zero. Every lesson may use all five days, and each gets its own copy
        // of the list.
        var lessonRequests = lessons.Select(x => new TimetableLessonRequest
        {
            CourseCode = course.CourseInstanceId.ToString("N")[..8].ToUpperInvariant(),
            CourseName = course.CourseName,
            LessonTitle = x.Title,
            InstructorName = x.InstructorId.HasValue && instructorLookup.TryGetValue(x.InstructorId.Value, out var instructorName)
                ? instructorName
                : string.Empty,
            RoomName = x.PreferredRoom?.Name ?? string.Empty,
            DurationSlots = Math.Max(1, (int)Math.Ceiling(x.DefaultDurationMinutes / (double)Math.Max(1, course.LessonDurationMinutes))),
            PreferredDays = [.. days]
        }).ToList();

        // Existing entries get new random Ids, so they never match a saved row or an entry from an
        // earlier generation; the instructor is known only through the linked lesson definition.
        var existingEntries = existingEntriesInWeek.Select(x =>
        {
            var lessonDefinition = x.LessonDefinition;
            var instructorName =
                lessonDefinition?.InstructorId is Guid id && instructorLookup.TryGetValue(id, out var name)
                    ? name
                    : string.Empty;

            // Day comes from the entry's date, and the query covers only Sunday to Thursday, so
            // the Sunday fallback in MapDayOfWeek does not come into play here. Entries stored
            // with the Conflict type stay Conflict; all others count as Ok.
            return new TimetableEntryDto
            {
                Id = Guid.NewGuid(),
                CourseId = x.CourseInstanceId,
                CourseCode = x.CourseInstanceId.ToString("N")[..8].ToUpperInvariant(),
                CourseName = string.Empty,
                Day = MapDayOfWeek(x.EntryDate.DayOfWeek),
                StartSlotIndex = x.SlotNumber,
                DurationSlots = Math.Max(1, EstimateDurationSlots(course, MapDayOfWeek(x.EntryDate.DayOfWeek), x.StartTime, x.EndTime)),
                LessonTitle = x.Title,
                InstructorName = instructorName,
                RoomName = lessonDefinition?.PreferredRoom?.Name ?? string.Empty,
                Notes = x.Notes ?? string.Empty,
                Status = x.EntryType == ScheduleEntryType.Conflict ? TimetableEntryStatus.Conflict : TimetableEntryStatus.Ok
            };
        }).ToList();

        // Per-day capacities follow GetSlotCapacity: Thursday has its own count, and the other
        // four days use the normal count.
        return new TimetableGenerationRequest
        {
            CourseId = course.CourseInstanceId,
            WeekLabel = selectedWeekRow.DisplayName,
            Days = days,
            TimeSlots = timeSlots,
            SlotCapacityByDay = new Dictionary<AcademicDay, int>
            {
                [AcademicDay.Sunday] = course.NormalDaySlotCount,
                [AcademicDay.Monday] = course.NormalDaySlotCount,
                [AcademicDay.Tuesday] = course.NormalDaySlotCount,
                [AcademicDay.Wednesday] = course.NormalDaySlotCount,
                [AcademicDay.Thursday] = course.ThursdaySlotCount
            },
            Lessons = lessonRequests,
            ExistingEntries = existingEntries
        };
    }

    private static List<WeekComboRow> BuildWeekRows(CourseInstance course)
    {
        // Both ends are moved back to their Sunday, so a partial first or last week still gets a
        // row.
        var firstAcademicSunday = GetAcademicWeekStart(course.StartDate.Date);
        var lastAcademicSunday = GetAcademicWeekStart(course.EndDate.Date);

        // A course from a Tuesday to the Monday 13 days later spans Sundays 14 days apart, so 14 /
        // 7 + 1 = 3 weeks; an end before the start would give less than 1, which is raised to 1.
        var totalWeeks = (lastAcademicSunday - firstAcademicSunday).Days / 7 + 1;
        if (totalWeeks < 1)
            totalWeeks = 1;

        var result = new List<WeekComboRow>();

        for (var i = 0; i < totalWeeks; i++)
        {
            var weekStartDate = firstAcademicSunday.AddDays(i * 7);
            // The label's end is the Thursday, four days after the Sunday.
            var weekEndDate = weekStartDate.AddDays(4);

            result.Add(new WeekComboRow
            {
                WeekNumber = i + 1,
                WeekStartDate = weekStartDate,
                DisplayName = $"Week {i + 1} ({weekStartDate:dd/MM} - {weekEndDate:dd/MM})"
            });
        }

        return result;
    }

    private static DateTime GetAcademicWeekStart(DateTime date)
    {
        // DayOfWeek counts Sunday as 0, so this steps back to the Sunday on or before the date: a
        // Wednesday (3) goes back three days, and a Sunday stays where it is.
        var dayOfWeek = (int)date.DayOfWeek;
        return date.AddDays(-dayOfWeek).Date;
    }

    /// <summary>
    /// The AcademicDay's numeric value is used as the number of days after the week's Sunday.
    /// </summary>
    private static DateTime ResolveDateFromAcademicDay(DateTime weekStartDate, AcademicDay day) =>
        weekStartDate.Date.AddDays((int)day);

    /// <summary>
    /// Friday and Saturday have no academic day and fall back to Sunday.
    /// </summary>
    private static AcademicDay MapDayOfWeek(DayOfWeek dayOfWeek) => dayOfWeek switch
    {
        DayOfWeek.Sunday => AcademicDay.Sunday,
        DayOfWeek.Monday => AcademicDay.Monday,
        DayOfWeek.Tuesday => AcademicDay.Tuesday,
        DayOfWeek.Wednesday => AcademicDay.Wednesday,
        DayOfWeek.Thursday => AcademicDay.Thursday,
        _ => AcademicDay.Sunday
    };

    private static int EstimateDurationSlots(CourseInstance course, AcademicDay day, TimeSpan start, TimeSpan end)
    {
        // Counts the day's slots that start inside the entry's window, so the breaks between them
        // are not counted as lessons. Example: with 35-minute lessons and a 30-minute long break
        // after slot 3, an entry over slots 3 and 4 runs 105 minutes and gives 2 slots. The result
        // is at least 1 even for zero or negative spans.
        var slotsInWindow = Enumerable.Range(1, GetSlotCapacity(course, day))
            .Count(slot => BuildSlotWindow(course, day, slot, 1) is { } window && window.Start >= start && window.Start < end);
        return Math.Max(1, slotsInWindow);
    }

    /// <summary>
    /// Ranges are inclusive, and durations below 1 count as 1: slots 2 to 3 (start 2, length 2)
    /// overlap slot 3 but not slot 4.
    /// </summary>
    private static bool Overlaps(int start1, int duration1, int start2, int duration2)
    {
        var end1 = start1 + Math.Max(1, duration1) - 1;
        var end2 = start2 + Math.Max(1, duration2) - 1;
        return start1 <= end2 && start2 <= end1;
    }

    private static (TimeSpan Start, TimeSpan End)? BuildSlotWindow(
        CourseInstance course,
        AcademicDay day,
        int startSlotIndex,
        int durationSlots)
    {
        // Uses the same capacity rule as GetSlotCapacity; the start and the last slot of the run
        // must both lie within it, or the result is null.
        var capacity = day == AcademicDay.Thursday ? course.ThursdaySlotCount : course.NormalDaySlotCount;

        if (startSlotIndex < 1 || startSlotIndex > capacity)
            return null;

        if (startSlotIndex + Math.Max(1, durationSlots) - 1 > capacity)
            return null;

        // Walks the day from DayStartTime. Each slot lasts LessonDurationMinutes, a short break
        // follows every slot, and after slot LongBreakAfterSlot the long break is added on top.
        // With an 08:00 start, 45-minute lessons, a 5-minute short break and a 20-minute long
        // break after slot 2, slot 2 is 08:50 to 09:35 and slot 3 starts at 10:00, so start 2 with
        // length 2 gives 08:50 to 10:45.
        var currentStart = course.DayStartTime;
        TimeSpan? selectedStart = null;
        TimeSpan? selectedEnd = null;

        for (var slot = 1; slot <= capacity; slot++)
        {
            var slotStart = currentStart;
            var slotEnd = slotStart.Add(TimeSpan.FromMinutes(course.LessonDurationMinutes));

            if (slot == startSlotIndex)
                selectedStart = slotStart;

            // The loop stops at the run's last slot, so breaks after it never affect the result;
            // for a single slot, start and end are set in the same pass.
            if (slot == startSlotIndex + Math.Max(1, durationSlots) - 1)
            {
                selectedEnd = slotEnd;
                break;
            }

            currentStart = slotEnd.Add(TimeSpan.FromMinutes(course.ShortBreakMinutes));

            if (slot == course.LongBreakAfterSlot)
                currentStart = currentStart.Add(TimeSpan.FromMinutes(course.LongBreakMinutes));
        }

        if (selectedStart is null || selectedEnd is null)
            return null;

        return (selectedStart.Value, selectedEnd.Value);
    }

    /// <summary>
    /// Exports the shown week as it is on screen: the selected course, the generated week, the
    /// current entries and slots.
    /// </summary>
    private void ExportPdfButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Export needs a generated week: entries, a course row and _currentWeek must all be
            // present.
            if (_currentEntries.Count == 0 ||
                CourseComboBox.SelectedItem is not CourseComboRow selectedCourseRow ||
                _currentWeek is not WeekComboRow selectedWeekRow)
            {
                MessageBox.Show("Nothing to export yet: generate the timetable first.", "Export PDF", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The suggested file name uses the generated week's number.
            var saveDialog = new SaveFileDialog
            {
                Title = "Export weekly timetable PDF",
                Filter = "PDF files (*.pdf)|*.pdf",
                FileName = $"Weekly_Timetable_Week{selectedWeekRow.WeekNumber}.pdf"
            };

            if (saveDialog.ShowDialog() != true)
                return;

            // The exporter receives the course label from the combo, the label of the generated
            // week, and the same entries and slot rows as the visual grid.
            new WeeklyTimetablePdfExporter().Export(
                saveDialog.FileName,
                selectedCourseRow.DisplayName,
                selectedWeekRow.DisplayName,
                _currentEntries,
                _currentTimeSlots);

            MessageBox.Show($"PDF exported successfully: {saveDialog.FileName}", "Export PDF", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Only the message is shown here, while the other handlers show the full exception
            // text.
            MessageBox.Show(ex.Message, "PDF Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Marks the selected lesson lost with the dialog's recovery mode, on the shown entries, and
    /// records the lost minutes, the reason and the notes in LostTimeLogs.
    /// </summary>
    private async void MarkLostTimeButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var course = GetSelectedCourse();
            // Needs a selected card, a course that can be found and a generated week.
            if (_selectedEntry is null || course is null || _currentWeek is not WeekComboRow selectedWeekRow)
            {
                MessageBox.Show("Select a lesson card first.", "Mark Lost Time", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The dialog is modal and owned by the page's window; closing it without confirming
            // ends the handler with no change.
            var dialog = new MarkLostTimeDialog { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() != true)
                return;

            var entry = _selectedEntry;
            // Only the selected entry is named in the request, and the whole shown list is passed
            // along with it.
            var result = await _lostTimeService.MarkLostTimeAsync(
                new MarkLostTimeRequestDto
                {
                    SelectedEntries = [new LostTimeSelectedEntryDto { TimetableEntryId = entry.Id }],
                    RecoveryMode = dialog.RecoveryMode
                },
                _currentEntries);

            // A failed result shows its message and skips both logging and redrawing.
            if (!result.Success)
            {
                MessageBox.Show(result.Message, "Mark Lost Time", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Log rows are written only for returned ids that are also in _currentEntries, one row
            // per entry; no context is opened when nothing was lost.
            if (result.LostEntryIds.Count > 0)
            {
                await using var dbContext = await _dbContextFactory.CreateDbContextAsync();
                foreach (var lost in _currentEntries.Where(x => result.LostEntryIds.Contains(x.Id)))
                {
                    // Minutes lost are slots times lesson length, so a 2-slot lesson with
                    // 45-minute lessons logs 90, and the date comes from the generated week. Empty
                    // parts are dropped from Reason, so with no notes it holds the reason alone.
                    dbContext.LostTimeLogs.Add(new LostTimeLog
                    {
                        LostTimeLogId = Guid.NewGuid(),
                        CourseInstanceId = course.CourseInstanceId,
                        Date = ResolveDateFromAcademicDay(selectedWeekRow.WeekStartDate, lost.Day),
                        MinutesLost = Math.Max(1, lost.DurationSlots) * course.LessonDurationMinutes,
                        // The dialog's notes are kept in the same row, after the reason.
                        Reason = string.Join(" — ", new[] { dialog.Reason, dialog.Notes }.Where(x => x.Length > 0))
                    });
                }

                // One save writes all the log rows.
                await dbContext.SaveChangesAsync();
            }

            // The grids and cards are drawn again from _currentEntries after the service call, and
            // the panel uses the entry captured before the awaits, so it shows the entry that was
            // marked.
            RefreshVisualState();
            UpdateSelectionPanel(entry);

            // The summary counts come from the service result; any warnings are added on separate
            // lines and turn the icon to a warning.
            var summary = $"Marked as lost: {result.MarkedAsLostCount}, recovery planned: {result.RecoveryPlannedCount}, manual recovery: {result.ManualCount}.";
            MessageBox.Show(
                result.Warnings.Count == 0 ? summary : summary + Environment.NewLine + string.Join(Environment.NewLine, result.Warnings),
                "Mark Lost Time",
                MessageBoxButton.OK,
                result.Warnings.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "Mark Lost Time error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Combo row for a course: the id used to look it up in _courses, and the label that is shown.
    /// </summary>
    private sealed class CourseComboRow
    {
        public Guid CourseInstanceId { get; set; }
        public string DisplayName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Week row; WeekStartDate is always a Sunday, because BuildWeekRows takes it from
    /// GetAcademicWeekStart and steps in whole weeks.
    /// </summary>
    private sealed class WeekComboRow
    {
        public int WeekNumber { get; set; }
        public DateTime WeekStartDate { get; set; }
        public string DisplayName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Day option pairing an AcademicDay with its shown name.
    /// </summary>
    private sealed class AcademicDayRow
    {
        public AcademicDay Value { get; set; }
        public string DisplayName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Slot option, numbered from 1.
    /// </summary>
    private sealed class SlotRow
    {
        public int Value { get; set; }
        public string DisplayName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Outcome of BuildMovePreview: the target day and slot, the status, details and notes that
    /// ApplyMoveButton_Click copies onto the entry, and the text shown in the preview box.
    /// </summary>
    private sealed class MovePreviewResult
    {
        public AcademicDay NewDay { get; set; }
        public int NewSlot { get; set; }
        public TimetableEntryStatus Status { get; set; }
        public string ConflictDetails { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }
}
