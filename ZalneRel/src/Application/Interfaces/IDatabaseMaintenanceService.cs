namespace ZalneRel.Application.Interfaces;

/// <summary>
/// Backups, restores, validation and audit exports of the program's database, with the runtime
/// folders they use.
/// </summary>
public interface IDatabaseMaintenanceService
{
    string GetRuntimeFolderPath();
    string GetDatabasePath();
    string GetLogsFolderPath();
    string GetBackupsFolderPath();
    Task<DatabaseMaintenanceResult> CreateBackupAsync();
    Task<DatabaseMaintenanceResult> RestoreLatestBackupAsync();
    Task<DatabaseMaintenanceResult> RestoreBackupAsync(string backupFullPath);
    Task<DatabaseMaintenanceResult> DeleteBackupAsync(string backupFullPath);
    Task<DatabaseMaintenanceResult> ExportAuditLogAsync(IEnumerable<string> auditLines);
    DatabaseMaintenanceResult ValidateDatabase();
    IReadOnlyList<DatabaseBackupInfo> GetAvailableBackups();
}
