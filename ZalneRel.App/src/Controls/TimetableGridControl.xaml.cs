/*
 * Builds a timetable grid in code: a fixed slot column, one column per weekday, a header row and
 * one row per slot definition. Render is the only entry point; it wipes the grid and rebuilds
 * every cell from the supplied entries and slots. Each cell gets either an empty placeholder or a
 * stack of entry cards. Card colours come from the entry status through three matching brush
 * lookups. Clicking a card raises EntryClicked with the entry stored in the card's Tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalneRel.Application.Contracts.Timetables;

namespace ZalneRel.App.Controls;

public partial class TimetableGridControl : UserControl
{
    /// <summary>
    /// Raised with this control as sender and the clicked card's entry as the argument, when the
    /// left button is released over a card.
    /// </summary>
    public event EventHandler<TimetableEntryDto>? EntryClicked;

    public TimetableGridControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Rebuilds the grid from nothing on every call, so callers pass the full entry and slot lists
    /// each time rather than deltas.
    /// </summary>
    public void Render(
        IReadOnlyList<TimetableEntryDto> entries,
        IReadOnlyList<TimeSlotDefinition> slots)
    {
        // Clearing children and definitions first stops a repeated call from stacking new cells on
        // top of old rows and columns.
        TimetableGrid.Children.Clear();
        TimetableGrid.RowDefinitions.Clear();
        TimetableGrid.ColumnDefinitions.Clear();

        // Only these five days get columns; an entry whose Day is any other value matches no
        // column and is not drawn.
        var days = new[]
        {
            AcademicDay.Monday,
            AcademicDay.Tuesday,
            AcademicDay.Wednesday,
            AcademicDay.Thursday,
            AcademicDay.Friday
        };

        // Columns: Slot + 5 days
        TimetableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        // Each day gets an equal star share of the width left after the fixed 130-unit slot
        // column.
        foreach (var _ in days)
        {
            TimetableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        // Rows: Header + all slots
        TimetableGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Row 0 is the header, so slot at list position i always lands on row i + 1.
        for (int i = 0; i < slots.Count; i++)
        {
            TimetableGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        // Headers
        AddHeaderCell("Slot", 0, 0);

        for (int dayIndex = 0; dayIndex < days.Length; dayIndex++)
        {
            // Header text is the enum name, shifted one column right past the slot column.
            AddHeaderCell(days[dayIndex].ToString(), 0, dayIndex + 1);
        }

        // Matrix
        for (int slotIndex = 0; slotIndex < slots.Count; slotIndex++)
        {
            var slot = slots[slotIndex];

            // Slot label on the first line, then its start and end times on the second.
            AddSlotCell($"{slot.Label}\n{slot.StartTime} - {slot.EndTime}", slotIndex + 1, 0);

            for (int dayIndex = 0; dayIndex < days.Length; dayIndex++)
            {
                var day = days[dayIndex];

                // Entries are matched on their start slot only, compared with slot.Index rather
                // than the list position, so an entry whose StartSlotIndex equals no slot's Index
                // is not drawn; sorting by title fixes the order of several entries in one cell.
                var cellEntries = entries
                    .Where(x => x.Day == day && x.StartSlotIndex == slot.Index)
                    .OrderBy(x => x.LessonTitle)
                    .ToList();

                // A blank cell still gets a bordered placeholder with a minimum height, so rows
                // without lessons do not collapse.
                if (cellEntries.Count == 0)
                {
                    AddEmptyCell(slotIndex + 1, dayIndex + 1);
                    continue;
                }

                var stack = new StackPanel
                {
                    Margin = new Thickness(2)
                };

                foreach (var entry in cellEntries)
                {
                    stack.Children.Add(BuildEntryCard(entry));
                }

                // Example: a Wednesday entry (dayIndex 2) in the third slot (slotIndex 2) goes to
                // row 3, column 3.
                Grid.SetRow(stack, slotIndex + 1);
                Grid.SetColumn(stack, dayIndex + 1);
                TimetableGrid.Children.Add(stack);
            }
        }
    }

    /// <summary>
    /// Dark header cell with white semibold centred text at the given row and column.
    /// </summary>
    private void AddHeaderCell(string text, int row, int column)
    {
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(36, 40, 48)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(70, 76, 88)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8),
            Margin = new Thickness(1),
            Child = new TextBlock
            {
                Text = text,
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            }
        };

        Grid.SetRow(border, row);
        Grid.SetColumn(border, column);
        TimetableGrid.Children.Add(border);
    }

    private void AddSlotCell(string text, int row, int column)
    {
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(245, 247, 250)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(210, 214, 220)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8),
            Margin = new Thickness(1),
            Child = new TextBlock
            {
                Text = text,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            }
        };

        Grid.SetRow(border, row);
        Grid.SetColumn(border, column);
        TimetableGrid.Children.Add(border);
    }

    /// <summary>
    /// Placeholder with no child; MinHeight 70 keeps empty rows roughly as tall as a 64-high card.
    /// </summary>
    private void AddEmptyCell(int row, int column)
    {
        var border = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(224, 228, 235)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10),
            Margin = new Thickness(1),
            MinHeight = 70
        };

        Grid.SetRow(border, row);
        Grid.SetColumn(border, column);
        TimetableGrid.Children.Add(border);
    }

    /// <summary>
    /// The card carries its entry in Tag so the shared click handler can find it without a closure.
    /// </summary>
    private Border BuildEntryCard(TimetableEntryDto entry)
    {
        // Both brushes are chosen once and captured by the hover handlers, so leaving the card
        // restores exactly the brush it started with.
        var normalBackground = GetStatusBrush(entry.Status);
        var hoverBackground = GetHoverStatusBrush(entry.Status);

        var border = new Border
        {
            Background = normalBackground,
            BorderBrush = GetBorderBrush(entry.Status),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 0, 4),
            MinHeight = 64,
            Cursor = System.Windows.Input.Cursors.Hand,
            Tag = entry
        };

        var stack = new StackPanel();

        stack.Children.Add(new TextBlock
        {
            Text = entry.LessonTitle,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap
        });

        // Instructor and room lines are added only when non-blank, so cards without them are
        // shorter.
        if (!string.IsNullOrWhiteSpace(entry.InstructorName))
        {
            stack.Children.Add(new TextBlock
            {
                Text = entry.InstructorName,
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
        }

        if (!string.IsNullOrWhiteSpace(entry.RoomName))
        {
            stack.Children.Add(new TextBlock
            {
                Text = entry.RoomName,
                Margin = new Thickness(0, 2, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
        }

        // The status line shows the enum name as plain text.
        stack.Children.Add(new TextBlock
        {
            Text = entry.Status.ToString(),
            Margin = new Thickness(0, 6, 0, 0),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Opacity = 0.8
        });

        border.Child = stack;

        border.MouseEnter += (_, _) =>
        {
            border.Background = hoverBackground;
        };

        border.MouseLeave += (_, _) =>
        {
            border.Background = normalBackground;
        };

        // Fires on button release over the card; the handler reads the entry back from Tag.
        border.MouseLeftButtonUp += EntryCard_MouseLeftButtonUp;

        return border;
    }

    private void EntryCard_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Anything other than a Border tagged with an entry is ignored and no event is raised.
        if (sender is Border border && border.Tag is TimetableEntryDto entry)
        {
            EntryClicked?.Invoke(this, entry);
        }
    }

    /// <summary>
    /// Listed statuses get a new pale brush on each call; any other status gets the shared white
    /// brush.
    /// </summary>
    private static Brush GetStatusBrush(TimetableEntryStatus status)
    {
        return status switch
        {
            TimetableEntryStatus.Attended => new SolidColorBrush(Color.FromRgb(224, 247, 232)),
            TimetableEntryStatus.Rescheduled => new SolidColorBrush(Color.FromRgb(255, 243, 205)),
            TimetableEntryStatus.LostTime => new SolidColorBrush(Color.FromRgb(248, 215, 218)),
            TimetableEntryStatus.Suspended => new SolidColorBrush(Color.FromRgb(233, 236, 239)),
            _ => Brushes.White
        };
    }

    /// <summary>
    /// Slightly darker versions of the normal backgrounds; any other status hovers to light grey.
    /// </summary>
    private static Brush GetHoverStatusBrush(TimetableEntryStatus status)
    {
        return status switch
        {
            TimetableEntryStatus.Attended => new SolidColorBrush(Color.FromRgb(204, 239, 214)),
            TimetableEntryStatus.Rescheduled => new SolidColorBrush(Color.FromRgb(255, 235, 170)),
            TimetableEntryStatus.LostTime => new SolidColorBrush(Color.FromRgb(243, 188, 193)),
            TimetableEntryStatus.Suspended => new SolidColorBrush(Color.FromRgb(220, 224, 229)),
            _ => new SolidColorBrush(Color.FromRgb(245, 245, 245))
        };
    }

    /// <summary>
    /// Stronger tones for the outline; any other status uses the same grey as the slot cell border.
    /// </summary>
    private static Brush GetBorderBrush(TimetableEntryStatus status)
    {
        return status switch
        {
            TimetableEntryStatus.Attended => new SolidColorBrush(Color.FromRgb(76, 175, 80)),
            TimetableEntryStatus.Rescheduled => new SolidColorBrush(Color.FromRgb(255, 179, 0)),
            TimetableEntryStatus.LostTime => new SolidColorBrush(Color.FromRgb(229, 57, 53)),
            TimetableEntryStatus.Suspended => new SolidColorBrush(Color.FromRgb(158, 158, 158)),
            _ => new SolidColorBrush(Color.FromRgb(210, 214, 220))
        };
    }
}
