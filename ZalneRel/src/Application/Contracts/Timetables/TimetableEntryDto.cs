namespace ZalneRel.Application.Contracts.Timetables;

/// <summary>
/// A lesson block in the weekly grid. A class, not a record: the grid selects entries by reference
/// and the pages change them in place.
/// </summary>
public sealed class TimetableEntryDto
{
    public Guid Id { get; set; }
    public Guid CourseId { get; set; }
    public string CourseCode { get; set; } = string.Empty;
    public string CourseName { get; set; } = string.Empty;
    public AcademicDay Day { get; set; }
    public int StartSlotIndex { get; set; }
    public int DurationSlots { get; set; } = 1;
    public string SubjectName { get; set; } = string.Empty;
    public string LessonTitle { get; set; } = string.Empty;
    public string InstructorName { get; set; } = string.Empty;
    public string RoomName { get; set; } = string.Empty;
    public string[] ClassGroups { get; set; } = [];
    public TimetableEntryStatus Status { get; set; }
    public bool IsConflict { get; set; }
    public string ConflictDetails { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public Guid? OriginLostEntryId { get; set; }
}
