using ZalneRel.Application.Models;

namespace ZalneRel.Application.Services;

public interface ITimetableReportingService
{
    /// <summary>
    /// Items and the course name may be null; the week number is passed on as given.
    /// </summary>
    TimetableConflictReport BuildConflictReport(IEnumerable<TimetableAssignmentAnalysisItem>? items, string? courseName, int academicWeekNumber);
    InstructorWorkloadReport BuildInstructorWorkloadReport(IEnumerable<TimetableAssignmentAnalysisItem>? items, string? courseName, int academicWeekNumber);
}
