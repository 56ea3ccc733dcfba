namespace ZalneRel.Domain.Entities;

/// <summary>
/// One dated slot of a course: a lesson, a fixed event or a conflict marker. The key is generated
/// by the database on save.
/// </summary>
public class ScheduleEntry
{
    public int ScheduleEntryId { get; set; }
    public Guid CourseInstanceId { get; set; }
    public CourseInstance? CourseInstance { get; set; }
    public DateTime EntryDate { get; set; }
    public TimeSpan StartTime { get; set; }
    public TimeSpan EndTime { get; set; }
    public int SlotNumber { get; set; }
    public ScheduleEntryType EntryType { get; set; }
    public string Title { get; set; } = string.Empty;
    public Guid? LessonDefinitionId { get; set; }
    public LessonDefinition? LessonDefinition { get; set; }
    public int? SequenceIndex { get; set; }
    public string? Notes { get; set; }
    public string? ColorHex { get; set; }
    public Guid? ClassGroupId { get; set; }
    public ClassGroup? ClassGroup { get; set; }
    public Guid? SubjectId { get; set; }
    public Subject? Subject { get; set; }
    public Guid? InstructorId { get; set; }
    public Instructor? Instructor { get; set; }

    /// <summary>
    /// "Programmed" until the calendar marks the lesson "Done" or "Skipped"; the same default as
    /// the column added by the v2 schema.
    /// </summary>
    public string LessonStatus { get; set; } = "Programmed";
}
