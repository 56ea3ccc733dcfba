/*
 * Manages instructor records on a WPF page backed by an EF Core context. Every instructor is
 * loaded into an in-memory list of grid rows, and typing in the search box filters that list into
 * the data grid. Selecting a row re-reads the instructor, fills the editor and sets
 * `_selectedInstructorId`, which update and delete depend on; `ResetForm` clears it and returns
 * the editor to create mode. Save, update and delete each validate or check first, then call
 * `SaveChangesAsync`, write an audit entry, reset the form and reload the list. Each handler
 * catches its own exceptions and shows the whole inner-exception chain in a message box.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using ZalneRel.App.Services;
using ZalneRel.Domain.Entities;
using ZalneRel.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace ZalneRel.App.Views.Pages;

public partial class InstructorsPage : Page
{
    /// <summary>
    /// One context shared by every handler; entities fetched through it are tracked, so changing
    /// their properties and calling `SaveChangesAsync` persists the edit.
    /// </summary>
    private readonly ZalneRelDbContext _dbContext;
    private readonly AuditLogger _auditLogger;
    /// <summary>
    /// Null while in create mode. Only a grid selection sets it and `ResetForm` clears it. Update
    /// and delete stop with a warning while it is null, and validation uses it to leave the edited
    /// record out of the duplicate-name check.
    /// </summary>
    private Guid? _selectedInstructorId;
    /// <summary>
    /// Unfiltered snapshot from the last load; searching filters this list in memory without
    /// querying the database, so it reflects stored data only as of the last
    /// `LoadInstructorsAsync`.
    /// </summary>
    private List<InstructorGridRow> _allInstructors = [];

    public InstructorsPage(ZalneRelDbContext dbContext, AuditLogger auditLogger)
    {
        InitializeComponent();
        _dbContext = dbContext;
        _auditLogger = auditLogger;
        Loaded += InstructorsPage_Loaded;
    }

    /// <summary>
    /// async void so WPF can await the load from the Loaded event; an exception thrown by the
    /// query is shown in a message box. ResetForm runs first so the colour box shows its default before
    /// the grid fills.
    /// </summary>
    private async void InstructorsPage_Loaded(object sender, RoutedEventArgs e)
    {
        ResetForm();
        try
        {
            await LoadInstructorsAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(BuildDetailedExceptionMessage(ex), "Instructors Load Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Projects to grid rows sorted by name and replaces the snapshot, then reapplies the current
    /// search text so a reload after a save keeps the user's filter.
    /// </summary>
    private async Task LoadInstructorsAsync()
    {
        _allInstructors = await _dbContext.Instructors
            .OrderBy(x => x.Name)
            .Select(x => new InstructorGridRow
            {
                InstructorId = x.InstructorId,
                Name = x.Name,
                Role = x.Role,
                Initials = x.Initials,
                ColorHex = x.ColorHex
            })
            .ToListAsync();

        ApplyInstructorSearch();
    }

    /// <summary>
    /// Runs on every keystroke through `TextChanged`. A blank or whitespace-only search shows all
    /// rows; otherwise a row matches on a case-insensitive substring of name, role, initials or
    /// colour, e.g. "ab" matches the name "Abbey" and the initials "AB".
    /// </summary>
    private void ApplyInstructorSearch()
    {
        IEnumerable<InstructorGridRow> filtered = _allInstructors;

        string search = InstructorSearchTextBox.Text?.Trim() ?? string.Empty;

        if (!string.IsNullOrWhiteSpace(search))
        {
            filtered = filtered.Where(x =>
                x.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                x.Role.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                x.Initials.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                x.ColorHex.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        InstructorsDataGrid.ItemsSource = filtered.ToList();
    }

    private async void SaveInstructorButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // With `isUpdate` false, the duplicate-name check compares against every existing
            // instructor.
            var validation = await ValidateInstructorFormAsync(isUpdate: false);
            if (!validation.IsValid)
            {
                MessageBox.Show(validation.Message, "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var model = validation.Model!;

            // The id is generated here rather than by the database, so it is already known when
            // the audit entry is written below.
            Instructor instructor = new()
            {
                InstructorId = Guid.NewGuid(),
                Name = model.Name,
                Role = model.Role,
                Initials = model.Initials,
                ColorHex = model.ColorHex
            };

            _dbContext.Instructors.Add(instructor);
            await _dbContext.SaveChangesAsync();

            // The audit entry is written only after `SaveChangesAsync` succeeds; if logging
            // throws, the instructor is already stored and the error box is still shown.
            await _auditLogger.LogAsync(
                "CREATE",
                "Instructor",
                instructor.InstructorId.ToString(),
                $"Created instructor '{instructor.Name}'.");

            MessageBox.Show("Instructor saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            // Resetting before the reload puts the editor back in create mode with the default
            // colour.
            ResetForm();
            await LoadInstructorsAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(BuildDetailedExceptionMessage(ex), "Instructor Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void UpdateInstructorButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_selectedInstructorId is null)
            {
                MessageBox.Show("Please select an instructor to update.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var validation = await ValidateInstructorFormAsync(isUpdate: true);
            if (!validation.IsValid)
            {
                MessageBox.Show(validation.Message, "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var model = validation.Model!;
            // Re-reads the entity by id instead of using grid values, so the edit lands on a
            // tracked entity; a record removed since selection comes back null and is reported
            // below.
            var instructor = await _dbContext.Instructors.FirstOrDefaultAsync(x => x.InstructorId == _selectedInstructorId.Value);

            if (instructor is null)
            {
                MessageBox.Show("Selected instructor was not found.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Assigning to the tracked entity is enough; EF change tracking picks these up on
            // `SaveChangesAsync`.
            instructor.Name = model.Name;
            instructor.Role = model.Role;
            instructor.Initials = model.Initials;
            instructor.ColorHex = model.ColorHex;

            await _dbContext.SaveChangesAsync();

            await _auditLogger.LogAsync(
                "UPDATE",
                "Instructor",
                instructor.InstructorId.ToString(),
                $"Updated instructor '{instructor.Name}'.");

            MessageBox.Show("Instructor updated successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            ResetForm();
            await LoadInstructorsAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(BuildDetailedExceptionMessage(ex), "Instructor Update Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void DeleteInstructorButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_selectedInstructorId is null)
            {
                MessageBox.Show("Please select an instructor to delete.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var instructor = await _dbContext.Instructors.FirstOrDefaultAsync(x => x.InstructorId == _selectedInstructorId.Value);
            if (instructor is null)
            {
                MessageBox.Show("Selected instructor was not found.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Name is captured before removal for the confirmation prompt and the audit text.
            string instructorName = instructor.Name;

            // Two separate queries look for references as primary instructor of a course instance
            // or as instructor of a lesson definition; any match blocks deletion before the user
            // is asked to confirm.
            bool usedByCourses = await _dbContext.CourseInstances.AnyAsync(x => x.PrimaryInstructorId == instructor.InstructorId);
            bool usedByLessonDefinitions = await _dbContext.LessonDefinitions.AnyAsync(x => x.InstructorId == instructor.InstructorId);

            if (usedByCourses || usedByLessonDefinitions)
            {
                MessageBox.Show(
                    "This instructor is assigned to one or more courses or lessons and cannot be deleted.",
                    "Delete blocked",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Answering No returns without touching the selection or the form.
            if (MessageBox.Show(
                    $"Delete instructor '{instructorName}'?",
                    "Confirm Delete",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            _dbContext.Instructors.Remove(instructor);
            await _dbContext.SaveChangesAsync();

            // `_selectedInstructorId` equals the removed entity's id because the lookup above
            // filtered on it.
            await _auditLogger.LogAsync(
                "DELETE",
                "Instructor",
                _selectedInstructorId.Value.ToString(),
                $"Deleted instructor '{instructorName}'.");

            MessageBox.Show("Instructor deleted successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            ResetForm();
            await LoadInstructorsAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(BuildDetailedExceptionMessage(ex), "Instructor Delete Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A selection that is not a grid row, such as a cleared selection, returns early without
    /// touching the form. The instructor is loaded fresh from the context, so the editor shows
    /// stored values rather than the grid snapshot.
    /// </summary>
    private async void InstructorsDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            if (InstructorsDataGrid.SelectedItem is not InstructorGridRow row)
            {
                return;
            }

            var instructor = await _dbContext.Instructors.FirstOrDefaultAsync(x => x.InstructorId == row.InstructorId);
            if (instructor is null)
            {
                return;
            }

            _selectedInstructorId = instructor.InstructorId;
            InstructorEditorModeTextBlock.Text = "Edit Selected Instructor";
            InstructorNameTextBox.Text = instructor.Name;
            InstructorRoleTextBox.Text = instructor.Role;
            InstructorInitialsTextBox.Text = instructor.Initials;
            // An empty stored colour falls back to the same default `ResetForm` uses.
            InstructorColorHexTextBox.Text = string.IsNullOrWhiteSpace(instructor.ColorHex) ? "#FFD54F" : instructor.ColorHex;
        }
        catch (Exception ex)
        {
            MessageBox.Show(BuildDetailedExceptionMessage(ex), "Selection Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void InstructorSearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyInstructorSearch();
    }

    private void ResetInstructorSearchButton_Click(object sender, RoutedEventArgs e)
    {
        InstructorSearchTextBox.Clear();
        ApplyInstructorSearch();
    }

    private void ClearFormButton_Click(object sender, RoutedEventArgs e)
    {
        ResetForm();
    }

    /// <summary>
    /// Puts the editor into create mode; clearing the grid selection here leaves nothing selected,
    /// and the selection handler ignores an empty selection.
    /// </summary>
    private void ResetForm()
    {
        _selectedInstructorId = null;

        InstructorEditorModeTextBlock.Text = "Create New Instructor";
        InstructorNameTextBox.Clear();
        InstructorRoleTextBox.Clear();
        InstructorInitialsTextBox.Clear();
        InstructorColorHexTextBox.Text = "#FFD54F";

        InstructorsDataGrid.SelectedItem = null;
    }

    /// <summary>
    /// Returns `IsValid` false with a message and a null model on failure, or true with an empty
    /// message and a normalized model. Fields are trimmed and initials upper-cased; the required
    /// name is checked first, then defaults fill initials and colour, and only then is the database
    /// queried for duplicates.
    /// </summary>
    private async Task<(bool IsValid, string Message, InstructorFormModel? Model)> ValidateInstructorFormAsync(bool isUpdate)
    {
        string name = InstructorNameTextBox.Text.Trim();
        string role = InstructorRoleTextBox.Text.Trim();
        string initials = InstructorInitialsTextBox.Text.Trim().ToUpperInvariant();
        string colorHex = InstructorColorHexTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(name))
        {
            return (false, "Instructor Name is required.", null);
        }

        // Blank initials are derived from the name, e.g. "Anna Maria Berg" becomes "AMB".
        if (string.IsNullOrWhiteSpace(initials))
        {
            initials = BuildInitials(name);
        }

        if (string.IsNullOrWhiteSpace(colorHex))
        {
            colorHex = "#FFD54F";
        }

        // Compares against the trimmed name; the query is built here and only runs at `AnyAsync`
        // below.
        var exists = _dbContext.Instructors.Where(x => x.Name == name);

        // For an update, excludes the record being edited, so saving it with its own unchanged
        // name is not flagged as a duplicate.
        if (isUpdate && _selectedInstructorId.HasValue)
        {
            exists = exists.Where(x => x.InstructorId != _selectedInstructorId.Value);
        }

        if (await exists.AnyAsync())
        {
            return (false, "An instructor with the same name already exists.", null);
        }

        return (true, string.Empty, new InstructorFormModel
        {
            Name = name,
            Role = string.IsNullOrWhiteSpace(role) ? string.Empty : role,
            Initials = initials,
            ColorHex = colorHex
        });
    }

    /// <summary>
    /// Splits on spaces, dropping empty and trimmed-empty parts, and takes the upper-cased first
    /// character of at most three parts: "mary ann lee smith" gives "MAL". Returns "INS" when no
    /// part remains.
    /// </summary>
    private static string BuildInitials(string name)
    {
        string initials = string.Concat(
            name.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Take(3)
                .Select(x => x[0].ToString().ToUpperInvariant()));

        return string.IsNullOrWhiteSpace(initials) ? "INS" : initials;
    }

    /// <summary>
    /// Flat copy of instructor columns used for display and in-memory search; it is not tracked by
    /// the context.
    /// </summary>
    private sealed class InstructorGridRow
    {
        public Guid InstructorId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Role { get; set; } = string.Empty;
        public string Initials { get; set; } = string.Empty;
        public string ColorHex { get; set; } = string.Empty;
    }

    /// <summary>
    /// Carries the normalized, validated form values from validation to the save and update
    /// handlers.
    /// </summary>
    private sealed class InstructorFormModel
    {
        public string Name { get; set; } = string.Empty;
        public string Role { get; set; } = string.Empty;
        public string Initials { get; set; } = string.Empty;
        public string ColorHex { get; set; } = string.Empty;
    }

    /// <summary>
    /// Walks the `InnerException` chain from the outer exception (level 0) inward, writing each
    /// one's full type name and message followed by a blank line; an update exception wrapping a
    /// database error therefore yields a Level 0 block and a Level 1 block.
    /// </summary>
    private static string BuildDetailedExceptionMessage(Exception ex)
    {
        StringBuilder sb = new();
        Exception? current = ex;
        int level = 0;

        while (current is not null)
        {
            sb.AppendLine($"Level {level}: {current.GetType().FullName}");
            sb.AppendLine(current.Message);
            sb.AppendLine();

            current = current.InnerException;
            level++;
        }

        return sb.ToString();
    }
}
