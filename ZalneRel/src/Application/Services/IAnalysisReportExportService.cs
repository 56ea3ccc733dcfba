using ZalneRel.Application.Models;

namespace ZalneRel.Application.Services;

/// <summary>
/// Writes a report as a JSON file and returns its path.
/// </summary>
public interface IAnalysisReportExportService
{
    Task<string> ExportConflictReportJsonAsync(TimetableConflictReport report, CancellationToken cancellationToken = default);
    Task<string> ExportInstructorWorkloadReportJsonAsync(InstructorWorkloadReport report, CancellationToken cancellationToken = default);
}
