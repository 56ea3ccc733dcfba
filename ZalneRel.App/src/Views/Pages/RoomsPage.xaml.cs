/*
 * Lets the user maintain the rooms table. Rooms are read once into a cached list, and the search
 * box filters that list without querying again. The form under the grid creates, edits or deletes
 * one room. Picking a grid row copies it into the form and remembers its id, and update and delete
 * then read that room again, tracked, from the page's context. Every write saves first, then
 * writes the audit entry, then resets the form and reloads the list.
 */
using System.Windows;
using System.Windows.Controls;
using ZalneRel.App.Services;
using ZalneRel.Domain.Entities;
using ZalneRel.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace ZalneRel.App.Views.Pages;

/// <summary>
/// Room management in the manner of the instructors page: a searchable list and a form to add,
/// update and delete rooms, each change written to the audit log.
/// </summary>
public partial class RoomsPage : Page
{
    private readonly ZalneRelDbContext _dbContext;
    private readonly AuditLogger _auditLogger;
    /// <summary>
    /// Id of the grid row copied into the form, or null in create mode. ResetForm clears it first,
    /// so an update or delete after Clear reports that no room is selected.
    /// </summary>
    private Guid? _selectedRoomId;
    /// <summary>
    /// Untracked rooms from the last load, ordered by name. The search filters this list in memory,
    /// so a room saved elsewhere appears only after the next load.
    /// </summary>
    private List<Room> _allRooms = [];

    public RoomsPage(ZalneRelDbContext dbContext, AuditLogger auditLogger)
    {
        InitializeComponent();
        _dbContext = dbContext;
        _auditLogger = auditLogger;
        Loaded += RoomsPage_Loaded;
    }

    private async void RoomsPage_Loaded(object sender, RoutedEventArgs e)
    {
        ResetForm();
        // The form is reset before the load, so the editor starts in create mode even when the
        // query fails and RunAsync shows the error.
        await RunAsync("Rooms Load Error", LoadRoomsAsync);
    }

    private async Task LoadRoomsAsync()
    {
        // AsNoTracking is used because grid rows are never saved directly; update and delete fetch
        // their own tracked copy.
        _allRooms = await _dbContext.Rooms.AsNoTracking().OrderBy(x => x.Name).ToListAsync();
        ApplyRoomSearch();
    }

    private void ApplyRoomSearch()
    {
        var search = RoomSearchTextBox.Text?.Trim() ?? string.Empty;
        // An empty search binds the cached list itself. Otherwise the grid gets a new list of
        // rooms whose name, type or notes contain the text, ignoring case, so "lab" matches a room
        // of type "Lab".
        RoomsDataGrid.ItemsSource = string.IsNullOrWhiteSpace(search)
            ? _allRooms
            : _allRooms.Where(x =>
                x.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                x.Type.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                x.Notes.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private async void SaveRoomButton_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync("Room Save Error", async () =>
        {
            if (await ValidateRoomFormAsync(isUpdate: false) is not { } room)
                return;

            // The id is set here rather than read from the form, so each created room gets a new
            // Guid.
            room.RoomId = Guid.NewGuid();
            _dbContext.Rooms.Add(room);
            await _dbContext.SaveChangesAsync();
            // The room is already saved when the audit entry is written. AuditLogger uses its own
            // context, so if logging throws, RunAsync shows the error but the room stays.
            await _auditLogger.LogAsync("CREATE", "Room", room.RoomId.ToString(), $"Created room '{room.Name}'.");
            await FinishAsync("Room saved successfully.");
        });
    }

    private async void UpdateRoomButton_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync("Room Update Error", async () =>
        {
            // The || stops at the first null, so with no selection the form is not validated and
            // only one warning appears.
            if (await FindSelectedRoomAsync("update") is not { } room || await ValidateRoomFormAsync(isUpdate: true) is not { } model)
                return;

            // Only these fields are copied from the validated model onto the tracked room, so
            // RoomId is kept and SaveChangesAsync updates the existing row.
            room.Name = model.Name;
            room.Type = model.Type;
            room.Capacity = model.Capacity;
            room.Notes = model.Notes;
            room.IsActive = model.IsActive;
            await _dbContext.SaveChangesAsync();
            await _auditLogger.LogAsync("UPDATE", "Room", room.RoomId.ToString(), $"Updated room '{room.Name}'.");
            await FinishAsync("Room updated successfully.");
        });
    }

    /// <summary>
    /// A room that a lesson definition names as its preferred room is kept; the user can make it
    /// inactive instead.
    /// </summary>
    private async void DeleteRoomButton_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync("Room Delete Error", async () =>
        {
            if (await FindSelectedRoomAsync("delete") is not { } room)
                return;

            // This is checked before the confirmation, so the user is never asked to confirm a
            // delete that would then be refused.
            if (await _dbContext.LessonDefinitions.AnyAsync(x => x.PreferredRoomId == room.RoomId))
            {
                MessageBox.Show("This room is the preferred room of one or more lessons and cannot be deleted.", "Delete blocked", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (MessageBox.Show($"Delete room '{room.Name}'?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            _dbContext.Rooms.Remove(room);
            await _dbContext.SaveChangesAsync();
            await _auditLogger.LogAsync("DELETE", "Room", room.RoomId.ToString(), $"Deleted room '{room.Name}'.");
            await FinishAsync("Room deleted successfully.");
        });
    }

    private void RoomsDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // ResetForm sets SelectedItem to null, which raises this event with no Room; returning
        // here keeps the cleared form.
        if (RoomsDataGrid.SelectedItem is not Room row)
            return;

        _selectedRoomId = row.RoomId;
        RoomEditorModeTextBlock.Text = "Edit Selected Room";
        RoomNameTextBox.Text = row.Name;
        RoomTypeTextBox.Text = row.Type;
        RoomCapacityTextBox.Text = row.Capacity.ToString();
        RoomNotesTextBox.Text = row.Notes;
        RoomIsActiveCheckBox.IsChecked = row.IsActive;
    }

    private void RoomSearchTextBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyRoomSearch();

    private void ResetRoomSearchButton_Click(object sender, RoutedEventArgs e)
    {
        RoomSearchTextBox.Clear();
        ApplyRoomSearch();
    }

    private void ClearFormButton_Click(object sender, RoutedEventArgs e) => ResetForm();

    private void ResetForm()
    {
        _selectedRoomId = null;
        RoomEditorModeTextBlock.Text = "Create New Room";
        RoomNameTextBox.Clear();
        RoomTypeTextBox.Clear();
        RoomCapacityTextBox.Text = "0";
        RoomNotesTextBox.Clear();
        RoomIsActiveCheckBox.IsChecked = true;
        RoomsDataGrid.SelectedItem = null;
    }

    private async Task<Room?> FindSelectedRoomAsync(string action)
    {
        // The room is read again from the database rather than taken from the grid row, so a room
        // removed since the last load gives null and the warning.
        var room = _selectedRoomId is null ? null : await _dbContext.Rooms.FirstOrDefaultAsync(x => x.RoomId == _selectedRoomId.Value);
        if (room is null)
            MessageBox.Show($"Please select a room to {action}.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
        return room;
    }

    /// <summary>
    /// The form as a room, or null after telling the user what is wrong: the name is required and
    /// unique, the capacity a whole number that is not negative.
    /// </summary>
    private async Task<Room?> ValidateRoomFormAsync(bool isUpdate)
    {
        var name = RoomNameTextBox.Text.Trim();
        string? error = null;
        // Checks run in order and stop at the first error: name, then capacity, then the database
        // lookup. A capacity of "12" passes, while "-1" or "12.5" is rejected. For an update the
        // edited room is left out of the name check, so saving under its own name passes; for a
        // create, any room with that name blocks it.
        if (string.IsNullOrWhiteSpace(name))
            error = "Room Name is required.";
        else if (!int.TryParse(RoomCapacityTextBox.Text.Trim(), out var capacity) || capacity < 0)
            error = "Capacity must be a whole number, not negative.";
        else if (await _dbContext.Rooms.AnyAsync(x => x.Name == name && !(isUpdate && x.RoomId == _selectedRoomId)))
            error = "A room with the same name already exists.";
        else
            return new Room
            {
                Name = name,
                Type = RoomTypeTextBox.Text.Trim(),
                Capacity = capacity,
                Notes = RoomNotesTextBox.Text.Trim(),
                IsActive = RoomIsActiveCheckBox.IsChecked == true
            };

        MessageBox.Show(error, "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
        return null;
    }

    private async Task FinishAsync(string message)
    {
        MessageBox.Show(message, "Success", MessageBoxButton.OK, MessageBoxImage.Information);
        ResetForm();
        // The reload comes after the reset, so the grid shows what the database now holds.
        await LoadRoomsAsync();
    }

    /// <summary>
    /// Every async void handler on this page runs its work through here, so no exception escapes
    /// the handler.
    /// </summary>
    private static async Task RunAsync(string errorTitle, Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // GetBaseException gives the innermost exception's message, such as a database error
            // wrapped in a DbUpdateException.
            MessageBox.Show(ex.GetBaseException().Message, errorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
