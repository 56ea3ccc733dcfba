namespace ZalneRel.Application.Contracts.Timetables;

public sealed class MarkLostTimeRequestDto
{
    /// <summary>
    /// An empty list makes the call fail; unknown or already lost ids only add warnings.
    /// </summary>
    public List<LostTimeSelectedEntryDto> SelectedEntries { get; set; } = [];
    public LostTimeRecoveryMode RecoveryMode { get; set; }
}

public sealed class LostTimeSelectedEntryDto
{
    public Guid TimetableEntryId { get; set; }
}
