namespace ZalneRel.Application.Contracts.Timetables;

/// <summary>
/// A lesson to place. A fixed placement needs both FixedDay and FixedStartSlotIndex, or the
/// generator treats the lesson as flexible.
/// </summary>
public sealed class TimetableLessonRequest
{
    public string CourseCode { get; set; } = string.Empty;
    public string CourseName { get; set; } = string.Empty;
    public string LessonTitle { get; set; } = string.Empty;
    public string InstructorName { get; set; } = string.Empty;
    public string RoomName { get; set; } = string.Empty;
    public int DurationSlots { get; set; } = 1;
    public List<AcademicDay> PreferredDays { get; set; } = [];
    public bool IsFixedPlacement { get; set; }
    public AcademicDay? FixedDay { get; set; }
    public int? FixedStartSlotIndex { get; set; }
    public List<string> ClassGroups { get; set; } = [];
}
