namespace ZalneRel.Domain.Entities;

/// <summary>
/// A question of the bank; OptionsJson holds its QuestionOption list.
/// </summary>
public class QuestionTemplate
{
    public Guid QuestionTemplateId { get; set; }
    public Guid SubjectId { get; set; }
    public Subject? Subject { get; set; }
    public Guid? InstructorId { get; set; }
    public Instructor? Instructor { get; set; }
    public string Text { get; set; } = string.Empty;
    public string OptionsJson { get; set; } = "[]";
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}
