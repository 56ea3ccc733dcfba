/*
 * Lists courses and changes their lifecycle state, opening a fresh context from the factory for
 * each call. A course is shown and looked up by a short code taken from its id, and a lookup
 * matches the code as a prefix of the id. Status is stored as text and mapped to the enum, with
 * null or unknown text treated as Draft. Locking and deleting are allowed only from Draft, while
 * archiving is allowed from any state.
 */
using ZalneRel.Application.Contracts.Courses;
using ZalneRel.Application.Interfaces;
using ZalneRel.Domain.Enums;
using ZalneRel.Infrastructure.Data;
using ZalneRel.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace ZalneRel.Infrastructure.Services;

public sealed class CourseSetupService : ICourseSetupService
{
    private readonly IDbContextFactory<Data.ZalneRelDbContext> _factory;

    public CourseSetupService(IDbContextFactory<Data.ZalneRelDbContext> factory)
    {
        _factory = factory;
    }

    public IReadOnlyList<CourseSetupItemDto> GetCourses()
    {
        using var db = _factory.CreateDbContext();
        // Sorting happens in the database, but mapping runs after ToList because Map formats the
        // id and slices the string in memory.
        return db.CourseInstances
            .AsNoTracking()
            .OrderByDescending(c => c.StartDate)
            .ToList()
            .Select(Map)
            .ToList();
    }

    public CourseOperationResultDto LockCourse(string courseCode)
    {
        using var db = _factory.CreateDbContext();
        var course = FindByCode(db, courseCode);
        if (course is null) return Fail("Course not found.");
        // A null or unrecognised status counts as Draft here, so such a course can be locked.
        if (MapStatus(course.Status) != CourseLifecycleStatus.Draft)
            return Fail("Only draft courses can be locked.");

        course.Status = "Locked";
        db.SaveChanges();
        return Ok("Course locked successfully. It is no longer editable or deletable.");
    }

    /// <summary>
    /// There is no state check, so Draft, Locked and already archived courses can all be archived.
    /// </summary>
    public CourseOperationResultDto ArchiveCourse(string courseCode)
    {
        using var db = _factory.CreateDbContext();
        var course = FindByCode(db, courseCode);
        if (course is null) return Fail("Course not found.");

        course.Status = "Archived";
        db.SaveChanges();
        return Ok("Course archived successfully.");
    }

    public CourseOperationResultDto DeleteCourse(string courseCode)
    {
        using var db = _factory.CreateDbContext();
        var course = FindByCode(db, courseCode);
        if (course is null) return Fail("Course not found.");
        if (MapStatus(course.Status) != CourseLifecycleStatus.Draft)
            return Fail("Only draft courses can be deleted.");

        // Dependent rows for the course are queued for removal first, and the same SaveChanges
        // then removes them together with the course.
        var courseId = course.CourseInstanceId;
        var classGroups = db.ClassGroups.Where(x => x.CourseInstanceId == courseId).ToList();
        db.ClassGroups.RemoveRange(classGroups);
        var instructors = db.CourseInstructors.Where(x => x.CourseInstanceId == courseId).ToList();
        db.CourseInstructors.RemoveRange(instructors);
        var periods = db.NonCoursePeriods.Where(x => x.CourseInstanceId == courseId).ToList();
        db.NonCoursePeriods.RemoveRange(periods);
        var schedules = db.ScheduleEntries.Where(x => x.CourseInstanceId == courseId).ToList();
        db.ScheduleEntries.RemoveRange(schedules);
        db.CourseInstances.Remove(course);
        db.SaveChanges();
        return Ok("Course deleted successfully.");
    }

    /// <summary>
    /// Loads every course and compares the input, trimmed and lowercased, with the start of the id
    /// written as 32 hex digits. For example, "1A2B3C4D" matches an id beginning 1a2b3c4d. If
    /// several ids share the prefix, whichever one is enumerated first is returned. A blank code
    /// returns null, which callers report as "Course not found."
    /// </summary>
    private static CourseInstance? FindByCode(Data.ZalneRelDbContext db, string courseCode)
    {
        if (string.IsNullOrWhiteSpace(courseCode)) return null;
        var prefix = courseCode.Trim().ToLowerInvariant();
        return db.CourseInstances
            .AsEnumerable()
            .FirstOrDefault(c => c.CourseInstanceId.ToString("N").StartsWith(prefix));
    }

    /// <summary>
    /// The course code is the first 8 hex digits of the id in upper case, which is the prefix
    /// FindByCode accepts. The title is used as the name unless it is blank, in which case
    /// CourseName is used.
    /// </summary>
    private static CourseSetupItemDto Map(CourseInstance c) => new()
    {
        CourseCode = c.CourseInstanceId.ToString("N")[..8].ToUpperInvariant(),
        CourseName = string.IsNullOrWhiteSpace(c.Title) ? c.CourseName : c.Title,
        StartDateDisplay = c.StartDate.ToString("yyyy-MM-dd"),
        EndDateDisplay = c.EndDate.ToString("yyyy-MM-dd"),
        Status = MapStatus(c.Status)
    };

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " LOCKED " maps to Locked.
    /// </summary>
    private static CourseLifecycleStatus MapStatus(string? raw) => raw?.Trim().ToLowerInvariant() switch
    {
        "locked" => CourseLifecycleStatus.Locked,
        "archived" => CourseLifecycleStatus.Archived,
        _ => CourseLifecycleStatus.Draft
    };

    private static CourseOperationResultDto Ok(string msg) => new() { IsSuccess = true, Message = msg };
    private static CourseOperationResultDto Fail(string msg) => new() { IsSuccess = false, Message = msg };
}
