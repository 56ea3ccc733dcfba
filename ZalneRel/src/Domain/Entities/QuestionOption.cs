namespace ZalneRel.Domain.Entities;

/// <summary>
/// One answer of a question, stored as JSON inside QuestionTemplate.OptionsJson.
/// </summary>
public class QuestionOption
{
    public string Text { get; set; } = string.Empty;
    public bool IsCorrect { get; set; }
}
