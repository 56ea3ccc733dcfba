/*
 * Writes reports as UTF-8 text files into an AnalysisReports folder under the runtime folder
 * supplied by the maintenance service. The JSON report methods serialize with indentation and pass
 * the result to ExportTextReportAsync, so their files end in .txt.
 */
using System.Text.Json;
using ZalneRel.Application.Interfaces;
using ZalneRel.Application.Models;
using ZalneRel.Application.Services;

namespace ZalneRel.Infrastructure.Services;

public sealed class AnalysisReportExportService : IAnalysisReportExportService
{
    /// <summary>
    /// Held in a static field, so one options instance is reused across every serialization.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly IDatabaseMaintenanceService _databaseMaintenanceService;

    public AnalysisReportExportService(IDatabaseMaintenanceService databaseMaintenanceService)
    {
        _databaseMaintenanceService = databaseMaintenanceService;
    }

    public async Task<string> ExportTextReportAsync(string fileNameWithoutExtension, string content, CancellationToken cancellationToken = default)
    {
        var runtimeFolder = Path.Combine(_databaseMaintenanceService.GetRuntimeFolderPath(), "AnalysisReports");
        Directory.CreateDirectory(runtimeFolder);

        // A blank name falls back to a UTC timestamp accurate to the second, so two blank-name
        // exports within the same second write to the same file.
        var safeName = string.IsNullOrWhiteSpace(fileNameWithoutExtension)
            ? $"analysis-report-{DateTime.UtcNow:yyyyMMdd-HHmmss}"
            : fileNameWithoutExtension;

        // The name is used as given; File.WriteAllTextAsync replaces any existing file at that
        // path.
        var fullPath = Path.Combine(runtimeFolder, $"{safeName}.txt");
        // A null content writes an empty file rather than failing.
        await File.WriteAllTextAsync(fullPath, content ?? string.Empty, System.Text.Encoding.UTF8, cancellationToken);
        return fullPath;
    }

    /// <summary>
    /// The report as indented JSON, written through ExportTextReportAsync.
    /// </summary>
    public Task<string> ExportConflictReportJsonAsync(TimetableConflictReport report, CancellationToken cancellationToken = default)
        => ExportTextReportAsync($"conflict-report-week{report.AcademicWeekNumber}", JsonSerializer.Serialize(report, JsonOptions), cancellationToken);

    /// <summary>
    /// For example, a report for week 12 is written as instructor-workload-week12.txt.
    /// </summary>
    public Task<string> ExportInstructorWorkloadReportJsonAsync(InstructorWorkloadReport report, CancellationToken cancellationToken = default)
        => ExportTextReportAsync($"instructor-workload-week{report.AcademicWeekNumber}", JsonSerializer.Serialize(report, JsonOptions), cancellationToken);
}
