namespace ZalneRel.Application.Contracts.Courses;

public sealed class CourseOperationResultDto
{
    public bool IsSuccess { get; set; }
    /// <summary>
    /// Message starts empty, never null, so it can be shown without a check.
    /// </summary>
    public string Message { get; set; } = string.Empty;
}
