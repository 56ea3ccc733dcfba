namespace ZalneRel.Domain.Entities;

/// <summary>
/// The key stays Guid.Empty until EF adds the row; the "(qualunque)" and "(nessuno)" placeholders
/// rely on that.
/// </summary>
public class Instructor
{
    public Guid InstructorId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Initials { get; set; } = string.Empty;
    public string ColorHex { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
}
