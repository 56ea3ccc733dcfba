namespace ZalneRel.Domain.Entities;

/// <summary>
/// The key stays Guid.Empty until EF adds the row, which marks the "(tutte)" placeholder. New
/// subjects are active, as the v2 column's default says.
/// </summary>
public class Subject
{
    public Guid SubjectId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ShortCode { get; set; } = string.Empty;
    public string ColorHex { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
}
