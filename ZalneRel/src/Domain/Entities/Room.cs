namespace ZalneRel.Domain.Entities;

/// <summary>
/// Only active rooms are offered to lessons, so IsActive works as a soft delete.
/// </summary>
public class Room
{
    public Guid RoomId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public int Capacity { get; set; }
    public string Notes { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
}
