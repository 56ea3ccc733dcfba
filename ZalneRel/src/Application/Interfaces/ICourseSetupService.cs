using ZalneRel.Application.Contracts.Courses;

namespace ZalneRel.Application.Interfaces;

/// <summary>
/// Course lifecycle actions, each by the course code shown in the list.
/// </summary>
public interface ICourseSetupService
{
    IReadOnlyList<CourseSetupItemDto> GetCourses();
    CourseOperationResultDto LockCourse(string courseCode);
    CourseOperationResultDto ArchiveCourse(string courseCode);
    CourseOperationResultDto DeleteCourse(string courseCode);
}
