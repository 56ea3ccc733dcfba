namespace ZalneRel.Application.Contracts.Timetables;

/// <summary>
/// The counts are read from Entries each time, so they follow any change to the entries.
/// </summary>
public sealed class TimetableGenerationResult
{
    public string WeekLabel { get; set; } = string.Empty;
    public List<AcademicDay> Days { get; set; } = [];
    public List<TimeSlotDefinition> TimeSlots { get; set; } = [];
    public List<TimetableEntryDto> Entries { get; set; } = [];
    public List<string> Messages { get; set; } = [];

    public int OkCount => Entries.Count(x => x.Status == TimetableEntryStatus.Ok);
    public int WarningCount => Entries.Count(x => x.Status == TimetableEntryStatus.Warning);
    public int ConflictCount => Entries.Count(x => x.Status == TimetableEntryStatus.Conflict);
}
