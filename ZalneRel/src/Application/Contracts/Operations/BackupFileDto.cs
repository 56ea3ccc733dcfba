namespace ZalneRel.Application.Contracts.Operations;

/// <summary>
/// A backup file as the user sees it listed, with its size also as display text.
/// </summary>
public sealed class BackupFileDto
{
    public string FileName { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public string CreatedAtDisplay { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string SizeDisplay { get; set; } = string.Empty;
}
