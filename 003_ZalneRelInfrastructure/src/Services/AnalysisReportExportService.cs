using ZalneRel.Application.Interfaces;

namespace ZalneRel.Infrastructure.Services;

public sealed class AnalysisReportExportService
{
    private readonly IDatabaseMaintenanceService _databaseMaintenanceService;

    public AnalysisReportExportService(IDatabaseMaintenanceService databaseMaintenanceService)
    {
        _databaseMaintenanceService = databaseMaintenanceService;
    }

    /// <summary>
    /// Writes UTF-8 text under the runtime folder's AnalysisReports subfolder and returns the full
    /// path; a null content writes an empty file.
    /// </summary>
    public async Task<string> ExportTextReportAsync(string fileNameWithoutExtension, string content, CancellationToken cancellationToken = default)
    {
        var runtimeFolder = Path.Combine(_databaseMaintenanceService.GetRuntimeFolderPath(), "AnalysisReports");
        Directory.CreateDirectory(runtimeFolder);

        // A blank name falls back to a UTC timestamp to the second, so two unnamed exports in the
        // same second write to the same file and the later one replaces the earlier.
        var safeName = string.IsNullOrWhiteSpace(fileNameWithoutExtension)
            ? $"analysis-report-{DateTime.UtcNow:yyyyMMdd-HHmmss}"
            : fileNameWithoutExtension;

        var fullPath = Path.Combine(runtimeFolder, $"{safeName}.txt");
        await File.WriteAllTextAsync(fullPath, content ?? string.Empty, System.Text.Encoding.UTF8, cancellationToken);
        return fullPath;
    }
}
