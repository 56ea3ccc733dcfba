/*
 * Manages a local runtime folder under LocalApplicationData and its Backups and Logs subfolders,
 * copying the SQLite database file into timestamped .bak files and back again, deleting backups,
 * writing audit exports and reporting whether the database file exists. Most operations call
 * EnsureFolders first, so folders removed after construction are recreated on the next call.
 * CreateBackupAsync, RestoreBackupAsync, DeleteBackupAsync, ExportAuditLogAsync and
 * ValidateDatabase turn any exception into a failed DatabaseMaintenanceResult carrying the
 * exception's message. Backups are found by the .bak extension and ordered newest first by last
 * write time, and RestoreLatestBackupAsync restores the first file in that same order.
 */
using Microsoft.Data.Sqlite;
using ZalneRel.Application.Interfaces;

namespace ZalneRel.Infrastructure.Services
{
    public sealed class DatabaseMaintenanceService : IDatabaseMaintenanceService
    {
        /// <summary>
        /// All four paths are set once in the constructor and never change, so the getters return
        /// the same strings for the life of the instance.
        /// </summary>
        private readonly string _runtimeFolderPath;
        private readonly string _databasePath;
        private readonly string _backupsFolderPath;
        private readonly string _logsFolderPath;

        public DatabaseMaintenanceService()
        {
            // Backups and logs derive from this folder; the database is the legacy file that
            // DatabasePaths keeps in the same folder.
            _runtimeFolderPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalneRel");

            // EnsureFolders creates only the runtime, Backups and Logs folders; nothing in this
            // class creates the database file or its folder.
            _databasePath = Data.DatabasePaths.DatabaseFullPath;
            _backupsFolderPath = Path.Combine(_runtimeFolderPath, "Backups");
            _logsFolderPath = Path.Combine(_runtimeFolderPath, "Logs");

            // Constructing the service touches the disk, and a failure to create a folder throws
            // out of the constructor instead of being reported in a result.
            EnsureFolders();
        }

        public string GetRuntimeFolderPath()
        {
            return _runtimeFolderPath;
        }

        public string GetDatabasePath()
        {
            return _databasePath;
        }

        public string GetLogsFolderPath()
        {
            return _logsFolderPath;
        }

        public string GetBackupsFolderPath()
        {
            return _backupsFolderPath;
        }

        /// <summary>
        /// A missing database does not count as a failure: IsSuccess is true either way, so callers
        /// tell a real backup from a placeholder only by Message or by FilePath's extension.
        /// </summary>
        public async Task<DatabaseMaintenanceResult> CreateBackupAsync()
        {
            try
            {
                EnsureFolders();

                // The timestamp has one-second resolution, so two backups made in the same UTC
                // second share a name, and FileMode.Create lets the second overwrite the first.
                var fileName = $"galmevik-backup-{DateTime.UtcNow:yyyyMMdd_HHmmss}.bak";
                var backupFilePath = Path.Combine(_backupsFolderPath, fileName);

                // A missing database still yields a placeholder file, written below.
                if (File.Exists(_databasePath))
                {
                    // Closing the pooled connections writes the WAL back into the file and lets
                    // the file go, so the copy holds the newest rows.
                    SqliteConnection.ClearAllPools();
                    // FileShare.Read admits other readers but makes the open throw, and the catch
                    // below report it, if another handle already has the file open for writing.
                    await using var sourceStream = new FileStream(_databasePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    await using var destinationStream = new FileStream(backupFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
                    await sourceStream.CopyToAsync(destinationStream);

                    return new DatabaseMaintenanceResult
                    {
                        IsSuccess = true,
                        Message = "Backup created successfully.",
                        FilePath = backupFilePath
                    };
                }

                // The placeholder is a text file, not a backup: its .txt name keeps it out of
                // GetAvailableBackups, so RestoreLatestBackupAsync never copies it over the database.
                backupFilePath = Path.ChangeExtension(backupFilePath, ".txt");
                await File.WriteAllTextAsync(
                    backupFilePath,
                    "Placeholder backup created because database file does not exist yet.");

                return new DatabaseMaintenanceResult
                {
                    IsSuccess = true,
                    Message = "Database file not found. Placeholder backup created successfully.",
                    FilePath = backupFilePath
                };
            }
            catch (Exception ex)
            {
                // FilePath is left unset on failure, so it is only meaningful when IsSuccess is
                // true.
                return new DatabaseMaintenanceResult
                {
                    IsSuccess = false,
                    Message = $"Backup failed: {ex.Message}"
                };
            }
        }

        public async Task<DatabaseMaintenanceResult> RestoreLatestBackupAsync()
        {
            var latestBackup = GetLatestBackupFile();

            // Null both when the Backups folder is missing and when it holds no .bak file; both
            // cases give this same failure.
            if (latestBackup is null)
            {
                return new DatabaseMaintenanceResult
                {
                    IsSuccess = false,
                    Message = "No backup file available for restore."
                };
            }

            // The chosen file goes through the same blank-path and existence checks as a backup
            // picked by the caller.
            return await RestoreBackupAsync(latestBackup.FullName);
        }

        /// <summary>
        /// Any existing file path is accepted, not only files inside Backups or with a .bak
        /// extension, and its bytes replace the database unchanged.
        /// </summary>
        public async Task<DatabaseMaintenanceResult> RestoreBackupAsync(string backupFullPath)
        {
            try
            {
                EnsureFolders();

                if (string.IsNullOrWhiteSpace(backupFullPath))
                {
                    return new DatabaseMaintenanceResult
                    {
                        IsSuccess = false,
                        Message = "Backup path is required."
                    };
                }

                if (!File.Exists(backupFullPath))
                {
                    return new DatabaseMaintenanceResult
                    {
                        IsSuccess = false,
                        Message = "Selected backup file was not found."
                    };
                }

                // The pooled connections are closed first, so no WAL of theirs overrides the
                // restored file and none holds it open.
                SqliteConnection.ClearAllPools();
                await using var sourceStream = new FileStream(backupFullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                // FileMode.Create truncates the live database before copying, so a copy that fails
                // partway leaves it incomplete.
                await using var destinationStream = new FileStream(_databasePath, FileMode.Create, FileAccess.Write, FileShare.None);
                await sourceStream.CopyToAsync(destinationStream);

                // FilePath reports the backup that was read, not the database that was
                // overwritten.
                return new DatabaseMaintenanceResult
                {
                    IsSuccess = true,
                    Message = "Database restored successfully from selected backup.",
                    FilePath = backupFullPath
                };
            }
            catch (Exception ex)
            {
                return new DatabaseMaintenanceResult
                {
                    IsSuccess = false,
                    Message = $"Restore failed: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// The same guards as in RestoreBackupAsync apply, and any existing file can be deleted,
        /// whether or not it is inside Backups.
        /// </summary>
        public async Task<DatabaseMaintenanceResult> DeleteBackupAsync(string backupFullPath)
        {
            try
            {
                EnsureFolders();

                if (string.IsNullOrWhiteSpace(backupFullPath))
                {
                    return new DatabaseMaintenanceResult
                    {
                        IsSuccess = false,
                        Message = "Backup path is required."
                    };
                }

                if (!File.Exists(backupFullPath))
                {
                    return new DatabaseMaintenanceResult
                    {
                        IsSuccess = false,
                        Message = "Selected backup file was not found."
                    };
                }

                // File.Delete is synchronous; Task.Run moves it onto the thread pool so the method
                // can be awaited.
                await Task.Run(() => File.Delete(backupFullPath));

                return new DatabaseMaintenanceResult
                {
                    IsSuccess = true,
                    Message = "Backup deleted successfully.",
                    FilePath = backupFullPath
                };
            }
            catch (Exception ex)
            {
                return new DatabaseMaintenanceResult
                {
                    IsSuccess = false,
                    Message = $"Delete failed: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Writes three header lines, a title, the UTC time and a line of 80 dashes, followed by
        /// the caller's lines in the given order. A null auditLines makes AddRange throw, which is
        /// caught and returned as a failed result.
        /// </summary>
        public async Task<DatabaseMaintenanceResult> ExportAuditLogAsync(IEnumerable<string> auditLines)
        {
            try
            {
                EnsureFolders();

                // The file name and the header read the clock separately, so across a second
                // boundary their times can differ by one second.
                var fileName = $"audit-export-{DateTime.UtcNow:yyyyMMdd_HHmmss}.txt";
                var exportFilePath = Path.Combine(_logsFolderPath, fileName);

                var lines = new List<string>
                {
                    "ZalneRel Audit Export",
                    $"Generated (UTC): {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}",
                    new('-', 80)
                };

                lines.AddRange(auditLines);

                // WriteAllLinesAsync replaces an export that already has the same name, which
                // happens when two exports fall in the same UTC second.
                await File.WriteAllLinesAsync(exportFilePath, lines);

                return new DatabaseMaintenanceResult
                {
                    IsSuccess = true,
                    Message = "Audit log exported successfully.",
                    FilePath = exportFilePath
                };
            }
            catch (Exception ex)
            {
                return new DatabaseMaintenanceResult
                {
                    IsSuccess = false,
                    Message = $"Audit export failed: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Only checks that the file exists; the database is never opened, so a present but
        /// unreadable file still gets the "present and reachable" message.
        /// </summary>
        public DatabaseMaintenanceResult ValidateDatabase()
        {
            try
            {
                EnsureFolders();

                var dbExists = File.Exists(_databasePath);

                return new DatabaseMaintenanceResult
                {
                    IsSuccess = true,
                    Message = dbExists
                        ? "Database file is present and reachable."
                        : "Database file is not present yet. Runtime folders are ready.",
                    FilePath = _databasePath
                };
            }
            catch (Exception ex)
            {
                return new DatabaseMaintenanceResult
                {
                    IsSuccess = false,
                    Message = $"Validation failed: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// CreatedAt takes the local last-write time rather than the creation time, while the
        /// ordering uses the UTC value; .txt placeholders are never listed.
        /// </summary>
        public IReadOnlyList<DatabaseBackupInfo> GetAvailableBackups()
        {
            EnsureFolders();

            var directory = new DirectoryInfo(_backupsFolderPath);
            if (!directory.Exists)
            {
                return Array.Empty<DatabaseBackupInfo>();
            }

            return directory
                .GetFiles("*.bak")
                .OrderByDescending(x => x.LastWriteTimeUtc)
                .Select(x => new DatabaseBackupInfo
                {
                    FileName = x.Name,
                    FullPath = x.FullName,
                    CreatedAt = x.LastWriteTime,
                    SizeBytes = x.Length
                })
                .ToList();
        }

        /// <summary>
        /// Directory.CreateDirectory does nothing for a folder that already exists and also creates
        /// missing parents, so calling this repeatedly is harmless.
        /// </summary>
        private void EnsureFolders()
        {
            Directory.CreateDirectory(_runtimeFolderPath);
            Directory.CreateDirectory(_backupsFolderPath);
            Directory.CreateDirectory(_logsFolderPath);
        }

        /// <summary>
        /// Unlike the public methods, this does not call EnsureFolders, so a missing Backups folder
        /// yields null instead of being created.
        /// </summary>
        private FileInfo? GetLatestBackupFile()
        {
            var directory = new DirectoryInfo(_backupsFolderPath);
            if (!directory.Exists)
            {
                return null;
            }

            return directory
                .GetFiles("*.bak")
                .OrderByDescending(x => x.LastWriteTimeUtc)
                .FirstOrDefault();
        }
    }
}
