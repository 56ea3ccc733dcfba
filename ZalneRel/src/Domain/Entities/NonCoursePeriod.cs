namespace ZalneRel.Domain.Entities;

public class NonCoursePeriod
{
    public Guid NonCoursePeriodId { get; set; }
    public Guid CourseInstanceId { get; set; }
    public CourseInstance? CourseInstance { get; set; }
    /// <summary>
    /// Nothing here makes FromDate come before ToDate.
    /// </summary>
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string ColorHex { get; set; } = "#FFF3CD";
}
