/*
 * A WPF page that adds a fixed, non-lesson event to one slot of a course's timetable and then
 * reflows that course's schedule. On load it fills the course list and builds a default slot list;
 * changing the course or date rebuilds the slots, and picking a slot fills the start and end time
 * boxes. Saving validates the form and inserts the entry inside a transaction. It then runs the
 * reflow and conflict check on the same context, commits only when the reflow succeeds and the
 * conflict policy allows it, and writes the audit record after the commit. Every handler shares
 * one database context and the cached selected course.
 */
using ZalneRel.App.Services;
using ZalneRel.App.ViewModels;
using ZalneRel.Domain.Entities;
using ZalneRel.Domain.Enums;
using ZalneRel.Infrastructure.Data;
using ZalneRel.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Windows;
using System.Windows.Controls;

namespace ZalneRel.App.Views.Pages
{
    public partial class LostTimePage : Page
    {
        /// <summary>
        /// Shared by every handler and also handed to the conflict check, so that check reads the
        /// uncommitted insert inside the open transaction.
        /// </summary>
        private readonly ZalneRelDbContext _dbContext;
        private readonly ScheduleReflowService _scheduleReflowService;
        private readonly AuditLogger _auditLogger;
        private readonly ConflictDetectionService _conflictDetectionService;
        private readonly ConflictPolicyStore _conflictPolicyStore;

        /// <summary>
        /// The entity reloaded for the current combo choice, or null when nothing is selected; save
        /// validation reads its id, name and date range.
        /// </summary>
        private CourseInstance? _selectedCourse;

        public LostTimePage(
            ZalneRelDbContext dbContext,
            ScheduleReflowService scheduleReflowService,
            AuditLogger auditLogger,
            ConflictDetectionService conflictDetectionService,
            ConflictPolicyStore conflictPolicyStore)
        {
            InitializeComponent();
            _dbContext = dbContext;
            _scheduleReflowService = scheduleReflowService;
            _auditLogger = auditLogger;
            _conflictDetectionService = conflictDetectionService;
            _conflictPolicyStore = conflictPolicyStore;

            Loaded += LostTimePage_Loaded;
        }

        /// <summary>
        /// An async void handler, so the whole body is wrapped in a try and any failure becomes a
        /// message box.
        /// </summary>
        private async void LostTimePage_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await LoadCoursesAsync();
                // Slots are first built for a non-Thursday day;
                // EntryDatePicker_SelectedDateChanged recomputes them from the chosen date.
                LoadDefaultSlots(false);
                EntryDatePicker.SelectedDate = DateTime.Today;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Unexpected error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task LoadCoursesAsync()
        {
            // Sorted by the stored status text, then newest start date, then name; the list is
            // materialised before the Select, so the label formatting runs in memory. A blank
            // status is shown as Planned in the label only.
            var courses = (await _dbContext.CourseInstances
                .OrderBy(x => x.Status)
                .ThenByDescending(x => x.StartDate)
                .ThenBy(x => x.CourseName)
                .ToListAsync())
                .Select(x => new CourseSelectionItem
                {
                    CourseInstanceId = x.CourseInstanceId,
                    DisplayLabel = $"{x.CourseName} [{(string.IsNullOrWhiteSpace(x.Status) ? "Planned" : x.Status)}] {x.StartDate:dd/MM/yyyy} - {x.EndDate:dd/MM/yyyy}"
                })
                .ToList();

            // Items carry only the id and label, so the selection handler reloads the entity.
            CourseComboBox.ItemsSource = courses;
        }

        private async void CourseComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedCourse = CourseComboBox.SelectedItem as CourseSelectionItem;
            if (selectedCourse is null)
            {
                _selectedCourse = null;
                RefreshSlotConfiguration();
                return;
            }

            // A fresh lookup by id; if the row no longer exists this yields null, and Save then
            // reports that no course is selected.
            _selectedCourse = await _dbContext.CourseInstances
                .FirstOrDefaultAsync(x => x.CourseInstanceId == selectedCourse.CourseInstanceId);

            // Slots do not depend on the course; this only resets the slot list and its selection
            // to the first slot.
            RefreshSlotConfiguration();
        }

        private void EntryDatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshSlotConfiguration();
        }

        private void SlotComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Null arrives when ItemsSource is replaced or the selection is cleared; the time
            // boxes are then emptied.
            if (SlotComboBox.SelectedItem is not SlotOptionViewModel slot)
            {
                StartTimeTextBox.Clear();
                EndTimeTextBox.Clear();
                return;
            }

            // The backslash escapes the colon, which TimeSpan custom formats require, giving text
            // such as 09:40.
            StartTimeTextBox.Text = slot.StartTime.ToString(@"hh\:mm");
            EndTimeTextBox.Text = slot.EndTime.ToString(@"hh\:mm");
        }

        private void RefreshSlotConfiguration()
        {
            // With no date picked, today's weekday decides whether the Thursday slot count
            // applies.
            var entryDate = EntryDatePicker.SelectedDate ?? DateTime.Today;
            var isThursday = entryDate.DayOfWeek == DayOfWeek.Thursday;
            LoadDefaultSlots(isThursday);
        }

        /// <summary>
        /// Assigning a new ItemsSource drops the old selection; selecting index 0 fills the time
        /// boxes through SlotComboBox_SelectionChanged.
        /// </summary>
        private void LoadDefaultSlots(bool isThursday)
        {
            var slots = BuildDefaultSlots(isThursday);
            SlotComboBox.ItemsSource = slots;

            if (slots.Any())
            {
                SlotComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Each slot is 35 minutes followed by a 5 minute break from 09:00, so slots start 40
        /// minutes apart. Slot 1 runs 09:00–09:35 and slot 2 runs 09:40–10:15. On non-Thursdays
        /// there are seven slots, ending with 13:00–13:35; on Thursday there are six, ending with
        /// 12:20–12:55.
        /// </summary>
        private List<SlotOptionViewModel> BuildDefaultSlots(bool isThursday)
        {
            var slots = new List<SlotOptionViewModel>();
            var slotNumbers = isThursday ? 6 : 7;
            var currentTime = new TimeSpan(9, 0, 0);
            var slotDuration = TimeSpan.FromMinutes(35);
            var breakDuration = TimeSpan.FromMinutes(5);

            for (var slotNumber = 1; slotNumber <= slotNumbers; slotNumber++)
            {
                var endTime = currentTime.Add(slotDuration);

                slots.Add(new SlotOptionViewModel
                {
                    SlotNumber = slotNumber,
                    StartTime = currentTime,
                    EndTime = endTime,
                    DisplayText = $"Slot {slotNumber} ({currentTime:hh\\:mm} - {endTime:hh\\:mm})"
                });

                // The next start is the previous end plus the break.
                currentTime = endTime.Add(breakDuration);
            }

            return slots;
        }

        /// <summary>
        /// The checks run in order, and each failure returns before anything touches the database.
        /// </summary>
        private async void SaveFixedEventButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_selectedCourse is null)
                {
                    MessageBox.Show("Please select a course.", "Validation error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (EntryDatePicker.SelectedDate is null)
                {
                    MessageBox.Show("Please select a date.", "Validation error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // .Date strips any time part, so the range and duplicate checks compare calendar
                // days only.
                var entryDate = EntryDatePicker.SelectedDate.Value.Date;
                // Thursday is accepted but has only six slots.
                if (entryDate.DayOfWeek == DayOfWeek.Friday || entryDate.DayOfWeek == DayOfWeek.Saturday)
                {
                    MessageBox.Show("Friday and Saturday are not valid academic days.", "Validation error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Inclusive on both ends: the course's first and last days are valid.
                if (entryDate < _selectedCourse.StartDate.Date || entryDate > _selectedCourse.EndDate.Date)
                {
                    MessageBox.Show("The selected date is outside the selected course date range.", "Validation error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The saved times come from this slot item, not from the text boxes, so edits
                // typed into those boxes are not stored.
                if (SlotComboBox.SelectedItem is not SlotOptionViewModel slot)
                {
                    MessageBox.Show("Please select a slot.", "Validation error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var title = TitleTextBox.Text.Trim();
                if (string.IsNullOrWhiteSpace(title))
                {
                    MessageBox.Show("Title is required.", "Validation error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Only another Fixed entry for the same course, day and slot blocks the save;
                // entries of other types in that slot are left to the reflow.
                var existingFixedOnSlot = await _dbContext.ScheduleEntries
                    .FirstOrDefaultAsync(x => x.CourseInstanceId == _selectedCourse.CourseInstanceId
                                              && x.EntryDate.Date == entryDate
                                              && x.SlotNumber == slot.SlotNumber
                                              && x.EntryType == ScheduleEntryType.Fixed);

                if (existingFixedOnSlot is not null)
                {
                    MessageBox.Show("There is already a fixed event on the selected date and slot.", "Validation error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Opened only after validation passes; await using disposes it on every exit path,
                // and disposal discards uncommitted work.
                await using IDbContextTransaction transaction = await _dbContext.Database.BeginTransactionAsync();

                var fixedEntry = new ScheduleEntry
                {
                    CourseInstanceId = _selectedCourse.CourseInstanceId,
                    EntryDate = entryDate,
                    StartTime = slot.StartTime,
                    EndTime = slot.EndTime,
                    SlotNumber = slot.SlotNumber,
                    EntryType = ScheduleEntryType.Fixed,
                    Title = title,
                    LessonDefinitionId = null,
                    SequenceIndex = null,
                    Notes = string.IsNullOrWhiteSpace(NotesTextBox.Text) ? null : NotesTextBox.Text.Trim()
                };

                _dbContext.ScheduleEntries.Add(fixedEntry);
                // The new entry is written inside the transaction before the reflow runs.
                await _dbContext.SaveChangesAsync();

                // A failed reflow rolls back the insert and shows the service's message.
                var reflowResult = await _scheduleReflowService.ReflowCourseAsync(_selectedCourse.CourseInstanceId);
                if (!reflowResult.Success)
                {
                    await transaction.RollbackAsync();
                    // The scoped context would otherwise keep tracking the rolled-back entry.
                    _dbContext.ChangeTracker.Clear();
                    MessageBox.Show(reflowResult.Message, "Reflow error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The policy is loaded on every save, so a changed policy applies from the next
                // save onward.
                var conflictPolicy = _conflictPolicyStore.Load();
                var conflicts = await _conflictDetectionService.GetConflictsForCourseAsync(_selectedCourse.CourseInstanceId, _dbContext);
                // Conflicts are measured on the reflowed timetable, read through this page's
                // context inside the open transaction. Only a policy mode of "Strict" (any case)
                // blocks the save; every other mode commits and then warns.
                if (conflicts.Any() && string.Equals(conflictPolicy.Mode, ConflictPolicyModes.Strict, StringComparison.OrdinalIgnoreCase))
                {
                    await transaction.RollbackAsync();
                    _dbContext.ChangeTracker.Clear();
                    MessageBox.Show(
                        $"Operation blocked because conflict policy is STRICT.\n\nDetected conflicts: {conflicts.Count}",
                        "Conflict policy block",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Committed only after both the reflow and the policy check pass.
                await transaction.CommitAsync();

                // Logged after the commit, so an exception here reaches the catch below while the
                // event stays saved.
                await _auditLogger.LogAsync(
                    "CREATE",
                    "FixedEvent",
                    fixedEntry.ScheduleEntryId.ToString(),
                    $"Created fixed event '{fixedEntry.Title}' for course '{_selectedCourse.CourseName}' on {entryDate:dd/MM/yyyy}, slot {slot.SlotNumber}.");

                // Non-strict policies keep the save, and the message reports the conflict count
                // and the active mode.
                if (conflicts.Any())
                {
                    MessageBox.Show(
                        $"Fixed event saved and timetable reflow completed.\n\nDetected conflicts: {conflicts.Count}\nActive policy: {conflictPolicy.Mode}",
                        "Saved with conflict warning",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                else
                {
                    MessageBox.Show("Fixed event saved and timetable reflow completed.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                // Only the title and notes are reset; the course, date and slot stay as they are,
                // ready for the next entry.
                ClearFormAfterSave();
            }
            catch (Exception ex)
            {
                // Validation, database, reflow and audit failures all end here. The transaction is
                // disposed by the await using, which discards uncommitted work, and the context
                // forgets the changes it still tracks.
                _dbContext.ChangeTracker.Clear();
                MessageBox.Show(ex.Message, "Unexpected error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ClearFormAfterSave()
        {
            // The title returns to a default value rather than empty, so the required-title check
            // passes on the next save.
            TitleTextBox.Text = "Guest Speaker";
            NotesTextBox.Clear();
        }

        /// <summary>
        /// A combo item that holds only the course id and the label shown for it.
        /// </summary>
        private sealed class CourseSelectionItem
        {
            public Guid CourseInstanceId { get; set; }
            public string DisplayLabel { get; set; } = string.Empty;
        }
    }
}
