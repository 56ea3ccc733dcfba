namespace ZalneRel.Domain.Entities;

/// <summary>
/// A record of lesson time lost on a course day. RelatedScheduleEntryId is a plain column with no
/// relation.
/// </summary>
public class LostTimeLog
{
    public Guid LostTimeLogId { get; set; }
    public Guid CourseInstanceId { get; set; }
    public DateTime Date { get; set; }
    public int MinutesLost { get; set; }
    public string Reason { get; set; } = string.Empty;
    public Guid? RelatedScheduleEntryId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
