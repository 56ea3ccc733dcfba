/*
 * Runs a WPF maintenance page for the application's database and runtime folders: creating,
 * restoring, listing and deleting backups through IOperationsService, exporting a JSON snapshot
 * read straight from the EF Core database, exporting the page's own activity list, and showing
 * license and machine information. The constructor resolves its services from App.Services, wires
 * the button handlers, and fills the runtime, audit and backup views. The Loaded event refreshes
 * those views and adds the license panel. Every action handler follows the same pattern: call the
 * service, record the outcome with AppendAudit, write SetResult and SetStatus, then reload the
 * affected views so timestamps and lists match disk. The in-memory _auditItems list is the one
 * piece of state shared across handlers, and it is what the audit export writes out.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZalneRel.App.Services;
using ZalneRel.App.Services.Licensing;
using ZalneRel.Application.Contracts.Operations;
using ZalneRel.Application.Interfaces;
using ZalneRel.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace ZalneRel.App.Views.Pages
{
    public partial class OperationsPage : System.Windows.Controls.Page
    {
        /// <summary>
        /// Services resolved once in the constructor and shared by every handler; the page holds no
        /// other references to storage or licensing.
        /// </summary>
        private readonly IOperationsService _operationsService;
        private readonly IDbContextFactory<ZalneRelDbContext> _dbContextFactory;
        private readonly LicenseProfileStore _licenseProfileStore;
        private readonly MachineFingerprintService _machineFingerprintService;
        private readonly OfflineLicenseVerifier _offlineLicenseVerifier;

        /// <summary>
        /// Session activity list bound to AuditLogDataGrid. AppendAudit inserts new rows at index
        /// 0, so the newest row comes first. LoadAuditPreview clears it and refills it with fixed
        /// seed rows. It lives only in memory, and ExportAuditLogButton_Click writes it out.
        /// </summary>
        private readonly ObservableCollection<AuditLogItemViewModel> _auditItems = new();
        /// <summary>
        /// Backing list for BackupsDataGrid. LoadBackups refills this same instance rather than
        /// replacing it, so the grid binding keeps pointing at live data.
        /// </summary>
        private readonly ObservableCollection<BackupFileDto> _backupItems = new();

        /// <summary>
        /// One row of the activity grid. Timestamp is stored already formatted as local time text,
        /// so it sorts and exports as a string.
        /// </summary>
        private sealed class AuditLogItemViewModel
        {
            public string Timestamp { get; set; } = string.Empty;
            public string Action { get; set; } = string.Empty;
            public string Details { get; set; } = string.Empty;
        }

        /// <summary>
        /// Root object passed to JsonSerializer in the JSON export. With default options the
        /// property names here become the JSON keys, so renaming a property changes the exported
        /// file format.
        /// </summary>
        private sealed class OperationsJsonSnapshot
        {
            public DateTime ExportedAtUtc { get; set; }
            public string DatabasePath { get; set; } = string.Empty;
            public string RuntimeFolder { get; set; } = string.Empty;
            public List<CourseSnapshotItem> Courses { get; set; } = new();
            public List<InstructorSnapshotItem> Instructors { get; set; } = new();
            public List<RoomSnapshotItem> Rooms { get; set; } = new();
            public List<LessonSnapshotItem> Lessons { get; set; } = new();
            public List<ScheduleEntrySnapshotItem> ScheduleEntries { get; set; } = new();
            public List<LostTimeSnapshotItem> LostTimeLogs { get; set; } = new();
            public List<AuditEntrySnapshotItem> AuditEntries { get; set; } = new();
        }

        /// <summary>
        /// Flat copy of a course row, holding only scheduling settings and ids, with no navigation
        /// objects, so serialization cannot follow object cycles.
        /// </summary>
        private sealed class CourseSnapshotItem
        {
            public Guid CourseInstanceId { get; set; }
            public string CourseName { get; set; } = string.Empty;
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }
            public TimeSpan DayStartTime { get; set; }
            public int LessonDurationMinutes { get; set; }
            public int ShortBreakMinutes { get; set; }
            public int LongBreakMinutes { get; set; }
            public int LongBreakAfterSlot { get; set; }
            public int NormalDaySlotCount { get; set; }
            public int ThursdaySlotCount { get; set; }
            public Guid? PrimaryInstructorId { get; set; }
        }

        /// <summary>
        /// Flat copy of an instructor row for the snapshot.
        /// </summary>
        private sealed class InstructorSnapshotItem
        {
            public Guid InstructorId { get; set; }
            public string Name { get; set; } = string.Empty;
            public string Initials { get; set; } = string.Empty;
            public string ColorHex { get; set; } = string.Empty;
            public string Role { get; set; } = string.Empty;
        }

        /// <summary>
        /// Flat copy of a room row for the snapshot, including inactive rooms.
        /// </summary>
        private sealed class RoomSnapshotItem
        {
            public Guid RoomId { get; set; }
            public string Name { get; set; } = string.Empty;
            public string Type { get; set; } = string.Empty;
            public int Capacity { get; set; }
            public string Notes { get; set; } = string.Empty;
            public bool IsActive { get; set; }
        }

        /// <summary>
        /// Flat copy of a lesson definition. PreferredRoomName is filled from the related room so
        /// the JSON is readable without joining on PreferredRoomId.
        /// </summary>
        private sealed class LessonSnapshotItem
        {
            public Guid LessonDefinitionId { get; set; }
            public string LessonCode { get; set; } = string.Empty;
            public string Title { get; set; } = string.Empty;
            public string ShortCode { get; set; } = string.Empty;
            public int SequenceOrder { get; set; }
            public int DefaultDurationMinutes { get; set; }
            public Guid? InstructorId { get; set; }
            public Guid? PreferredRoomId { get; set; }
            public string PreferredRoomName { get; set; } = string.Empty;
            public string Category { get; set; } = string.Empty;
            public string Notes { get; set; } = string.Empty;
            public bool IsActive { get; set; }
        }

        /// <summary>
        /// Flat copy of a schedule entry. EntryType holds the enum name as text, so the JSON shows
        /// a name rather than a number.
        /// </summary>
        private sealed class ScheduleEntrySnapshotItem
        {
            public int ScheduleEntryId { get; set; }
            public Guid CourseInstanceId { get; set; }
            public DateTime EntryDate { get; set; }
            public TimeSpan StartTime { get; set; }
            public TimeSpan EndTime { get; set; }
            public int SlotNumber { get; set; }
            /// <summary>
            /// Filled with EntryType.ToString() in BuildJsonSnapshotAsync; an empty string would
            /// mean the projection did not run.
            /// </summary>
            public string EntryType { get; set; } = string.Empty;
            public string Title { get; set; } = string.Empty;
            public Guid? LessonDefinitionId { get; set; }
            public int? SequenceIndex { get; set; }
            public string Notes { get; set; } = string.Empty;
            public string ColorHex { get; set; } = string.Empty;
        }

        /// <summary>
        /// Flat copy of a lost-time record for the snapshot.
        /// </summary>
        private sealed class LostTimeSnapshotItem
        {
            public Guid LostTimeLogId { get; set; }
            public Guid CourseInstanceId { get; set; }
            public DateTime Date { get; set; }
            public int MinutesLost { get; set; }
            public string Reason { get; set; } = string.Empty;
            public Guid? RelatedScheduleEntryId { get; set; }
            public DateTime CreatedAt { get; set; }
        }

        /// <summary>
        /// Flat copy of a persisted audit entry. These come from the database and are separate from
        /// the page's in-memory _auditItems.
        /// </summary>
        private sealed class AuditEntrySnapshotItem
        {
            public long AuditLogEntryId { get; set; }
            public DateTime CreatedAtUtc { get; set; }
            public string OperatorName { get; set; } = string.Empty;
            public string Organization { get; set; } = string.Empty;
            public string LicenseCode { get; set; } = string.Empty;
            public string ActionType { get; set; } = string.Empty;
            public string EntityType { get; set; } = string.Empty;
            public string EntityId { get; set; } = string.Empty;
            public string Details { get; set; } = string.Empty;
        }

        /// <summary>
        /// InitializeComponent must run first so the named controls exist before WireEvents and the
        /// Load methods touch them. GetRequiredService throws if any service is not registered,
        /// which stops the page from being built at all.
        /// </summary>
        public OperationsPage()
        {
            InitializeComponent();

            _operationsService = App.Services.GetRequiredService<IOperationsService>();
            _dbContextFactory = App.Services.GetRequiredService<IDbContextFactory<ZalneRelDbContext>>();
            _licenseProfileStore = App.Services.GetRequiredService<LicenseProfileStore>();
            _machineFingerprintService = App.Services.GetRequiredService<MachineFingerprintService>();
            _offlineLicenseVerifier = App.Services.GetRequiredService<OfflineLicenseVerifier>();

            WireEvents();
            LoadRuntimeInfo();
            LoadAuditPreview();
            LoadBackups();

            // Runtime info and backups load both here and again on Loaded. License info loads only
            // on Loaded.
            Loaded += OperationsPage_Loaded;
            SetStatus("Operations page ready.");
        }

        /// <summary>
        /// Refreshes paths and backups each time the page is loaded into the frame, for example
        /// after navigating back. LoadLicenseInfoAsync handles its own exceptions, so this async
        /// void handler does not surface them.
        /// </summary>
        private async void OperationsPage_Loaded(object sender, RoutedEventArgs e)
        {
            LoadRuntimeInfo();
            LoadBackups();
            await LoadLicenseInfoAsync();
        }

        private void WireEvents()
        {
            BackupButton.Click += BackupButton_Click;
            RestoreButton.Click += RestoreButton_Click;
            ExportJsonSnapshotButton.Click += ExportJsonSnapshotButton_Click;
            ExportAuditLogButton.Click += ExportAuditLogButton_Click;
            OpenRuntimeFolderButton.Click += OpenRuntimeFolderButton_Click;

            RefreshBackupsButton.Click += RefreshBackupsButton_Click;
            RestoreSelectedBackupButton.Click += RestoreSelectedBackupButton_Click;
            DeleteSelectedBackupButton.Click += DeleteSelectedBackupButton_Click;
            OpenBackupFolderButton.Click += OpenBackupFolderButton_Click;
            OpenSelectedBackupLocationButton.Click += OpenSelectedBackupLocationButton_Click;

            EmergencyBackupButton.Click += EmergencyBackupButton_Click;
            ValidateDatabaseButton.Click += ValidateDatabaseButton_Click;
            OpenLogsFolderButton.Click += OpenLogsFolderButton_Click;
            ResetRuntimeButton.Click += ResetRuntimeButton_Click;
            RefreshLicenseStatusButton.Click += RefreshLicenseStatusButton_Click;
        }

        /// <summary>
        /// Reads each path from the service and runs ValidateDatabase on every call, so each
        /// refresh after an action also re-checks the database.
        /// </summary>
        private void LoadRuntimeInfo()
        {
            DatabasePathTextBlock.Text = _operationsService.GetDatabasePath();
            RuntimeFolderTextBlock.Text = _operationsService.GetRuntimeFolderPath();
            RuntimeFolderSummaryTextBlock.Text = Directory.Exists(_operationsService.GetRuntimeFolderPath())
                ? "Ready"
                : "Unavailable";

            var validation = _operationsService.ValidateDatabase();
            DatabaseStateTextBlock.Text = validation.IsSuccess ? "Online" : "Check Required";

            // Only *.bak files in the backups folder count toward the last backup time. The last
            // JSON export time only reflects files saved in the logs folder under the default
            // json-export-*.json name.
            LastBackupTextBlock.Text = GetLatestFileDisplay(_operationsService.GetBackupsFolderPath(), "*.bak");
            LastJsonExportTextBlock.Text = GetLatestFileDisplay(_operationsService.GetLogsFolderPath(), "json-export-*.json");
            OperationsNotesTextBlock.Text = "Runtime initialized and connected to maintenance services.";
        }

        /// <summary>
        /// Replaces the whole activity list with three fixed rows timestamped 15 minutes ago, 5
        /// minutes ago and now. Any rows that AppendAudit added earlier in the session are
        /// discarded.
        /// </summary>
        private void LoadAuditPreview()
        {
            _auditItems.Clear();

            _auditItems.Add(new AuditLogItemViewModel
            {
                Timestamp = DateTime.Now.AddMinutes(-15).ToString("yyyy-MM-dd HH:mm:ss"),
                Action = "Runtime Init",
                Details = "Operations service connected."
            });

            _auditItems.Add(new AuditLogItemViewModel
            {
                Timestamp = DateTime.Now.AddMinutes(-5).ToString("yyyy-MM-dd HH:mm:ss"),
                Action = "Validation",
                Details = "Runtime environment loaded."
            });

            _auditItems.Add(new AuditLogItemViewModel
            {
                Timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Action = "Page Load",
                Details = "Operations page loaded into main frame."
            });

            AuditLogDataGrid.ItemsSource = _auditItems;
        }

        /// <summary>
        /// Rebuilds the backup list from the service. Clearing the list also drops the grid
        /// selection, so the details text is reset to a generic prompt here.
        /// </summary>
        private void LoadBackups()
        {
            _backupItems.Clear();

            var backups = _operationsService.GetAvailableBackups();

            foreach (var backup in backups)
            {
                _backupItems.Add(backup);
            }

            BackupsDataGrid.ItemsSource = _backupItems;
            SelectedBackupDetailsTextBlock.Text = _backupItems.Count == 0
                ? "No backup selected."
                : "Select a backup to inspect details and execute restore or delete.";
        }

        /// <summary>
        /// All work runs synchronously on the UI thread and a completed task is returned. The outer
        /// catch turns any failure in the fingerprint or profile load into an "Error" panel,
        /// showing the exception message in the demo field.
        /// </summary>
        private Task LoadLicenseInfoAsync()
        {
            try
            {
                var machineId = _machineFingerprintService.GetMachineId();
                var profile = _licenseProfileStore.Load();

                LicenseMachineIdTextBlock.Text = machineId;

                // Both the activated flag and a non-blank code are required. A profile flagged as
                // activated but without a code shows as "Not activated".
                if (profile.IsActivated && !string.IsNullOrWhiteSpace(profile.LicenseCode))
                {
                    LicenseStatusValueTextBlock.Text = "Activated";
                    // The customer display falls back in order: OperatorName, then Organization,
                    // then "-".
                    LicenseCustomerTextBlock.Text = string.IsNullOrWhiteSpace(profile.OperatorName)
                        ? (string.IsNullOrWhiteSpace(profile.Organization) ? "-" : profile.Organization)
                        : profile.OperatorName;
                    LicenseKeyMaskedTextBlock.Text = MaskLicenseKey(profile.LicenseCode);
                }
                else
                {
                    LicenseStatusValueTextBlock.Text = "Not activated";
                    LicenseCustomerTextBlock.Text = "-";
                    LicenseKeyMaskedTextBlock.Text = "Not activated";
                }

                // We show offline verification artifact information if present.
                // This does not enforce licensing here, but it gives useful operational visibility.
                string expiryDisplay = "No expiry";

                try
                {
                    // Every condition must pass for an expiry to be shown: the file verifies, the
                    // payload is non-null, ExpiresAt is non-blank, and the text parses. A value
                    // without an offset is read as UTC, so midnight displays as 02:00 in a UTC+2
                    // zone.
                    if (_offlineLicenseVerifier.TryVerifyFile(_offlineLicenseVerifier.LicenseDatPath, out var payload, out _)
                        && payload != null
                        && !string.IsNullOrWhiteSpace(payload.ExpiresAt)
                        && DateTime.TryParse(
                            payload.ExpiresAt,
                            null,
                            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                            out var expiresAtUtc))
                    {
                        expiryDisplay = expiresAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
                    }
                }
                catch
                {
                    // The inner catch keeps a verifier exception from reaching the outer catch,
                    // which would otherwise mark the whole license panel as Error.
                    expiryDisplay = "No expiry";
                }

                LicenseExpiryTextBlock.Text = expiryDisplay;
                LicenseDemoTextBlock.Text = "Not in demo mode";
            }
            catch (Exception ex)
            {
                LicenseMachineIdTextBlock.Text = "Unavailable";
                LicenseStatusValueTextBlock.Text = "Error";
                LicenseCustomerTextBlock.Text = "-";
                LicenseKeyMaskedTextBlock.Text = "-";
                LicenseExpiryTextBlock.Text = "-";
                LicenseDemoTextBlock.Text = ex.Message;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Trims and upper-cases the key, then keeps the first 4 and last 4 characters. For
        /// example, " abcd1234efgh " becomes "ABCD-****-****-****-EFGH". Keys of 8 characters or
        /// fewer are returned whole, only normalized.
        /// </summary>
        private static string MaskLicenseKey(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
                return "Not available";

            var normalized = licenseKey.Trim().ToUpperInvariant();

            if (normalized.Length <= 8)
                return normalized;

            var prefix = normalized[..4];
            var suffix = normalized[^4..];

            return $"{prefix}-****-****-****-{suffix}";
        }

        /// <summary>
        /// The service message is logged whether the backup succeeded or not; only the status text
        /// depends on IsSuccess. The reloads pick up the new .bak file and the last backup time.
        /// </summary>
        private async void BackupButton_Click(object sender, RoutedEventArgs e)
        {
            var result = await _operationsService.CreateBackupAsync();

            AppendAudit("Backup", result.Message);
            SetResult(result.Message);
            SetStatus(result.IsSuccess ? "Backup completed." : "Backup failed.");

            LoadRuntimeInfo();
            LoadBackups();
        }

        /// <summary>
        /// Nothing is touched unless the user answers Yes; closing the dialog counts as No.
        /// </summary>
        private async void RestoreButton_Click(object sender, RoutedEventArgs e)
        {
            var confirm = MessageBox.Show(
                "Restore the latest backup now?\n\nThis will overwrite the current legacy database.",
                "Restore Latest Backup",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes)
                return;

            var result = await _operationsService.RestoreLatestBackupAsync();

            AppendAudit("Restore Latest", result.Message);
            SetResult(result.Message);
            SetStatus(result.IsSuccess ? "Restore completed." : "Restore failed.");

            LoadRuntimeInfo();
            LoadBackups();
        }

        /// <summary>
        /// The logs folder is created before the dialog opens so InitialDirectory exists. The
        /// default name uses local time, for example json-export-yyyyMMdd-HHmmss. Cancelling
        /// returns before any database query runs. A failure anywhere, in the database,
        /// serialization or the file write, only sets the result and status texts and adds no
        /// activity row.
        /// </summary>
        private async void ExportJsonSnapshotButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var exportPath = _operationsService.GetLogsFolderPath();
                Directory.CreateDirectory(exportPath);

                var snapshotFileName = $"json-export-{DateTime.Now:yyyyMMdd-HHmmss}.json";

                var dialog = new SaveFileDialog
                {
                    Filter = "JSON files (*.json)|*.json",
                    DefaultExt = ".json",
                    AddExtension = true,
                    FileName = snapshotFileName,
                    InitialDirectory = exportPath,
                    OverwritePrompt = true
                };

                var saveResult = dialog.ShowDialog();
                if (saveResult != true)
                    return;

                var snapshot = await BuildJsonSnapshotAsync();

                var json = JsonSerializer.Serialize(snapshot, new JsonSerializerOptions
                {
                    WriteIndented = true
                });

                // File.WriteAllTextAsync replaces an existing file; the dialog's OverwritePrompt
                // is the only confirmation.
                await File.WriteAllTextAsync(dialog.FileName, json);

                var successMessage = $"JSON snapshot exported successfully: {dialog.FileName}";

                AppendAudit("JSON Export", successMessage);
                SetResult(successMessage);
                SetStatus("JSON export completed.");

                LoadRuntimeInfo();
            }
            catch (Exception ex)
            {
                SetResult($"JSON export failed: {ex.Message}");
                SetStatus("JSON export failed.");
            }
        }

        /// <summary>
        /// Each line has the form "timestamp | action | details" and follows the grid order, newest
        /// first. The row for this export is added only after the export, so it is never included
        /// in the file it describes.
        /// </summary>
        private async void ExportAuditLogButton_Click(object sender, RoutedEventArgs e)
        {
            IEnumerable<string> lines = _auditItems.Select(x =>
                $"{x.Timestamp} | {x.Action} | {x.Details}");

            var result = await _operationsService.ExportAuditLogAsync(lines);

            AppendAudit("Audit Export", result.Message);
            SetResult(result.Message);
            SetStatus(result.IsSuccess ? "Audit export completed." : "Audit export failed.");

            LoadRuntimeInfo();
        }

        private void OpenRuntimeFolderButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFolder(_operationsService.GetRuntimeFolderPath(), "Runtime folder opened.");
        }

        private void RefreshBackupsButton_Click(object sender, RoutedEventArgs e)
        {
            LoadBackups();
            SetResult("Backup repository refreshed.");
            SetStatus("Backup repository refreshed.");
        }

        /// <summary>
        /// The pattern match fails both when nothing is selected and when the selected item is not
        /// a BackupFileDto, and both cases stop here.
        /// </summary>
        private async void RestoreSelectedBackupButton_Click(object sender, RoutedEventArgs e)
        {
            if (BackupsDataGrid.SelectedItem is not BackupFileDto selectedBackup)
            {
                SetResult("Select a backup first.");
                SetStatus("No backup selected.");
                return;
            }

            var confirm = MessageBox.Show(
                $"Restore selected backup?\n\n{selectedBackup.FileName}\n\nThis will overwrite the current legacy database.",
                "Restore Backup",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes)
                return;

            // The restore uses the full path captured at selection time. If the file was removed
            // since the list loaded, the service result reports the outcome.
            var result = await _operationsService.RestoreBackupAsync(selectedBackup.FullPath);

            AppendAudit("Restore Selected", result.Message);
            SetResult(result.Message);
            SetStatus(result.IsSuccess ? "Selected restore completed." : "Selected restore failed.");

            LoadRuntimeInfo();
            LoadBackups();
        }

        /// <summary>
        /// Deletion goes through the service by full path. The list reload afterwards removes the
        /// row and clears the selection.
        /// </summary>
        private async void DeleteSelectedBackupButton_Click(object sender, RoutedEventArgs e)
        {
            if (BackupsDataGrid.SelectedItem is not BackupFileDto selectedBackup)
            {
                SetResult("Select a backup first.");
                SetStatus("No backup selected.");
                return;
            }

            var confirm = MessageBox.Show(
                $"Delete selected backup?\n\n{selectedBackup.FileName}",
                "Delete Backup",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes)
                return;

            var result = await _operationsService.DeleteBackupAsync(selectedBackup.FullPath);

            AppendAudit("Delete Backup", result.Message);
            SetResult(result.Message);
            SetStatus(result.IsSuccess ? "Backup deleted." : "Backup delete failed.");

            LoadRuntimeInfo();
            LoadBackups();
        }

        private void OpenBackupFolderButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFolder(_operationsService.GetBackupsFolderPath(), "Backup folder opened.");
        }

        /// <summary>
        /// Unlike OpenFolder, this helper checks that the file exists before starting Explorer.
        /// </summary>
        private void OpenSelectedBackupLocationButton_Click(object sender, RoutedEventArgs e)
        {
            if (BackupsDataGrid.SelectedItem is not BackupFileDto selectedBackup)
            {
                SetResult("Select a backup first.");
                SetStatus("No backup selected.");
                return;
            }

            OpenFileLocation(selectedBackup.FullPath, "Selected backup location opened.");
        }

        /// <summary>
        /// Reuses the normal backup handler. Because that handler is async void, this method
        /// returns at its first await while the backup continues and updates the page when done.
        /// </summary>
        private void EmergencyBackupButton_Click(object sender, RoutedEventArgs e)
        {
            BackupButton_Click(sender, e);
        }

        /// <summary>
        /// Updates only the database state text; paths and backups are not reloaded here.
        /// </summary>
        private void ValidateDatabaseButton_Click(object sender, RoutedEventArgs e)
        {
            var result = _operationsService.ValidateDatabase();

            DatabaseStateTextBlock.Text = result.IsSuccess ? "Online" : "Check Required";

            AppendAudit("Validation", result.Message);
            SetResult(result.Message);
            SetStatus(result.IsSuccess ? "Validation completed." : "Validation failed.");
        }

        private void OpenLogsFolderButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFolder(_operationsService.GetLogsFolderPath(), "Logs folder opened.");
        }

        /// <summary>
        /// Reloads every view. LoadAuditPreview clears the session rows first, so afterwards the
        /// list holds the three seed rows plus the "Reset Runtime" row on top.
        /// </summary>
        private async void ResetRuntimeButton_Click(object sender, RoutedEventArgs e)
        {
            LoadRuntimeInfo();
            LoadAuditPreview();
            LoadBackups();
            await LoadLicenseInfoAsync();

            AppendAudit("Reset Runtime", "Runtime references reloaded successfully.");
            SetResult("Runtime references reset successfully.");
            SetStatus("Runtime reset completed.");
        }

        private async void RefreshLicenseStatusButton_Click(object sender, RoutedEventArgs e)
        {
            await LoadLicenseInfoAsync();
            SetResult("License status refreshed.");
            SetStatus("License status refreshed.");
        }

        /// <summary>
        /// Shows the name, creation time, size and full path of the selected backup. The null
        /// branch also covers a selection cleared by LoadBackups.
        /// </summary>
        private void BackupsDataGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (BackupsDataGrid.SelectedItem is not BackupFileDto selectedBackup)
            {
                SelectedBackupDetailsTextBlock.Text = "No backup selected.";
                return;
            }

            SelectedBackupDetailsTextBlock.Text =
                $"File: {selectedBackup.FileName}{Environment.NewLine}" +
                $"Created: {selectedBackup.CreatedAtDisplay}{Environment.NewLine}" +
                $"Size: {selectedBackup.SizeDisplay}{Environment.NewLine}" +
                $"Path: {selectedBackup.FullPath}";
        }

        /// <summary>
        /// UseShellExecute lets the shell open the path with its default handler, which opens a
        /// folder in Explorer. The path is not checked first; a missing folder surfaces as an
        /// exception and is reported in the result text.
        /// </summary>
        private void OpenFolder(string folderPath, string successMessage)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = folderPath,
                    UseShellExecute = true
                });

                AppendAudit("Open Folder", folderPath);
                SetResult(successMessage);
                SetStatus(successMessage);
            }
            catch (Exception ex)
            {
                SetResult($"Unable to open folder: {ex.Message}");
                SetStatus("Open folder failed.");
            }
        }

        /// <summary>
        /// Explorer's /select switch opens the parent folder with the file highlighted. The path is
        /// quoted so spaces do not split the argument.
        /// </summary>
        private void OpenFileLocation(string filePath, string successMessage)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    SetResult("Selected file does not exist.");
                    SetStatus("Open selected location failed.");
                    return;
                }

                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{filePath}\"",
                    UseShellExecute = true
                });

                AppendAudit("Open File Location", filePath);
                SetResult(successMessage);
                SetStatus(successMessage);
            }
            catch (Exception ex)
            {
                SetResult($"Unable to open selected location: {ex.Message}");
                SetStatus("Open selected location failed.");
            }
        }

        /// <summary>
        /// Opens a fresh context per export, and await using disposes it at the end. The queries
        /// are awaited one after another because an EF Core context does not support concurrent
        /// operations. Each Select projects into a snapshot type, so only the listed columns are
        /// read.
        /// </summary>
        private async Task<OperationsJsonSnapshot> BuildJsonSnapshotAsync()
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync();

            // Courses are ordered by start date, earliest first.
            var courses = await db.CourseInstances
                .OrderBy(x => x.StartDate)
                .Select(x => new CourseSnapshotItem
                {
                    CourseInstanceId = x.CourseInstanceId,
                    CourseName = x.CourseName,
                    StartDate = x.StartDate,
                    EndDate = x.EndDate,
                    DayStartTime = x.DayStartTime,
                    LessonDurationMinutes = x.LessonDurationMinutes,
                    ShortBreakMinutes = x.ShortBreakMinutes,
                    LongBreakMinutes = x.LongBreakMinutes,
                    LongBreakAfterSlot = x.LongBreakAfterSlot,
                    NormalDaySlotCount = x.NormalDaySlotCount,
                    ThursdaySlotCount = x.ThursdaySlotCount,
                    PrimaryInstructorId = x.PrimaryInstructorId
                })
                .ToListAsync();

            var instructors = await db.Instructors
                .OrderBy(x => x.Name)
                .Select(x => new InstructorSnapshotItem
                {
                    InstructorId = x.InstructorId,
                    Name = x.Name,
                    Initials = x.Initials,
                    ColorHex = x.ColorHex,
                    Role = x.Role
                })
                .ToListAsync();

            var rooms = await db.Rooms
                .OrderBy(x => x.Name)
                .Select(x => new RoomSnapshotItem
                {
                    RoomId = x.RoomId,
                    Name = x.Name,
                    Type = x.Type,
                    Capacity = x.Capacity,
                    Notes = x.Notes,
                    IsActive = x.IsActive
                })
                .ToListAsync();

            // Lessons are ordered by SequenceOrder, with ties broken by Title. A lesson with no
            // preferred room exports an empty PreferredRoomName rather than null.
            var lessons = await db.LessonDefinitions
                .Include(x => x.PreferredRoom)
                .OrderBy(x => x.SequenceOrder)
                .ThenBy(x => x.Title)
                .Select(x => new LessonSnapshotItem
                {
                    LessonDefinitionId = x.LessonDefinitionId,
                    LessonCode = x.LessonCode,
                    Title = x.Title,
                    ShortCode = x.ShortCode,
                    SequenceOrder = x.SequenceOrder,
                    DefaultDurationMinutes = x.DefaultDurationMinutes,
                    InstructorId = x.InstructorId,
                    PreferredRoomId = x.PreferredRoomId,
                    PreferredRoomName = x.PreferredRoom != null ? x.PreferredRoom.Name : string.Empty,
                    Category = x.Category,
                    Notes = x.Notes,
                    IsActive = x.IsActive
                })
                .ToListAsync();

            // Entries are ordered by date, then by slot number within a day. Null Notes and
            // ColorHex are written as empty strings in the JSON.
            var scheduleEntries = await db.ScheduleEntries
                .OrderBy(x => x.EntryDate)
                .ThenBy(x => x.SlotNumber)
                .Select(x => new ScheduleEntrySnapshotItem
                {
                    ScheduleEntryId = x.ScheduleEntryId,
                    CourseInstanceId = x.CourseInstanceId,
                    EntryDate = x.EntryDate,
                    StartTime = x.StartTime,
                    EndTime = x.EndTime,
                    SlotNumber = x.SlotNumber,
                    EntryType = x.EntryType.ToString(),
                    Title = x.Title,
                    LessonDefinitionId = x.LessonDefinitionId,
                    SequenceIndex = x.SequenceIndex,
                    Notes = x.Notes ?? string.Empty,
                    ColorHex = x.ColorHex ?? string.Empty
                })
                .ToListAsync();

            // Lost-time records are exported newest first by CreatedAt.
            var lostTimeLogs = await db.LostTimeLogs
                .OrderByDescending(x => x.CreatedAt)
                .Select(x => new LostTimeSnapshotItem
                {
                    LostTimeLogId = x.LostTimeLogId,
                    CourseInstanceId = x.CourseInstanceId,
                    Date = x.Date,
                    MinutesLost = x.MinutesLost,
                    Reason = x.Reason,
                    RelatedScheduleEntryId = x.RelatedScheduleEntryId,
                    CreatedAt = x.CreatedAt
                })
                .ToListAsync();

            // Audit entries are exported newest first by CreatedAtUtc.
            var auditEntries = await db.AuditLogEntries
                .OrderByDescending(x => x.CreatedAtUtc)
                .Select(x => new AuditEntrySnapshotItem
                {
                    AuditLogEntryId = x.AuditLogEntryId,
                    CreatedAtUtc = x.CreatedAtUtc,
                    OperatorName = x.OperatorName,
                    Organization = x.Organization,
                    LicenseCode = x.LicenseCode,
                    ActionType = x.ActionType,
                    EntityType = x.EntityType,
                    EntityId = x.EntityId,
                    Details = x.Details
                })
                .ToListAsync();

            // ExportedAtUtc is taken after all queries finish, so it marks the end of the read
            // rather than its start.
            return new OperationsJsonSnapshot
            {
                ExportedAtUtc = DateTime.UtcNow,
                DatabasePath = _operationsService.GetDatabasePath(),
                RuntimeFolder = _operationsService.GetRuntimeFolderPath(),
                Courses = courses,
                Instructors = instructors,
                Rooms = rooms,
                Lessons = lessons,
                ScheduleEntries = scheduleEntries,
                LostTimeLogs = lostTimeLogs,
                AuditEntries = auditEntries
            };
        }

        /// <summary>
        /// Picks the newest match by LastWriteTimeUtc but shows its local LastWriteTime. A missing
        /// folder and an empty match both return "Not available".
        /// </summary>
        private string GetLatestFileDisplay(string folderPath, string searchPattern)
        {
            if (!Directory.Exists(folderPath))
                return "Not available";

            var latestFile = new DirectoryInfo(folderPath)
                .GetFiles(searchPattern)
                .OrderByDescending(x => x.LastWriteTimeUtc)
                .FirstOrDefault();

            return latestFile == null
                ? "Not available"
                : latestFile.LastWriteTime.ToString("yyyy-MM-dd HH:mm");
        }

        /// <summary>
        /// Inserting at index 0 keeps the newest row on top of the grid. Rows are held only in
        /// memory and are lost on LoadAuditPreview or when the page is discarded.
        /// </summary>
        private void AppendAudit(string action, string details)
        {
            _auditItems.Insert(0, new AuditLogItemViewModel
            {
                Timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Action = action,
                Details = details
            });
        }

        /// <summary>
        /// Detailed outcome text, often the service message or a file path. SetStatus holds the
        /// short summary line.
        /// </summary>
        private void SetResult(string message)
        {
            OperationResultTextBlock.Text = message;
        }

        private void SetStatus(string message)
        {
            OperationsStatusTextBlock.Text = message;
        }
    }
}
