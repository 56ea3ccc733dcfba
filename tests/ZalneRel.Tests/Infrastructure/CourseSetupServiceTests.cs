/*
 * Checks CourseSetupService's lifecycle rules for courses in the legacy SQLite database: listing,
 * locking, archiving and deleting, each addressed by an eight-character course code. The
 * constructor creates the schema through TempFolder.LegacyContext and then gives the service a
 * context factory on the same file. The service and the AddCourse helper therefore work on one
 * database. AddCourse seeds one course with a class group, an instructor link, a non-course period
 * and a schedule entry. It returns the code the service is expected to derive from the course's
 * Guid.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ZalneRel.Domain.Entities;
using ZalneRel.Domain.Enums;
using ZalneRel.Infrastructure.Data;
using ZalneRel.Infrastructure.Services;

namespace ZalneRel.Tests.Infrastructure;

public class CourseSetupServiceTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly CourseSetupService _service;

    public CourseSetupServiceTests()
    {
        // Opening and disposing a legacy context runs EnsureCreated on legacy.db. The factory
        // registered below creates no schema of its own.
        using (var db = _folder.LegacyContext()) { }
        var services = new ServiceCollection()
            .AddDbContextFactory<ZalneRelDbContext>(o => o.UseSqlite($"Data Source={_folder.File("legacy.db")}"))
            .BuildServiceProvider();
        _service = new CourseSetupService(services.GetRequiredService<IDbContextFactory<ZalneRelDbContext>>());
    }

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// The status defaults to the string Planned, which the lock and delete tests treat as a draft.
    /// A null status is listed by GetCourses as Draft.
    /// </summary>
    private string AddCourse(string? status = "Planned")
    {
        using var db = _folder.LegacyContext();
        var course = new CourseInstance { CourseName = "Alpha", StartDate = new DateTime(2026, 3, 1), EndDate = new DateTime(2026, 3, 30), Status = status };
        db.CourseInstances.Add(course);
        // CourseInstanceId is a Guid that EF Core generates when the entity is added. It is
        // therefore already set when these dependent rows copy it, before SaveChanges runs.
        db.ClassGroups.Add(new ClassGroup { CourseInstanceId = course.CourseInstanceId, Name = "A" });
        var instructor = new Instructor { Name = "Smith" };
        db.Instructors.Add(instructor);
        db.CourseInstructors.Add(new CourseInstructor { CourseInstanceId = course.CourseInstanceId, InstructorId = instructor.InstructorId });
        db.NonCoursePeriods.Add(new NonCoursePeriod { CourseInstanceId = course.CourseInstanceId, Reason = "Holiday" });
        db.ScheduleEntries.Add(new ScheduleEntry { CourseInstanceId = course.CourseInstanceId, Title = "Lesson" });
        db.SaveChanges();
        // The code is the first eight hex digits of the Guid's N form, in upper case: a Guid
        // starting 3f2a9c01 gives 3F2A9C01.
        return course.CourseInstanceId.ToString("N")[..8].ToUpperInvariant();
    }

    [Fact]
    public void GetCourses_ShowsTheCodeAndDraftCoursesAreEditable()
    {
        var code = AddCourse(status: null);

        var item = Assert.Single(_service.GetCourses());

        Assert.Equal(code, item.CourseCode);
        Assert.Matches("^[0-9A-F]{8}$", item.CourseCode);
        Assert.Equal((CourseLifecycleStatus.Draft, true, true), (item.Status, item.IsEditable, item.IsDeletable));
    }

    [Fact]
    public void LockCourse_LocksADraftOnce_AndALockedCourseCannotBeDeleted()
    {
        var code = AddCourse();

        // The lower-case code is still accepted, so lookup by code ignores case. The second lock
        // fails because the course is no longer a draft.
        var locked = _service.LockCourse(code.ToLowerInvariant());
        var again = _service.LockCourse(code);
        // Delete is refused for the now-locked course with the draft-only message.
        var delete = _service.DeleteCourse(code);

        Assert.True(locked.IsSuccess);
        Assert.Equal("Only draft courses can be locked.", again.Message);
        Assert.Equal("Only draft courses can be deleted.", delete.Message);
        var item = Assert.Single(_service.GetCourses());
        Assert.Equal((CourseLifecycleStatus.Locked, false, false), (item.Status, item.IsEditable, item.IsDeletable));
    }

    [Fact]
    public void ArchiveCourse_ArchivesEvenALockedCourse()
    {
        // Starting from Locked, archive is still allowed, unlike lock and delete.
        var code = AddCourse("Locked");

        Assert.True(_service.ArchiveCourse(code).IsSuccess);
        Assert.Equal(CourseLifecycleStatus.Archived, Assert.Single(_service.GetCourses()).Status);
    }

    [Fact]
    public void DeleteCourse_RemovesTheCourseWithItsRows()
    {
        var code = AddCourse();

        Assert.True(_service.DeleteCourse(code).IsSuccess);

        using var db = _folder.LegacyContext();
        Assert.Empty(db.CourseInstances);
        Assert.Empty(db.ClassGroups);
        Assert.Empty(db.CourseInstructors);
        Assert.Empty(db.NonCoursePeriods);
        Assert.Empty(db.ScheduleEntries);
        // The instructor row survives: deleting the course removes the CourseInstructor link, not
        // the instructor.
        Assert.Single(db.Instructors);
    }

    [Fact]
    public void UnknownCode_IsNotFound()
    {
        AddCourse();

        // A code that matches no course and a blank code both give the same not-found message.
        Assert.Equal("Course not found.", _service.LockCourse("ZZZZ").Message);
        Assert.Equal("Course not found.", _service.DeleteCourse(" ").Message);
    }
}
