/*
 * Holds a course instance id and its name; ToString returns the name for display.
 */
namespace ZalneRel.App.Models;

public class CourseInstanceOption
{
    public Guid CourseInstanceId { get; set; }
    public string CourseName { get; set; } = string.Empty;

    public override string ToString() => CourseName;
}
