namespace ZalneRel.Domain.Entities;

/// <summary>
/// A lesson of the catalogue. The instructor is linked by id only; the context configures that
/// relation without a navigation.
/// </summary>
public class LessonDefinition
{
    public Guid LessonDefinitionId { get; set; }
    public string LessonCode { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string ShortCode { get; set; } = string.Empty;
    public Guid? InstructorId { get; set; }
    public Guid? PreferredRoomId { get; set; }
    public Room? PreferredRoom { get; set; }
    public int DefaultDurationMinutes { get; set; }
    public int SequenceOrder { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
}
