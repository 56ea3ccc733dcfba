namespace ZalneRel.Domain.Entities;

/// <summary>
/// Stored as its number, so the values must not change.
/// </summary>
public enum ScheduleEntryType
{
    Lesson = 0,
    Fixed = 1,
    Conflict = 2
}
