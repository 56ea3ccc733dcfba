namespace ZalneRel.Application.Models;

/// <summary>
/// One lesson assignment as the analysis services read it.
/// </summary>
public sealed class TimetableAssignmentAnalysisItem
{
    public string InstructorName { get; set; } = string.Empty;
    public string DayName { get; set; } = string.Empty;
    public string CourseName { get; set; } = string.Empty;
    public string RoomName { get; set; } = string.Empty;
    public int SlotNumber { get; set; }
    public TimeSpan? StartTime { get; set; }
    public TimeSpan? EndTime { get; set; }
}
