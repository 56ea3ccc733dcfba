namespace ZalneRel.Domain.Entities;

/// <summary>
/// One generation run. The key is set on creation because the generator seeds and links its
/// variants with it before saving.
/// </summary>
public class QuestionnaireSession
{
    public Guid QuestionnaireSessionId { get; set; } = Guid.NewGuid();
    public Guid CourseInstanceId { get; set; }
    public CourseInstance? CourseInstance { get; set; }
    public Guid SubjectId { get; set; }
    public Subject? Subject { get; set; }
    public Guid? InstructorId { get; set; }
    public int StudentCount { get; set; }
    public int GroupCount { get; set; }
    public int QuestionCount { get; set; }
    public int OptionsPerQuestion { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public string? Notes { get; set; }
}
