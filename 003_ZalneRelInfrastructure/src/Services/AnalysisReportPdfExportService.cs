using ZalneRel.Application.Interfaces;

namespace ZalneRel.Infrastructure.Services;

public sealed class AnalysisReportPdfExportService
{
    private readonly IDatabaseMaintenanceService _databaseMaintenanceService;

    public AnalysisReportPdfExportService(IDatabaseMaintenanceService databaseMaintenanceService)
    {
        _databaseMaintenanceService = databaseMaintenanceService;
    }

    /// <summary>
    /// Writes the content as UTF-8 text under a .pdf extension; a blank name falls back to a UTC
    /// timestamp, as in the text export.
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
}
