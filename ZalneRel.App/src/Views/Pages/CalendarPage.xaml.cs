/*
 * Shows one course's daily timetable as a grid, with a column per class group and six numbered
 * slot rows, and lets the user add, edit, move, delete and mark lessons. Render is the hub: it
 * opens a fresh database scope, reloads the classes, active subjects, instructors, the day's
 * entries and any non-course periods into the page's fields, then rebuilds every grid cell. Each
 * slot cell carries a SlotInfo in its Tag, which the click handlers read back. Every change
 * re-reads the entry by id in a new context, saves, and calls Render again. A move takes two
 * steps: a right-click menu picks the source, then a left click on an empty slot sets the target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZalneRel.App.Views.Windows;
using ZalneRel.Domain.Entities;
using ZalneRel.Infrastructure.Data;
using Microsoft.Extensions.DependencyInjection;

namespace ZalneRel.App.Views.Pages;

public partial class CalendarPage : Page
{
    private CourseInstance? _course;
    /// <summary>
    /// Holds the entry picked by "Sposta" until a left click on an empty slot completes the move.
    /// Only its ScheduleEntryId is used to find the row again, and it stays set while the user
    /// clicks filled slots.
    /// </summary>
    private ScheduleEntry? _moveSource;
    /// <summary>
    /// These lists are snapshots reloaded by each successful Render. The cell handlers and
    /// LessonEditDialog read them, so they always match the grid currently shown.
    /// </summary>
    private List<ClassGroup> _classes = new();
    private List<Subject> _subjects = new();
    private List<Instructor> _instructors = new();
    private List<ScheduleEntry> _entries = new();
    private List<NonCoursePeriod> _nonCoursePeriods = new();

    public CalendarPage()
    {
        InitializeComponent();
        DayPicker.SelectedDate = DateTime.Today;
        LoadCourses();
    }

    /// <summary>
    /// Only the course and day take effect. classGroupId and slot appear only in the status text.
    /// Render is called directly so the grid is rebuilt even when neither selection actually
    /// changes.
    /// </summary>
    public void NavigateToSlot(Guid courseId, DateTime date, Guid? classGroupId, int slot)
    {
        var c = (CourseCombo.ItemsSource as IEnumerable<CourseInstance>)?.FirstOrDefault(x => x.CourseInstanceId == courseId);
        if (c is not null) CourseCombo.SelectedItem = c;
        DayPicker.SelectedDate = date;
        Render();
        StatusText.Text = $"Focus: classe {classGroupId} slot {slot}";
    }

    private void LoadCourses()
    {
        try
        {
            using var scope = App.Services.CreateScope();
            var ctx = scope.ServiceProvider.GetRequiredService<ZalneRelDbContext>();
            // Newest course first. Selecting index 0 is what leads to _course being set through
            // CourseCombo_Changed. Until then Render returns without drawing anything.
            var courses = ctx.CourseInstances.AsNoTracking().OrderByDescending(c => c.StartDate).ToList();
            CourseCombo.ItemsSource = courses;
            if (courses.Count > 0) CourseCombo.SelectedIndex = 0;
        }
        catch (Exception ex) { Services.ClientLogService.Write("CalendarPage.LoadCourses: " + ex.GetType().Name + " " + ex.Message); StatusText.Text = "Errore: " + ex.Message; }
    }

    /// <summary>
    /// A selection that is not a CourseInstance leaves _course null, and the following Render then
    /// only clears the grid.
    /// </summary>
    private void CourseCombo_Changed(object s, SelectionChangedEventArgs e)
    {
        _course = CourseCombo.SelectedItem as CourseInstance;
        Render();
    }

    private void Day_Changed(object? s, SelectionChangedEventArgs e) => Render();
    private void PrevDay_Click(object s, RoutedEventArgs e) { if (DayPicker.SelectedDate is DateTime d) DayPicker.SelectedDate = d.AddDays(-1); }
    private void NextDay_Click(object s, RoutedEventArgs e) { if (DayPicker.SelectedDate is DateTime d) DayPicker.SelectedDate = d.AddDays(1); }
    private void Refresh_Click(object s, RoutedEventArgs e) => Render();

    /// <summary>
    /// The grid is cleared before the early return, so with no course or no date the page shows an
    /// empty area rather than the previous day's cells.
    /// </summary>
    private void Render()
    {
        CalendarGrid.Children.Clear();
        CalendarGrid.RowDefinitions.Clear();
        CalendarGrid.ColumnDefinitions.Clear();
        NonCourseBanner.Visibility = Visibility.Collapsed;

        if (_course is null || DayPicker.SelectedDate is not DateTime day) return;

        try
        {
            using var scope = App.Services.CreateScope();
            var ctx = scope.ServiceProvider.GetRequiredService<ZalneRelDbContext>();

            _classes = ctx.ClassGroups.AsNoTracking().Where(x => x.CourseInstanceId == _course.CourseInstanceId).OrderBy(x => x.OrderIndex).ToList();
            _subjects = ctx.Subjects.AsNoTracking().Where(x => x.IsActive).ToList();
            _instructors = ctx.Instructors.AsNoTracking().ToList();
            // Entries are matched on the date only. The non-course query below compares inclusive
            // From/To bounds against the picked day.
            _entries = ctx.ScheduleEntries.AsNoTracking().Where(x => x.CourseInstanceId == _course.CourseInstanceId && x.EntryDate == day.Date).ToList();
            _nonCoursePeriods = ctx.NonCoursePeriods.AsNoTracking().Where(x => x.CourseInstanceId == _course.CourseInstanceId && x.FromDate <= day && x.ToDate >= day).ToList();
        }
        catch (Exception ex) { Services.ClientLogService.Write("CalendarPage.Render: " + ex.GetType().Name + " " + ex.Message); StatusText.Text = "Errore caricamento: " + ex.Message; return; }

        // The banner lists the reason of every overlapping period. Cell_Click uses the same list
        // to block new lessons on that day, while existing lessons can still be edited.
        if (_nonCoursePeriods.Count > 0)
        {
            NonCourseBanner.Visibility = Visibility.Visible;
            NonCourseText.Text = "⚠ Giorno NON di corso: " + string.Join(", ", _nonCoursePeriods.Select(p => p.Reason));
        }

        if (_classes.Count == 0)
        {
            CalendarGrid.RowDefinitions.Add(new RowDefinition());
            CalendarGrid.ColumnDefinitions.Add(new ColumnDefinition());
            var t = new TextBlock { Text = "Nessuna classe configurata. Vai al Wizard Corso.", Margin = new Thickness(20), Foreground = Brushes.Gray };
            Grid.SetRow(t, 0); Grid.SetColumn(t, 0);
            CalendarGrid.Children.Add(t);
            return;
        }

        // Row 0 is the auto-height header, and rows 1 to 6 are the slots, so a slot number is also
        // its row index. Column 0 is the slot label. With 3 classes the grid has 4 columns and 7
        // rows.
        CalendarGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int r = 0; r < 6; r++) CalendarGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(90) });
        CalendarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
        for (int i = 0; i < _classes.Count; i++)
            CalendarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });

        // Header
        AddCell("Slot", 0, 0, true);
        for (int i = 0; i < _classes.Count; i++)
            AddCell(_classes[i].Name, 0, i + 1, true);

        // Slot rows
        for (int slot = 1; slot <= 6; slot++)
        {
            AddCell($"#{slot}", slot, 0, true);
            for (int i = 0; i < _classes.Count; i++)
            {
                var cls = _classes[i];
                // If two entries share a class and slot, only the first is shown. Entries with a
                // slot number outside 1 to 6 get no cell.
                var entry = _entries.FirstOrDefault(e => e.ClassGroupId == cls.ClassGroupId && e.SlotNumber == slot);
                AddSlotCell(slot, i + 1, cls, slot, entry, day);
            }
        }
    }

    /// <summary>
    /// Used for header and label cells. These get no Tag and no mouse handlers, so clicking them
    /// does nothing.
    /// </summary>
    private void AddCell(string text, int row, int col, bool isHeader)
    {
        var b = new Border
        {
            Background = isHeader ? Brushes.LightSlateGray : Brushes.White,
            BorderBrush = Brushes.LightGray,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6)
        };
        b.Child = new TextBlock
        {
            Text = text,
            Foreground = isHeader ? Brushes.White : Brushes.Black,
            FontWeight = isHeader ? FontWeights.Bold : FontWeights.Normal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        Grid.SetRow(b, row); Grid.SetColumn(b, col);
        CalendarGrid.Children.Add(b);
    }

    /// <summary>
    /// Builds one clickable slot cell. Its time range comes from the class's own slot table, so the
    /// same slot number can show different times in different columns.
    /// </summary>
    private void AddSlotCell(int row, int col, ClassGroup cls, int slotNumber, ScheduleEntry? entry, DateTime day)
    {
        var (from, to) = GetSlotTime(cls, slotNumber);
        Brush bg = Brushes.White;
        string content = $"{from} – {to}\n(vuoto)";
        Brush fg = Brushes.LightGray;

        if (entry is not null)
        {
            fg = Brushes.Black;
            // The dash stays when the entry has no subject, or its subject is not among the active
            // subjects loaded by Render.
            string? subjName = "—"; string? instName = "";
            if (entry.SubjectId is Guid sid)
            {
                var subj = _subjects.FirstOrDefault(x => x.SubjectId == sid);
                if (subj is not null)
                {
                    subjName = subj.Name;
                    // The background comes from the subject's ColorHex, for example "#FFCC00". If
                    // the converter rejects the value, the error is logged and the cell stays
                    // white.
                    try { bg = new SolidColorBrush((Color)ColorConverter.ConvertFromString(subj.ColorHex)); } catch (Exception ex) { Services.ClientLogService.Write("CalendarPage.AddSlotCell(color parse): " + ex.GetType().Name + " " + ex.Message); }
                }
            }
            if (entry.InstructorId is Guid iid)
            {
                var inst = _instructors.FirstOrDefault(x => x.InstructorId == iid);
                if (inst is not null) instName = inst.Name;
            }
            content = $"{from} – {to}\n{subjName}\n{instName}";
        }

        // Compared by id because every Render loads new entry objects, so the picked entry and the
        // cell's entry are never the same instance.
        bool isMoveSrc = _moveSource is not null && entry is not null && _moveSource.ScheduleEntryId == entry.ScheduleEntryId;
        var border = new Border
        {
            Background = bg,
            BorderBrush = isMoveSrc ? Brushes.Red : Brushes.LightGray,
            BorderThickness = new Thickness(isMoveSrc ? 3 : 1),
            Padding = new Thickness(6),
            Cursor = Cursors.Hand,
            Tag = new SlotInfo { Class = cls, Slot = slotNumber, Entry = entry, Day = day, From = from, To = to }
        };
        border.Child = new TextBlock { Text = content, Foreground = fg, TextWrapping = TextWrapping.Wrap };
        border.MouseLeftButtonUp += Cell_Click;
        border.MouseRightButtonUp += Cell_RightClick;

        Grid.SetRow(border, row); Grid.SetColumn(border, col);
        CalendarGrid.Children.Add(border);
    }

    /// <summary>
    /// Gives the click handlers the class, slot, date, entry (null for an empty cell) and displayed
    /// times without searching the grid again.
    /// </summary>
    private sealed class SlotInfo
    {
        public ClassGroup Class = null!;
        public int Slot;
        public ScheduleEntry? Entry;
        public DateTime Day;
        public string From = "";
        public string To = "";
    }

    /// <summary>
    /// DailySlotsJson is expected to be an array of objects with slot, from and to. For
    /// [{"slot":2,"from":"09:00","to":"10:00"}], slot 2 gives ("09:00","10:00"). A missing match,
    /// an empty value or malformed JSON gives ("", ""), and parse errors are logged.
    /// </summary>
    private static (string from, string to) GetSlotTime(ClassGroup cls, int slotNumber)
    {
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(cls.DailySlotsJson) ? "[]" : cls.DailySlotsJson!);
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                if (el.TryGetProperty("slot", out var slot) && slot.GetInt32() == slotNumber)
                    return (el.GetProperty("from").GetString() ?? "", el.GetProperty("to").GetString() ?? "");
            }
        }
        catch (Exception ex) { Services.ClientLogService.Write("CalendarPage.GetSlotTime: " + ex.GetType().Name + " " + ex.Message); }
        return ("", "");
    }

    private void Cell_Click(object sender, MouseButtonEventArgs e)
    {
        // The non-course check runs before the move check, so on a non-course day a pending move
        // into an empty slot is refused as well.
        if (sender is not Border b || b.Tag is not SlotInfo info) return;
        if (_nonCoursePeriods.Count > 0 && info.Entry is null)
        {
            StatusText.Text = "Giorno non-corso: impossibile aggiungere lezioni";
            return;
        }
        if (_moveSource is not null && info.Entry is null)
        {
            // completa spostamento in slot vuoto
            try
            {
                using var scope = App.Services.CreateScope();
                var ctx = scope.ServiceProvider.GetRequiredService<ZalneRelDbContext>();
                // First throws if the row was deleted in the meantime. The catch then reports the
                // error and leaves _moveSource set.
                var entry = ctx.ScheduleEntries.First(x => x.ScheduleEntryId == _moveSource.ScheduleEntryId);
                // The course follows the target class, so a move into another course's calendar
                // takes that course too.
                entry.CourseInstanceId = info.Class.CourseInstanceId;
                entry.ClassGroupId = info.Class.ClassGroupId;
                entry.SlotNumber = info.Slot;
                entry.EntryDate = info.Day.Date;
                // Start and end times are taken from the target class's slot table. If either time
                // is missing, ParseTime stores TimeSpan.Zero.
                entry.StartTime = ParseTime(info.From);
                entry.EndTime = ParseTime(info.To);
                ctx.SaveChanges();
                _moveSource = null;
                StatusText.Text = "Lezione spostata";
                Render();
            }
            catch (Exception ex) { Services.ClientLogService.Write("CalendarPage.Cell_Click(move): " + ex.GetType().Name + " " + ex.Message); StatusText.Text = "Errore spostamento: " + ex.Message; }
            return;
        }
        // A click on a filled slot, or on an empty slot with no move pending, opens the editor
        // with the cached subjects and instructors. The grid is rebuilt only when the dialog
        // returns true.
        var dlg = new LessonEditDialog(info.Class, info.Slot, info.Day, info.From, info.To, info.Entry, _subjects, _instructors) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true) Render();
    }

    private void Cell_RightClick(object sender, MouseButtonEventArgs e)
    {
        // Empty cells get no menu, so a move, delete or status change always starts from an
        // existing entry.
        if (sender is not Border b || b.Tag is not SlotInfo info || info.Entry is null) return;
        var menu = new ContextMenu();
        var moveItem = new MenuItem { Header = "Sposta in altro slot…" };
        // Render redraws the source cell with the thick red border that shows a move is pending.
        moveItem.Click += (_, _) => { _moveSource = info.Entry; StatusText.Text = "Click su slot vuoto per spostare"; Render(); };
        var del = new MenuItem { Header = "Elimina" };
        del.Click += (_, __) => DeleteEntry(info.Entry);
        var done = new MenuItem { Header = "Marca come svolta" };
        done.Click += (_, __) => SetStatus(info.Entry, "Done");
        var skip = new MenuItem { Header = "Marca come saltata" };
        skip.Click += (_, __) => SetStatus(info.Entry, "Skipped");
        menu.Items.Add(moveItem); menu.Items.Add(done); menu.Items.Add(skip); menu.Items.Add(new Separator()); menu.Items.Add(del);
        menu.IsOpen = true;
    }

    /// <summary>
    /// The entry passed in is a detached snapshot, so the row is loaded again in a tracked context
    /// before it is removed.
    /// </summary>
    private void DeleteEntry(ScheduleEntry entry)
    {
        try
        {
            using var scope = App.Services.CreateScope();
            var ctx = scope.ServiceProvider.GetRequiredService<ZalneRelDbContext>();
            var e = ctx.ScheduleEntries.First(x => x.ScheduleEntryId == entry.ScheduleEntryId);
            ctx.ScheduleEntries.Remove(e); ctx.SaveChanges(); Render();
        }
        catch (Exception ex) { Services.ClientLogService.Write("CalendarPage.DeleteEntry: " + ex.GetType().Name + " " + ex.Message); StatusText.Text = "Errore: " + ex.Message; }
    }

    private void SetStatus(ScheduleEntry entry, string status)
    {
        try
        {
            using var scope = App.Services.CreateScope();
            var ctx = scope.ServiceProvider.GetRequiredService<ZalneRelDbContext>();
            var e = ctx.ScheduleEntries.First(x => x.ScheduleEntryId == entry.ScheduleEntryId);
            // The status is stored as the plain string "Done" or "Skipped", as passed by the
            // context menu.
            e.LessonStatus = status; ctx.SaveChanges(); Render();
        }
        catch (Exception ex) { Services.ClientLogService.Write("CalendarPage.SetStatus: " + ex.GetType().Name + " " + ex.Message); StatusText.Text = "Errore: " + ex.Message; }
    }

    private void AddNoCourse_Click(object s, RoutedEventArgs e)
    {
        // Does nothing without a selected course and day. After the dialog is confirmed, Render
        // shows the new banner.
        if (_course is null || DayPicker.SelectedDate is not DateTime day) return;
        var dlg = new NonCourseDialog(_course.CourseInstanceId, day) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true) Render();
    }

    /// <summary>
    /// Parses strings like "09:30" with TimeSpan.TryParse. An empty or unparsable string gives
    /// TimeSpan.Zero instead of an error.
    /// </summary>
    public static TimeSpan ParseTime(string hhmm)
    {
        if (TimeSpan.TryParse(hhmm, out var ts)) return ts;
        return TimeSpan.Zero;
    }
}
