namespace ZalneRel.Application.Interfaces;

public sealed class DatabaseBackupInfo
{
    public string FileName { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    /// <summary>
    /// A real DateTime here; BackupFileDto carries the date as display text.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public long SizeBytes { get; set; }
}
