namespace ZalneRel.Domain.Entities;

/// <summary>
/// One group's version of a session: its question order, option orders and answer letters, each
/// as JSON.
/// </summary>
public class QuestionnaireVariant
{
    public Guid QuestionnaireVariantId { get; set; }
    public Guid QuestionnaireSessionId { get; set; }
    public QuestionnaireSession? Session { get; set; }
    public int GroupNumber { get; set; }
    public string QuestionsOrderJson { get; set; } = "[]";
    public string OptionsOrderJson { get; set; } = "[]";
    public string CorrectAnswersJson { get; set; } = "[]";
}
