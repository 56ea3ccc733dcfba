/*
 * One change entry for display; TimestampDisplay converts the UTC time to local time as
 * day/month/year and hours:minutes.
 */
namespace ZalneRel.App.Services;

public sealed class SyncChangeRecord
{
    public Guid? Id { get; set; }
    public DateTime TimestampUtc { get; set; }
    public string TimestampDisplay => TimestampUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
    public string OperatorName { get; set; } = string.Empty;
    public string EntityType { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
