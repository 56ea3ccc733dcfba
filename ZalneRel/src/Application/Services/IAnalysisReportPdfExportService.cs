using ZalneRel.Application.Models;

namespace ZalneRel.Application.Services;

/// <summary>
/// Writes a report as a .pdf file and returns its path.
/// </summary>
public interface IAnalysisReportPdfExportService
{
    Task<string> ExportConflictReportPdfAsync(TimetableConflictReport report, CancellationToken cancellationToken = default);
    Task<string> ExportInstructorWorkloadReportPdfAsync(InstructorWorkloadReport report, CancellationToken cancellationToken = default);
}
