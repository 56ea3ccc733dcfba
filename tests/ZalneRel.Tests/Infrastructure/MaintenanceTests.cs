/*
 * Exercises the backup, restore, audit export, status and analysis export services on the legacy
 * database at the program's own path, which AppDataFolders points into a temporary folder. These
 * tests share files there, so the class sits in the AppData collection and its tests run one at a
 * time. The backup tests first delete existing backups, so the newest-backup lookups see only
 * their own files. NewLegacyDatabase clears the SQLite connection pool before deleting the
 * database files, and Dispose clears it again after each test.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZalneRel.Application.Models;
using ZalneRel.Application.Services;
using ZalneRel.Domain.Entities;
using ZalneRel.Infrastructure;
using ZalneRelDbContext = ZalneRel.Infrastructure.Data.ZalneRelDbContext;
using ZalneRel.Infrastructure.Data;
using ZalneRel.Infrastructure.Services;

namespace ZalneRel.Tests.Infrastructure;

/// <summary>
/// The services behind the Operations and Dashboard pages, on the legacy database in the
/// program's (temporary) data folder.
/// </summary>
[Collection("AppData")]
public class MaintenanceTests : IDisposable
{
    /// <summary>
    /// A new legacy database at the program's path, created as the program creates it (in WAL
    /// mode); the connections that a test leaves in the pool are closed after it.
    /// </summary>
    private static DbContextOptions<ZalneRelDbContext> NewLegacyDatabase()
    {
        // Pooled connections can hold the database file open. Clearing them first lets the deletes
        // below succeed.
        SqliteConnection.ClearAllPools();
        // The prefix match also removes the -wal and -shm side files that WAL mode leaves next to
        // the database.
        foreach (var file in Directory.GetFiles(DatabasePaths.DatabaseDirectory, DatabasePaths.DatabaseFileName + "*")) File.Delete(file);
        var options = new DbContextOptionsBuilder<ZalneRelDbContext>().UseSqlite(DatabasePaths.ConnectionString).Options;
        using var db = new ZalneRelDbContext(options);
        db.Database.EnsureCreated();
        return options;
    }

    public void Dispose() => SqliteConnection.ClearAllPools();

    [Fact]
    public async Task BackupAndRestore_WhileAPooledConnectionIsOpen_CopyTheNewestRows()
    {
        var options = NewLegacyDatabase();
        var operations = new OperationsService(new DatabaseMaintenanceService());
        // Backups left by earlier tests are removed, so RestoreLatestBackupAsync can only pick
        // this test's backup.
        foreach (var old in operations.GetAvailableBackups()) await operations.DeleteBackupAsync(old.FullPath);
        // This context stays open across the backup and the restore, keeping a pooled connection
        // on the file.
        using var db = new ZalneRelDbContext(options);
        var room = new Room { Name = "Backed-up room" };
        db.Rooms.Add(room);
        await db.SaveChangesAsync();

        var backup = await operations.CreateBackupAsync();
        // The backup is taken after the first save and the row is renamed afterwards. The restore
        // must bring back the old name even though db still holds a connection.
        room.Name = "Changed room";
        await db.SaveChangesAsync();
        var restore = await operations.RestoreLatestBackupAsync();

        using var check = new ZalneRelDbContext(options);
        Assert.True(restore.IsSuccess);
        Assert.Equal("Backed-up room", check.Rooms.Single().Name);
        // The room name appears in the backup file's bytes, so the backup holds the row committed
        // before it.
        Assert.Contains("Backed-up room", File.ReadAllText(backup.FilePath));
    }

    [Fact]
    public async Task AddInfrastructure_ResolvesTheReflow_OnTheLegacyDatabase()
    {
        NewLegacyDatabase();
        // With validateScopes, resolving a scoped service from the root provider throws, so the
        // context and the reflow are taken from a scope.
        using var provider = new ServiceCollection().AddInfrastructure(new ConfigurationBuilder().Build()).BuildServiceProvider(validateScopes: true);
        using var scope = provider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ZalneRelDbContext>();
        var course = new CourseInstance { CourseName = "Alpha", StartDate = new DateTime(2026, 3, 1), EndDate = new DateTime(2026, 3, 1) };
        db.CourseInstances.Add(course);
        // A lesson and a fixed entry share slot 1 of the course's only day. One entry is expected
        // to change and both rows to remain.
        db.ScheduleEntries.AddRange(
            new ScheduleEntry { CourseInstanceId = course.CourseInstanceId, EntryType = ScheduleEntryType.Lesson, EntryDate = course.StartDate, SlotNumber = 1 },
            new ScheduleEntry { CourseInstanceId = course.CourseInstanceId, EntryType = ScheduleEntryType.Fixed, EntryDate = course.StartDate, SlotNumber = 1 });
        await db.SaveChangesAsync();

        var result = await scope.ServiceProvider.GetRequiredService<ScheduleReflowService>().ReflowCourseAsync(course.CourseInstanceId);

        Assert.Equal((true, 1), (result.Success, result.ChangedEntriesCount));
        // A context from the registered factory reads the same file, so the reflow's change was
        // saved, not only tracked.
        using var fromFactory = provider.GetRequiredService<IDbContextFactory<ZalneRelDbContext>>().CreateDbContext();
        Assert.Equal(2, fromFactory.ScheduleEntries.Count());
    }

    [Fact]
    public async Task Backups_CopyTheLegacyDatabase_RestoreListAndDelete()
    {
        // Plain text stands as the database content: backup and restore copy the file's bytes
        // without opening it as SQLite.
        File.WriteAllText(DatabasePaths.DatabaseFullPath, "version one");
        var operations = new OperationsService(new DatabaseMaintenanceService());
        foreach (var old in operations.GetAvailableBackups()) await operations.DeleteBackupAsync(old.FullPath);

        var backup = await operations.CreateBackupAsync();
        File.WriteAllText(DatabasePaths.DatabaseFullPath, "version two");
        var restore = await operations.RestoreLatestBackupAsync();

        Assert.Equal("Backup created successfully.", backup.Message);
        Assert.Equal("version one", File.ReadAllText(backup.FilePath));
        Assert.True(restore.IsSuccess);
        Assert.Equal("version one", File.ReadAllText(DatabasePaths.DatabaseFullPath));
        Assert.Equal(DatabasePaths.DatabaseFullPath, operations.GetDatabasePath());

        var listed = Assert.Single(operations.GetAvailableBackups());
        // 11 B: "version one" is eleven characters, written by WriteAllText as UTF-8 without a
        // byte order mark.
        Assert.Equal(("11 B", backup.FilePath), (listed.SizeDisplay, listed.FullPath));
        Assert.True((await operations.DeleteBackupAsync(backup.FilePath)).IsSuccess);
        Assert.Empty(operations.GetAvailableBackups());
        // After deletion, the old backup path gives a not-found message from RestoreBackupAsync.
        Assert.Equal("Selected backup file was not found.", (await operations.RestoreBackupAsync(backup.FilePath)).Message);

        // A backup taken before the database exists is a placeholder that restore never copies.
        File.Delete(DatabasePaths.DatabaseFullPath);
        // With no database file, CreateBackupAsync still returns a file path. That file is deleted
        // by hand at the end, because the backup list leaves it out.
        var placeholder = await operations.CreateBackupAsync();
        File.WriteAllText(DatabasePaths.DatabaseFullPath, "version three");
        Assert.Equal("No backup file available for restore.", (await operations.RestoreLatestBackupAsync()).Message);
        Assert.Equal("version three", File.ReadAllText(DatabasePaths.DatabaseFullPath));
        Assert.Empty(operations.GetAvailableBackups());
        File.Delete(placeholder.FilePath);
    }

    [Fact]
    public void BackupList_IsNewestFirst()
    {
        var maintenance = new DatabaseMaintenanceService();
        foreach (var old in maintenance.GetAvailableBackups()) File.Delete(old.FullPath);
        // Alphabetical order of the two names is the reverse of the newest-first order expected
        // below.
        var older = Path.Combine(maintenance.GetBackupsFolderPath(), "a.bak");
        var newer = Path.Combine(maintenance.GetBackupsFolderPath(), "b.bak");
        // 1536 bytes should display as 1.50 KB, which is 1536 / 1024 with two decimals, while 10
        // bytes stays in bytes.
        File.WriteAllBytes(older, new byte[1536]);
        File.WriteAllBytes(newer, new byte[10]);
        // Moving the older file's write time an hour back makes the order depend on write time,
        // not on the order the files were written here.
        File.SetLastWriteTime(older, DateTime.Now.AddHours(-1));

        var list = new OperationsService(maintenance).GetAvailableBackups();

        Assert.Equal([("b.bak", "10 B"), ("a.bak", "1.50 KB")], list.Select(x => (x.FileName, x.SizeDisplay)));
        File.Delete(older);
        File.Delete(newer);
    }

    [Fact]
    public async Task AuditExport_HoldsTheHeaderAndTheLines()
    {
        var result = await new OperationsService(new DatabaseMaintenanceService()).ExportAuditLogAsync(["CREATE Room A", "DELETE Room B"]);

        var lines = File.ReadAllLines(result.FilePath);
        Assert.Equal("ZalneRel Audit Export", lines[0]);
        // The header is the first line and the two lines after it go unchecked. The entries follow
        // from the fourth line on, in the order given.
        Assert.Equal(["CREATE Room A", "DELETE Room B"], lines[3..]);
    }

    [Fact]
    public void SystemStatus_ReportsTheDatabaseHealth()
    {
        var status = new SystemStatusService(new DatabaseMaintenanceService()).GetSystemStatus();

        Assert.Equal(("Healthy", "Local Runtime Ready"), (status.DatabaseHealth, status.RuntimeMode));
    }

    [Fact]
    public async Task AnalysisBundle_WritesFourFilesWithConflictsAndWorkload()
    {
        var maintenance = new DatabaseMaintenanceService();
        // The bundle hands the reporting service, which runs conflict and workload analysis, to a
        // JSON exporter and a PDF exporter.
        var bundle = new AnalysisReportBundleExportService(
            new TimetableReportingService(new TimetableConflictAnalysisService(), new InstructorWorkloadAnalysisService()),
            new AnalysisReportExportService(maintenance),
            new AnalysisReportPdfExportService(maintenance));
        // Each item is a one-hour Monday lesson for the same instructor, starting at the given
        // hour.
        TimetableAssignmentAnalysisItem Item(string course, string room, int slot, int hour) => new()
        {
            InstructorName = "Smith", CourseName = course, RoomName = room, DayName = "Monday", SlotNumber = slot,
            StartTime = TimeSpan.FromHours(hour), EndTime = TimeSpan.FromHours(hour + 1)
        };

        // Alpha and Beta in slot 1 both run from 9 to 10 for one instructor in two rooms, the one
        // expected instructor conflict. Alpha in slot 2 at 10 adds a third hour, giving 3 lessons,
        // 3 hours, 2 courses and 2 rooms.
        var result = await bundle.ExportAllAsync([Item("Alpha", "Room A", 1, 9), Item("Beta", "Room B", 1, 9), Item("Alpha", "Room A", 2, 10)], "Alpha", 3);

        var conflictJson = File.ReadAllText(result.ConflictReportJsonPath);
        Assert.Contains("\"TotalConflicts\": 1", conflictJson);
        Assert.Contains("\"ConflictType\": \"Instructor\"", conflictJson);
        Assert.Contains("[Error] Instructor 'Smith'", File.ReadAllText(result.ConflictReportPdfPath));
        Assert.Contains("\"TotalHours\": 3", File.ReadAllText(result.InstructorWorkloadJsonPath));
        Assert.Contains("Smith: 3 lessons, 3 h, 2 courses, 2 rooms", File.ReadAllText(result.InstructorWorkloadPdfPath));
    }
}
