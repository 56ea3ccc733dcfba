namespace ZalneRel.Domain.Entities;

public class ClassGroup
{
    public Guid ClassGroupId { get; set; }
    public Guid CourseInstanceId { get; set; }
    public CourseInstance? CourseInstance { get; set; }
    public string Name { get; set; } = string.Empty;
    public int OrderIndex { get; set; }
    public int StudentCount { get; set; }

    /// <summary>
    /// JSON array of {"slot", "from", "to"} objects giving the class's slot times.
    /// </summary>
    public string DailySlotsJson { get; set; } = "[]";
}
