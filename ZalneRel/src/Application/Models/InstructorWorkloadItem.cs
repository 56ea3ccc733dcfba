namespace ZalneRel.Application.Models;

public sealed class InstructorWorkloadItem
{
    public string InstructorName { get; set; } = string.Empty;
    public int TotalLessons { get; set; }
    public int DistinctCourses { get; set; }
    public int DistinctRooms { get; set; }
    public int DistinctTeachingDays { get; set; }
    /// <summary>
    /// Hours as a double, so lessons shorter than an hour add up exactly.
    /// </summary>
    public double TotalHours { get; set; }
    public int TotalSlots { get; set; }
    public string BusiestDayName { get; set; } = string.Empty;
    public int BusiestDayLessons { get; set; }
    /// <summary>
    /// Nullable because assignment times are nullable on the analysis items.
    /// </summary>
    public TimeSpan? EarliestStart { get; set; }
    public TimeSpan? LatestEnd { get; set; }
}
