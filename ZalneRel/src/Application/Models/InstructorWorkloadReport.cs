namespace ZalneRel.Application.Models;

public sealed class InstructorWorkloadReport
{
    /// <summary>
    /// Stored in UTC, as the name says; convert it before showing it.
    /// </summary>
    public DateTime GeneratedAtUtc { get; set; }
    public string CourseName { get; set; } = string.Empty;
    public int AcademicWeekNumber { get; set; }
    public int TotalInstructors { get; set; }
    public int TotalLessons { get; set; }
    public double TotalHours { get; set; }
    public List<InstructorWorkloadItem> Items { get; set; } = [];
}
