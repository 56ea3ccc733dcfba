namespace ZalneRel.Application.Contracts.Timetables;

/// <summary>
/// Numbered as System.DayOfWeek, so a week start (Sunday) plus the value gives the date.
/// </summary>
public enum AcademicDay
{
    Sunday = 0,
    Monday = 1,
    Tuesday = 2,
    Wednesday = 3,
    Thursday = 4,
    Friday = 5,
    Saturday = 6
}
