/*
 * Maps a timetable entry status to a fixed library brush for data binding, falling back to
 * transparent for anything it does not list.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using ZalneRel.Application.Contracts.Timetables;

namespace ZalneRel.App.Converters;

public class TimetableStatusToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or any non-status value yields a transparent brush instead of an error.
        if (value is not TimetableEntryStatus status)
            return Brushes.Transparent;

        return status switch
        {
            TimetableEntryStatus.Attended    => Brushes.LightGreen,
            TimetableEntryStatus.Rescheduled => Brushes.Gold,
            TimetableEntryStatus.LostTime    => Brushes.IndianRed,
            TimetableEntryStatus.Cancelled   => Brushes.Gray,
            TimetableEntryStatus.Scheduled   => Brushes.LightBlue,
            _                                => Brushes.Transparent
        };
    }

    /// <summary>
    /// Returning Binding.DoNothing leaves the bound source untouched, so the binding only works one
    /// way.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
