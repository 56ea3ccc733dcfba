/*
 * Turns timetable assignments into two summary reports, one of conflicts and one of instructor
 * workload, by passing the items to the matching injected analysis service and totalling its
 * results. Both builders follow the same steps: a null item sequence becomes an empty list, a null
 * course name becomes an empty string, and the report is stamped with the current UTC time.
 */
using ZalneRel.Application.Models;
using ZalneRel.Application.Services;

namespace ZalneRel.Infrastructure.Services;

public sealed class TimetableReportingService : ITimetableReportingService
{
    private readonly ITimetableConflictAnalysisService _conflictAnalysisService;
    private readonly IInstructorWorkloadAnalysisService _instructorWorkloadAnalysisService;

    public TimetableReportingService(
        ITimetableConflictAnalysisService conflictAnalysisService,
        IInstructorWorkloadAnalysisService instructorWorkloadAnalysisService)
    {
        _conflictAnalysisService = conflictAnalysisService;
        _instructorWorkloadAnalysisService = instructorWorkloadAnalysisService;
    }

    public TimetableConflictReport BuildConflictReport(IEnumerable<TimetableAssignmentAnalysisItem>? items, string? courseName, int academicWeekNumber)
    {
        var analysisItems = (items ?? Enumerable.Empty<TimetableAssignmentAnalysisItem>()).ToList();
        // The results are materialized once so the four counts below all scan the same list
        // instead of re-running the analysis for each count.
        List<TimetableConflictItem> conflicts = _conflictAnalysisService.Analyze(analysisItems).ToList();

        return new TimetableConflictReport
        {
            GeneratedAtUtc = DateTime.UtcNow,
            CourseName = courseName ?? string.Empty,
            AcademicWeekNumber = academicWeekNumber,
            TotalConflicts = conflicts.Count,
            ErrorCount = conflicts.Count(x => x.Severity == ConflictSeverity.Error),
            WarningCount = conflicts.Count(x => x.Severity == ConflictSeverity.Warning),
            InfoCount = conflicts.Count(x => x.Severity == ConflictSeverity.Information),
            Items = conflicts
        };
    }

    public InstructorWorkloadReport BuildInstructorWorkloadReport(IEnumerable<TimetableAssignmentAnalysisItem>? items, string? courseName, int academicWeekNumber)
    {
        var analysisItems = (items ?? Enumerable.Empty<TimetableAssignmentAnalysisItem>()).ToList();
        // The list is built once because it is both returned as Items and summed below.
        List<InstructorWorkloadItem> workloadItems = _instructorWorkloadAnalysisService.Analyze(analysisItems).ToList();

        return new InstructorWorkloadReport
        {
            GeneratedAtUtc = DateTime.UtcNow,
            CourseName = courseName ?? string.Empty,
            AcademicWeekNumber = academicWeekNumber,
            TotalInstructors = workloadItems.Count,
            TotalLessons = workloadItems.Sum(x => x.TotalLessons),
            TotalHours = workloadItems.Sum(x => x.TotalHours),
            Items = workloadItems
        };
    }
}
