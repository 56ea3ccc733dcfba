/*
 * Checks both database shapes. The legacy one gets the app's scheduler v2 statements plus
 * LegacyDatabaseSeeder; the v2 one gets EF migrations plus DatabaseSeeder. ApplyAppV2Schema pulls
 * the statements out of the app's source file, so the legacy test runs whatever the app holds
 * there.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using ZalneRel.Infrastructure;
using ZalneRel.Infrastructure.Data;

namespace ZalneRel.Tests.Infrastructure;

public class DatabaseTests
{
    /// <summary>
    /// The v2 DDL statements as App.xaml.cs holds them, run one by one with failures ignored, as
    /// its ApplySchedulerV2Schema runs them.
    /// </summary>
    private static void ApplyAppV2Schema(ZalneRel.Infrastructure.Data.ZalneRelDbContext db)
    {
        // RepositoryFile walks up from the test binary folder to the folder holding ZalneRel.sln.
        var source = File.ReadAllText(AppDataFolders.RepositoryFile("ZalneRel.App/src/App.xaml.cs"));
        // Captures each double-quoted literal that starts with CREATE or ALTER and a space, up to
        // the next quote.
        var statements = Regex.Matches(source, "\"((?:CREATE|ALTER) [^\"]+)\"").Select(m => m.Groups[1].Value).ToList();
        // The fixed count makes the test fail if the pattern stops matching some statements,
        // instead of silently applying fewer.
        Assert.Equal(15, statements.Count);
        foreach (var sql in statements)
        {
            // SqliteException is swallowed per statement, so the second pass over an
            // already-updated file goes on to the next statement.
            try { db.Database.ExecuteSqlRaw(sql); }
            catch (Microsoft.Data.Sqlite.SqliteException) { }
        }
    }

    [Fact]
    public void LegacyDatabase_IsCreatedAndSeededOnce()
    {
        using var folder = new TempFolder();
        // Two passes over the same file. The single course and the counts below show that seeding
        // does not repeat.
        for (var run = 0; run < 2; run++)
        {
            using var db = folder.LegacyContext();
            ApplyAppV2Schema(db);
            LegacyDatabaseSeeder.Seed(db);
        }

        using var check = folder.LegacyContext();
        Assert.Equal(2, check.Instructors.Count());
        Assert.Equal(2, check.Rooms.Count());
        var course = Assert.Single(check.CourseInstances);
        // The seeded course's primary instructor must be one of the seeded instructors.
        Assert.Contains(course.PrimaryInstructorId!.Value, check.Instructors.Select(x => x.InstructorId));
        Assert.Equal(2, check.LessonDefinitions.Count(x => x.PreferredRoomId != null));
        Assert.Empty(check.Subjects);
    }

    [Fact]
    public void V2Database_MigratesAndIsSeeded()
    {
        using var folder = new TempFolder();
        using var db = new ZalneRel.Infrastructure.ZalneRelDbContext(
            new DbContextOptionsBuilder<ZalneRel.Infrastructure.ZalneRelDbContext>().UseSqlite($"Data Source={folder.File("v2.db")}").Options);

        db.Database.Migrate();
        DatabaseSeeder.Seed(db);

        // Exactly one migration must be recorded as applied.
        Assert.Equal(["20261213111215_InitialCreate"], db.Database.GetAppliedMigrations());
        Assert.Equal(2, db.Courses.Count());
        Assert.Equal(3, db.Instructors.Count());
        Assert.Equal(3, db.Lessons.Count());
        Assert.Equal(3, db.Rooms.Count());
    }
}
