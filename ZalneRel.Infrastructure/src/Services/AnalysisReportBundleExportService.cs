/*
 * Produces the full set of analysis exports for one course and week. It builds the conflict report
 * and the instructor workload report from the same items, then writes each one twice: as JSON text
 * through the text export service and as readable lines through the PDF export service. The four
 * resulting file paths come back together in one result.
 */
using ZalneRel.Application.Models;
using ZalneRel.Application.Services;

namespace ZalneRel.Infrastructure.Services;

public sealed class AnalysisReportBundleExportService : IAnalysisReportBundleExportService
{
    private readonly ITimetableReportingService _timetableReportingService;
    private readonly IAnalysisReportExportService _analysisReportExportService;
    private readonly IAnalysisReportPdfExportService _analysisReportPdfExportService;

    public AnalysisReportBundleExportService(
        ITimetableReportingService timetableReportingService,
        IAnalysisReportExportService analysisReportExportService,
        IAnalysisReportPdfExportService analysisReportPdfExportService)
    {
        _timetableReportingService = timetableReportingService;
        _analysisReportExportService = analysisReportExportService;
        _analysisReportPdfExportService = analysisReportPdfExportService;
    }

    public async Task<AnalysisReportBundleExportResult> ExportAllAsync(
        IEnumerable<TimetableAssignmentAnalysisItem> items,
        string courseName,
        int academicWeekNumber,
        CancellationToken cancellationToken = default)
    {
        // Each report is built once and shared by both formats, so the JSON and PDF copies always
        // describe the same data.
        var conflictReport = _timetableReportingService.BuildConflictReport(items, courseName, academicWeekNumber);
        var workloadReport = _timetableReportingService.BuildInstructorWorkloadReport(items, courseName, academicWeekNumber);

        // The four writes run one after another in the order written here. If one fails or is
        // cancelled, the later ones do not run and no result is returned, but files already
        // written stay on disk. Rerunning for the same week overwrites the earlier files, because
        // the file names depend only on the week number.
        return new AnalysisReportBundleExportResult
        {
            ConflictReportJsonPath = await _analysisReportExportService.ExportConflictReportJsonAsync(conflictReport, cancellationToken),
            ConflictReportPdfPath = await _analysisReportPdfExportService.ExportConflictReportPdfAsync(conflictReport, cancellationToken),
            InstructorWorkloadJsonPath = await _analysisReportExportService.ExportInstructorWorkloadReportJsonAsync(workloadReport, cancellationToken),
            InstructorWorkloadPdfPath = await _analysisReportPdfExportService.ExportInstructorWorkloadReportPdfAsync(workloadReport, cancellationToken)
        };
    }
}
