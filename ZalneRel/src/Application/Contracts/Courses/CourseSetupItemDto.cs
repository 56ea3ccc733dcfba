using ZalneRel.Domain.Enums;

namespace ZalneRel.Application.Contracts.Courses;

/// <summary>
/// A course row of the setup page. Only a draft course can still be changed or deleted; locking
/// and archiving end that.
/// </summary>
public sealed class CourseSetupItemDto
{
    public string CourseCode { get; set; } = string.Empty;
    public string CourseName { get; set; } = string.Empty;
    public string StartDateDisplay { get; set; } = string.Empty;
    public string EndDateDisplay { get; set; } = string.Empty;
    public CourseLifecycleStatus Status { get; set; }
    public bool IsEditable => Status == CourseLifecycleStatus.Draft;
    public bool IsDeletable => Status == CourseLifecycleStatus.Draft;
}
