namespace ZalneRel.Application.Models;

/// <summary>
/// A double booking found by the conflict analysis: of an instructor, a room or a course.
/// </summary>
public sealed class TimetableConflictItem
{
    public string ConflictType { get; set; } = string.Empty;
    public ConflictSeverity Severity { get; set; }
    public string DayName { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
