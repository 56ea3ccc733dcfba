using ZalneRel.Application.Contracts.Operations;

namespace ZalneRel.Application.Interfaces;

/// <summary>
/// What the Operations page asks of the maintenance service, in DTOs.
/// </summary>
public interface IOperationsService
{
    string GetRuntimeFolderPath();
    string GetDatabasePath();
    string GetLogsFolderPath();
    string GetBackupsFolderPath();
    Task<OperationResultDto> CreateBackupAsync();
    Task<OperationResultDto> RestoreLatestBackupAsync();
    /// <summary>
    /// Takes a FullPath as listed in BackupFileDto.
    /// </summary>
    Task<OperationResultDto> RestoreBackupAsync(string backupFullPath);
    Task<OperationResultDto> DeleteBackupAsync(string backupFullPath);
    Task<OperationResultDto> ExportAuditLogAsync(IEnumerable<string> auditLines);
    OperationResultDto ValidateDatabase();
    /// <summary>
    /// Dates and sizes come back as display text as well as raw bytes.
    /// </summary>
    IReadOnlyList<BackupFileDto> GetAvailableBackups();
}
