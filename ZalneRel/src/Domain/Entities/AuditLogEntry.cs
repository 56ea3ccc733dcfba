namespace ZalneRel.Domain.Entities;

public class AuditLogEntry
{
    public long AuditLogEntryId { get; set; }
    /// <summary>
    /// Defaults to the UTC time at which the object is built, not the time it is saved.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public string OperatorName { get; set; } = string.Empty;
    public string Organization { get; set; } = string.Empty;
    public string LicenseCode { get; set; } = string.Empty;
    public string ActionType { get; set; } = string.Empty;
    public string EntityType { get; set; } = string.Empty;
    public string EntityId { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
}
