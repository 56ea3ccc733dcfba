namespace ZalneRel.Application.Contracts.Timetables;

/// <summary>
/// MarkedAsLostCount equals LostEntryIds.Count; ManualCount also includes entries for which no free
/// recovery slot was found.
/// </summary>
public sealed class LostTimeOperationResultDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public int MarkedAsLostCount { get; set; }
    public int RecoveryPlannedCount { get; set; }
    public int ManualCount { get; set; }
    public List<Guid> LostEntryIds { get; set; } = [];
    public List<Guid> RecoveryEntryIds { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
}
