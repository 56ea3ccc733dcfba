namespace ZalneRel.Application.Contracts.Timetables;

/// <summary>
/// A week to generate: its days and slots, how many slots each day holds, the lessons to place and
/// the entries already there.
/// </summary>
public sealed class TimetableGenerationRequest
{
    public Guid CourseId { get; set; }
    public string WeekLabel { get; set; } = string.Empty;
    public List<AcademicDay> Days { get; set; } = [];
    public List<TimeSlotDefinition> TimeSlots { get; set; } = [];
    public Dictionary<AcademicDay, int> SlotCapacityByDay { get; set; } = new();
    public List<TimetableLessonRequest> Lessons { get; set; } = [];
    public List<TimetableEntryDto> ExistingEntries { get; set; } = [];
}
