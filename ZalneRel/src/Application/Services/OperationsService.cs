/*
 * Exposes database maintenance to the application layer by forwarding each call to the injected
 * maintenance service and turning its results into DTOs. Path getters pass straight through.
 * Backup, restore, delete, export and validation results are all copied into an OperationResultDto
 * by one shared mapper. The backup list is sorted newest first and given display strings for its
 * date and size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ZalneRel.Application.Contracts.Operations;
using ZalneRel.Application.Interfaces;

namespace ZalneRel.Application.Services;

public sealed class OperationsService : IOperationsService
{
    private readonly IDatabaseMaintenanceService _databaseMaintenanceService;

    public OperationsService(IDatabaseMaintenanceService databaseMaintenanceService)
    {
        _databaseMaintenanceService = databaseMaintenanceService;
    }

    public string GetRuntimeFolderPath() => _databaseMaintenanceService.GetRuntimeFolderPath();
    public string GetDatabasePath() => _databaseMaintenanceService.GetDatabasePath();
    public string GetLogsFolderPath() => _databaseMaintenanceService.GetLogsFolderPath();
    public string GetBackupsFolderPath() => _databaseMaintenanceService.GetBackupsFolderPath();

    public async Task<OperationResultDto> CreateBackupAsync()
        => MapResult(await _databaseMaintenanceService.CreateBackupAsync());

    public async Task<OperationResultDto> RestoreLatestBackupAsync()
        => MapResult(await _databaseMaintenanceService.RestoreLatestBackupAsync());

    public async Task<OperationResultDto> RestoreBackupAsync(string backupFullPath)
        => MapResult(await _databaseMaintenanceService.RestoreBackupAsync(backupFullPath));

    public async Task<OperationResultDto> DeleteBackupAsync(string backupFullPath)
        => MapResult(await _databaseMaintenanceService.DeleteBackupAsync(backupFullPath));

    public async Task<OperationResultDto> ExportAuditLogAsync(IEnumerable<string> auditLines)
        => MapResult(await _databaseMaintenanceService.ExportAuditLogAsync(auditLines));

    public OperationResultDto ValidateDatabase()
        => MapResult(_databaseMaintenanceService.ValidateDatabase());

    /// <summary>
    /// Sorting uses the raw CreatedAt value before any formatting, so the order stays chronological
    /// rather than following the display string.
    /// </summary>
    public IReadOnlyList<BackupFileDto> GetAvailableBackups()
    {
        return _databaseMaintenanceService.GetAvailableBackups()
            .OrderByDescending(x => x.CreatedAt)
            .Select(x => new BackupFileDto
            {
                FileName = x.FileName,
                FullPath = x.FullPath,
                CreatedAtDisplay = x.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"),
                SizeBytes = x.SizeBytes,
                SizeDisplay = FormatSize(x.SizeBytes)
            })
            .ToList();
    }

    /// <summary>
    /// Only the success flag, message and file path are carried over, so any other data on the
    /// maintenance result does not reach callers.
    /// </summary>
    private static OperationResultDto MapResult(DatabaseMaintenanceResult result)
    {
        return new OperationResultDto
        {
            IsSuccess = result.IsSuccess,
            Message = result.Message,
            FilePath = result.FilePath
        };
    }

    /// <summary>
    /// Picks the largest binary unit the size reaches, divides as a double and keeps two decimals
    /// in the invariant culture so the separator is always a dot. For example, 1536 gives 1.50 KB,
    /// 1048576 gives 1.00 MB, and 1023 stays a whole 1023 B. Negative sizes fall through to the
    /// byte branch.
    /// </summary>
    private static string FormatSize(long sizeBytes)
    {
        if (sizeBytes >= 1024L * 1024L * 1024L)
        {
            return (sizeBytes / (1024d * 1024d * 1024d)).ToString("0.00", CultureInfo.InvariantCulture) + " GB";
        }

        if (sizeBytes >= 1024L * 1024L)
        {
            return (sizeBytes / (1024d * 1024d)).ToString("0.00", CultureInfo.InvariantCulture) + " MB";
        }

        if (sizeBytes >= 1024L)
        {
            return (sizeBytes / 1024d).ToString("0.00", CultureInfo.InvariantCulture) + " KB";
        }

        return sizeBytes.ToString(CultureInfo.InvariantCulture) + " B";
    }
}
