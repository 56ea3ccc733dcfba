namespace ZalneRel.Application.Models;

/// <summary>
/// The paths of the four files an analysis export writes.
/// </summary>
public sealed class AnalysisReportBundleExportResult
{
    public string ConflictReportJsonPath { get; set; } = string.Empty;
    public string ConflictReportPdfPath { get; set; } = string.Empty;
    public string InstructorWorkloadJsonPath { get; set; } = string.Empty;
    public string InstructorWorkloadPdfPath { get; set; } = string.Empty;
}
