namespace ZalneRel.Application.Models;

public sealed class TimetableConflictReport
{
    public DateTime GeneratedAtUtc { get; set; }
    public string CourseName { get; set; } = string.Empty;
    public int AcademicWeekNumber { get; set; }
    /// <summary>
    /// The totals are set by the builder, not computed from Items, so they can drift if Items
    /// changes.
    /// </summary>
    public int TotalConflicts { get; set; }
    public int ErrorCount { get; set; }
    public int WarningCount { get; set; }
    public int InfoCount { get; set; }
    public List<TimetableConflictItem> Items { get; set; } = [];
}
