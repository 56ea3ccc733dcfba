using ZalneRel.Application.Models;

namespace ZalneRel.Application.Services;

public interface IAnalysisReportBundleExportService
{
    /// <summary>
    /// Writes both reports as JSON and PDF; the result holds all four paths.
    /// </summary>
    Task<AnalysisReportBundleExportResult> ExportAllAsync(
        IEnumerable<TimetableAssignmentAnalysisItem> items,
        string courseName,
        int academicWeekNumber,
        CancellationToken cancellationToken = default);
}
