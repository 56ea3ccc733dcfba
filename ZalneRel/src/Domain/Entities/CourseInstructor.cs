namespace ZalneRel.Domain.Entities;

/// <summary>
/// Links an instructor to a course; the pair is the key.
/// </summary>
public class CourseInstructor
{
    public Guid CourseInstanceId { get; set; }
    public Guid InstructorId { get; set; }
    public CourseInstance? CourseInstance { get; set; }
    public Instructor? Instructor { get; set; }
}
