/*
 * Checks ScheduleReflowService.ReflowCourseAsync on the legacy database. When a fixed entry lands
 * on a lesson's slot, the lessons are expected to shift to later free slots in sequence order,
 * with start and end times recomputed from the course's day layout. Course builds a two-day course
 * with three slots a day. Lesson places a lesson by day offset and slot, always with 08:00-08:45
 * times. AddFixedAndReflow saves the fixed entry and then reflows on the same tracked context that
 * the test inspects afterwards.
 */
using ZalneRel.Domain.Entities;
using ZalneRel.Infrastructure.Services;

namespace ZalneRel.Tests.Infrastructure;

public class ScheduleReflowServiceTests
{
    // Sunday 1 March 2026: a course of two academic days, Sunday and Monday, with 3 slots a day.
    private static CourseInstance Course() => new()
    {
        CourseName = "Alpha",
        StartDate = new DateTime(2026, 3, 1),
        EndDate = new DateTime(2026, 3, 2),
        NormalDaySlotCount = 3,
        ThursdaySlotCount = 2,
        DayStartTime = new TimeSpan(8, 0, 0),
        LessonDurationMinutes = 45,
        ShortBreakMinutes = 5,
        LongBreakMinutes = 20,
        LongBreakAfterSlot = 2
    };

    /// <summary>
    /// The day is an offset from StartDate. Every lesson starts with 08:00-08:45 whatever its slot,
    /// so any moved lesson gets new times.
    /// </summary>
    private static ScheduleEntry Lesson(CourseInstance course, int index, int day, int slot) => new()
    {
        CourseInstanceId = course.CourseInstanceId,
        EntryType = ScheduleEntryType.Lesson,
        Title = $"Lesson {index}",
        SequenceIndex = index,
        EntryDate = course.StartDate.AddDays(day),
        SlotNumber = slot,
        StartTime = new TimeSpan(8, 0, 0),
        EndTime = new TimeSpan(8, 45, 0)
    };

    /// <summary>
    /// As LostTimePage does it: the fixed entry is saved first, then the reflow runs on the same
    /// context.
    /// </summary>
    private static async Task<ScheduleReflowResult> AddFixedAndReflow(ZalneRel.Infrastructure.Data.ZalneRelDbContext db, CourseInstance course, int day, int slot)
    {
        // The fixed entry is given only a date, a slot and a title: no times and no sequence
        // index.
        db.ScheduleEntries.Add(new ScheduleEntry { CourseInstanceId = course.CourseInstanceId, EntryType = ScheduleEntryType.Fixed, Title = "Guest", EntryDate = course.StartDate.AddDays(day), SlotNumber = slot });
        await db.SaveChangesAsync();
        return await new ScheduleReflowService(db).ReflowCourseAsync(course.CourseInstanceId);
    }

    [Fact]
    public async Task FixedEntryOnALessonSlot_MovesThatLessonAndTheOnesAfter()
    {
        using var folder = new TempFolder();
        using var db = folder.LegacyContext();
        var course = Course();
        db.CourseInstances.Add(course);
        db.ScheduleEntries.AddRange(Lesson(course, 1, 0, 1), Lesson(course, 2, 0, 2), Lesson(course, 3, 0, 3), Lesson(course, 4, 1, 1));
        await db.SaveChangesAsync();

        // Fixed on day 0 slot 2: lesson 2 moves to slot 3 at 10:00, since the gap after slot 2 is
        // the short and the long break together (09:35 + 5 + 20). Lesson 3 spills to day 1 slot 1
        // and lesson 4 to day 1 slot 2, making three changes; lesson 1 keeps its place.
        var result = await AddFixedAndReflow(db, course, 0, 2);

        Assert.True(result.Success);
        Assert.Equal(3, result.ChangedEntriesCount);
        var lessons = db.ScheduleEntries.Where(x => x.EntryType == ScheduleEntryType.Lesson).AsEnumerable().OrderBy(x => x.SequenceIndex)
            .Select(x => (x.EntryDate.Day, x.SlotNumber, x.StartTime.ToString(@"hh\:mm"), x.EndTime.ToString(@"hh\:mm"))).ToList();
        Assert.Equal([(1, 1, "08:00", "08:45"), (1, 3, "10:00", "10:45"), (2, 1, "08:00", "08:45"), (2, 2, "08:50", "09:35")], lessons);
    }

    [Fact]
    public async Task LessonsThatNoLongerFit_FailAndChangeNothing()
    {
        using var folder = new TempFolder();
        using var db = folder.LegacyContext();
        var course = Course();
        db.CourseInstances.Add(course);
        // Six lessons fill all three slots of both days: i / 3 gives the day and i % 3 + 1 the
        // slot, so i = 3 puts lesson 4 on day 1 slot 1.
        db.ScheduleEntries.AddRange(Enumerable.Range(0, 6).Select(i => Lesson(course, i + 1, i / 3, i % 3 + 1)));
        await db.SaveChangesAsync();
        List<(DateTime, int)> Places() => db.ScheduleEntries.Where(x => x.EntryType == ScheduleEntryType.Lesson).OrderBy(x => x.SequenceIndex).Select(x => new { x.EntryDate, x.SlotNumber }).AsEnumerable().Select(x => (x.EntryDate, x.SlotNumber)).ToList();
        var before = Places();

        // Blocking the last slot of the last day leaves six lessons for five places, so the reflow
        // must fail.
        var result = await AddFixedAndReflow(db, course, 1, 3);

        Assert.False(result.Success);
        Assert.Contains("no longer fit", result.Message);
        Assert.Equal(before, Places());
        // No tracked entity is left added, modified or deleted, so the failed reflow leaves
        // nothing for a later SaveChanges on this context.
        Assert.DoesNotContain(db.ChangeTracker.Entries(), x => x.State != Microsoft.EntityFrameworkCore.EntityState.Unchanged);
    }

    [Fact]
    public async Task LessonAcrossTheLongBreak_KeepsItsTwoSlots_AndASecondReflowMovesNothing()
    {
        using var folder = new TempFolder();
        using var db = folder.LegacyContext();
        var course = Course();
        // A ten-minute short break makes the gap after slot 2 ten plus twenty minutes.
        course.ShortBreakMinutes = 10;
        db.CourseInstances.Add(course);
        // Slots 2-3 are 08:55-09:40 and 10:10-10:55, the long break between them.
        var twoSlots = Lesson(course, 1, 0, 2);
        (twoSlots.StartTime, twoSlots.EndTime) = (new TimeSpan(8, 55, 0), new TimeSpan(10, 55, 0));
        db.ScheduleEntries.AddRange(twoSlots, Lesson(course, 2, 1, 1));
        await db.SaveChangesAsync();

        // The fixed entry takes slot 3, the second half of the two-slot lesson. That lesson moves
        // to slot 1 and keeps two slots, ending at slot 2's end of 09:40. Only one entry counts as
        // changed.
        var first = await AddFixedAndReflow(db, course, 0, 3);
        // A second run with nothing new must change nothing, so the placement the first run wrote
        // is stable.
        var second = await new ScheduleReflowService(db).ReflowCourseAsync(course.CourseInstanceId);

        Assert.Equal((true, 1, true, 0), (first.Success, first.ChangedEntriesCount, second.Success, second.ChangedEntriesCount));
        Assert.Equal((1, 1, "08:00", "09:40"), (twoSlots.EntryDate.Day, twoSlots.SlotNumber, twoSlots.StartTime.ToString(@"hh\:mm"), twoSlots.EndTime.ToString(@"hh\:mm")));
    }

    [Fact]
    public async Task TimetableLessons_KeepTheirDateAndSlotOrder_AndCalendarLessonsStayPut()
    {
        using var folder = new TempFolder();
        using var db = folder.LegacyContext();
        var course = Course();
        // An end date a week after the start makes room for a second week of lessons.
        course.EndDate = course.StartDate.AddDays(7);
        db.CourseInstances.Add(course);
        // Two generated weeks: the weekly page stores the slot number as the SequenceIndex.
        var week1 = new[] { Lesson(course, 1, 0, 1), Lesson(course, 2, 0, 2) };
        var week2 = new[] { Lesson(course, 1, 7, 1), Lesson(course, 2, 7, 2) };
        // This is a copy of week 1's first lesson, but it gets a class group and a 09:00 end.
        var calendar = Lesson(course, 1, 0, 1);
        // The class group separates this calendar lesson from the weekly ones. The assertion below
        // picks the weekly lessons by a null ClassGroupId.
        calendar.ClassGroup = new ClassGroup { CourseInstanceId = course.CourseInstanceId, Name = "Class A" };
        calendar.EndTime = new TimeSpan(9, 0, 0);
        db.ScheduleEntries.AddRange([.. week1, .. week2, calendar]);
        await db.SaveChangesAsync();

        // The fixed entry sits on day 0 slot 1, the place held by both week1[0] and the calendar
        // lesson.
        var result = await AddFixedAndReflow(db, course, 0, 1);

        Assert.True(result.Success);
        // Both weeks repeat the sequence indexes 1 and 2. Ordered by date and slot, the weekly
        // lessons must still come back in their original order, without the weeks interleaving.
        Assert.Equal([.. week1, .. week2], db.ScheduleEntries.Where(x => x.ClassGroupId == null && x.EntryType == ScheduleEntryType.Lesson).AsEnumerable().OrderBy(x => x.EntryDate).ThenBy(x => x.SlotNumber));
        // The calendar lesson keeps its date, its slot and its 08:00-09:00 times, although it
        // shares the fixed entry's slot.
        Assert.Equal((1, 1, "08:00", "09:00"), (calendar.EntryDate.Day, calendar.SlotNumber, calendar.StartTime.ToString(@"hh\:mm"), calendar.EndTime.ToString(@"hh\:mm")));
    }
}
