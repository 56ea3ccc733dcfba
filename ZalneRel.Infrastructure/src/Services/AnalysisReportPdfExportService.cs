/*
 * Writes reports as plain UTF-8 text into files with a .pdf extension, in the same AnalysisReports
 * folder that the JSON exports use. Each report method first formats its report as a header
 * followed by one line per item, then hands the text to ExportPseudoPdfAsync. Because the base
 * names match those of the JSON exports, each report's two files differ only by extension.
 */
using System.Text;
using ZalneRel.Application.Interfaces;
using ZalneRel.Application.Models;
using ZalneRel.Application.Services;

namespace ZalneRel.Infrastructure.Services;

public sealed class AnalysisReportPdfExportService : IAnalysisReportPdfExportService
{
    private readonly IDatabaseMaintenanceService _databaseMaintenanceService;

    public AnalysisReportPdfExportService(IDatabaseMaintenanceService databaseMaintenanceService)
    {
        _databaseMaintenanceService = databaseMaintenanceService;
    }

    /// <summary>
    /// Follows the same steps as the text export: create the folder, fall back to a UTC timestamp
    /// name when the name is blank, overwrite any existing file, and write empty text for null
    /// content. The one difference is the .pdf extension.
    /// </summary>
    public async Task<string> ExportPseudoPdfAsync(string fileNameWithoutExtension, string content, CancellationToken cancellationToken = default)
    {
        var runtimeFolder = Path.Combine(_databaseMaintenanceService.GetRuntimeFolderPath(), "AnalysisReports");
        Directory.CreateDirectory(runtimeFolder);

        var safeName = string.IsNullOrWhiteSpace(fileNameWithoutExtension)
            ? $"analysis-report-{DateTime.UtcNow:yyyyMMdd-HHmmss}"
            : fileNameWithoutExtension;

        var fullPath = Path.Combine(runtimeFolder, $"{safeName}.pdf");
        await File.WriteAllTextAsync(fullPath, content ?? string.Empty, System.Text.Encoding.UTF8, cancellationToken);
        return fullPath;
    }

    /// <summary>
    /// The report as readable lines, written through ExportPseudoPdfAsync.
    /// </summary>
    public Task<string> ExportConflictReportPdfAsync(TimetableConflictReport report, CancellationToken cancellationToken = default)
    {
        // The totals are copied from the report as they are and not recounted from Items. For
        // example, a report with 1 error and 2 warnings prints "Conflicts: 3 (errors 1, warnings
        // 2, information 0)" when TotalConflicts is 3.
        var text = new StringBuilder()
            .AppendLine($"Conflict report - {report.CourseName} - week {report.AcademicWeekNumber}")
            .AppendLine($"Generated (UTC): {report.GeneratedAtUtc:yyyy-MM-dd HH:mm:ss}")
            .AppendLine($"Conflicts: {report.TotalConflicts} (errors {report.ErrorCount}, warnings {report.WarningCount}, information {report.InfoCount})");
        // A report with no items produces only the three header lines.
        foreach (var item in report.Items)
            text.AppendLine($"- [{item.Severity}] {item.Message}");

        return ExportPseudoPdfAsync($"conflict-report-week{report.AcademicWeekNumber}", text.ToString(), cancellationToken);
    }

    public Task<string> ExportInstructorWorkloadReportPdfAsync(InstructorWorkloadReport report, CancellationToken cancellationToken = default)
    {
        // The format 0.## drops trailing zeros and keeps at most two decimals: 8 prints as "8",
        // 7.5 as "7.5" and 2.333 as "2.33".
        var text = new StringBuilder()
            .AppendLine($"Instructor workload - {report.CourseName} - week {report.AcademicWeekNumber}")
            .AppendLine($"Generated (UTC): {report.GeneratedAtUtc:yyyy-MM-dd HH:mm:ss}")
            .AppendLine($"Instructors: {report.TotalInstructors}, lessons: {report.TotalLessons}, hours: {report.TotalHours:0.##}");
        foreach (var item in report.Items)
            text.AppendLine($"- {item.InstructorName}: {item.TotalLessons} lessons, {item.TotalHours:0.##} h, {item.DistinctCourses} courses, {item.DistinctRooms} rooms, busiest day {item.BusiestDayName}");

        // The week number alone sets the file name, so exporting the same week again overwrites
        // the earlier file.
        return ExportPseudoPdfAsync($"instructor-workload-week{report.AcademicWeekNumber}", text.ToString(), cancellationToken);
    }
}
