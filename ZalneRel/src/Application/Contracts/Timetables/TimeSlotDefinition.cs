namespace ZalneRel.Application.Contracts.Timetables;

/// <summary>
/// One row of the weekly grid; the times are display text such as "09:00".
/// </summary>
public sealed class TimeSlotDefinition
{
    public int Index { get; set; }
    public string Label { get; set; } = string.Empty;
    public string StartTime { get; set; } = string.Empty;
    public string EndTime { get; set; } = string.Empty;
}
