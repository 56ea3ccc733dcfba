using Microsoft.EntityFrameworkCore;
using ZalneRel.Domain.Entities;

namespace ZalneRel.Infrastructure.Services;

/// <summary>
/// Places a course's lessons again around its fixed entries. It works on the caller's scoped
/// context and opens no transaction of its own, so the caller's transaction can undo it.
/// </summary>
public sealed class ScheduleReflowService
{
    private readonly Data.ZalneRelDbContext _dbContext;

    public ScheduleReflowService(Data.ZalneRelDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// The course's timetable lessons, in the order they stand in now (date, then slot), fill the
    /// course's slots from StartDate to EndDate on Sunday to Thursday, skipping every slot that
    /// holds a fixed entry. A lesson keeps its length in slots and stays within one day. Calendar
    /// lessons (with a ClassGroupId) carry their class's own slot times and stay where they are.
    /// When the lessons no longer fit before EndDate nothing changes.
    /// </summary>
    public async Task<ScheduleReflowResult> ReflowCourseAsync(Guid courseInstanceId)
    {
        var course = await _dbContext.CourseInstances.FirstOrDefaultAsync(x => x.CourseInstanceId == courseInstanceId);
        if (course is null)
            return new ScheduleReflowResult { Success = false, Message = "Course not found." };

        var entries = await _dbContext.ScheduleEntries
            .Where(x => x.CourseInstanceId == courseInstanceId)
            .ToListAsync();

        var fixedSlots = entries
            .Where(x => x.EntryType == ScheduleEntryType.Fixed)
            .Select(x => (x.EntryDate.Date, x.SlotNumber))
            .ToHashSet();

        var freeSlots = new List<(DateTime Date, int Slot, int Capacity)>();
        for (var date = course.StartDate.Date; date <= course.EndDate.Date; date = date.AddDays(1))
        {
            if (date.DayOfWeek is DayOfWeek.Friday or DayOfWeek.Saturday)
                continue;

            var capacity = date.DayOfWeek == DayOfWeek.Thursday ? course.ThursdaySlotCount : course.NormalDaySlotCount;
            for (var slot = 1; slot <= capacity; slot++)
            {
                if (!fixedSlots.Contains((date, slot)))
                    freeSlots.Add((date, slot, capacity));
            }
        }

        var placements = new List<(ScheduleEntry Entry, DateTime Date, int Slot, int Duration)>();
        var lessons = entries
            .Where(x => x.EntryType == ScheduleEntryType.Lesson && x.ClassGroupId == null)
            .OrderBy(x => x.EntryDate)
            .ThenBy(x => x.SlotNumber);

        var next = 0;
        foreach (var lesson in lessons)
        {
            var duration = DurationSlots(course, lesson);
            // The lesson takes the first free slot from which it has enough free slots in a row
            // on the same day.
            while (next < freeSlots.Count && !FitsAt(freeSlots, next, duration))
                next++;

            if (next >= freeSlots.Count)
            {
                return new ScheduleReflowResult
                {
                    Success = false,
                    Message = $"The lessons no longer fit before the course end date ({course.EndDate:dd/MM/yyyy}). Nothing was changed."
                };
            }

            placements.Add((lesson, freeSlots[next].Date, freeSlots[next].Slot, duration));
            next += duration;
        }

        var changed = 0;
        foreach (var (entry, date, slot, duration) in placements)
        {
            var window = BuildSlotWindow(course, slot, duration);
            if (entry.EntryDate == date && entry.SlotNumber == slot && entry.StartTime == window.Start && entry.EndTime == window.End)
                continue;

            entry.EntryDate = date;
            entry.SlotNumber = slot;
            entry.StartTime = window.Start;
            entry.EndTime = window.End;
            changed++;
        }

        await _dbContext.SaveChangesAsync();
        return new ScheduleReflowResult
        {
            Success = true,
            ChangedEntriesCount = changed,
            Message = $"Reflow completed: {changed} lesson(s) moved."
        };
    }

    private static bool FitsAt(List<(DateTime Date, int Slot, int Capacity)> freeSlots, int index, int duration)
    {
        var (date, slot, capacity) = freeSlots[index];
        if (slot + duration - 1 > capacity || index + duration > freeSlots.Count)
            return false;

        // The following free slots must be the next slots of the same day, with no fixed entry
        // between them.
        for (var i = 1; i < duration; i++)
        {
            if (freeSlots[index + i].Date != date || freeSlots[index + i].Slot != slot + i)
                return false;
        }

        return true;
    }

    /// <summary>
    /// The entry's length in slots: the fewest slots from its SlotNumber whose window, breaks
    /// included, reaches its EndTime; at least one, at most the longest day.
    /// </summary>
    private static int DurationSlots(CourseInstance course, ScheduleEntry entry)
    {
        var startSlot = Math.Max(1, entry.SlotNumber);
        var longestDay = Math.Max(course.NormalDaySlotCount, course.ThursdaySlotCount);
        var duration = 1;
        while (startSlot + duration <= longestDay && BuildSlotWindow(course, startSlot, duration).End < entry.EndTime)
            duration++;
        return duration;
    }

    /// <summary>
    /// The same walk as the weekly timetable page: slots from DayStartTime, a short break after
    /// each slot and a long break after LongBreakAfterSlot.
    /// </summary>
    private static (TimeSpan Start, TimeSpan End) BuildSlotWindow(CourseInstance course, int startSlot, int duration)
    {
        var current = course.DayStartTime;
        var start = current;
        for (var slot = 1; ; slot++)
        {
            var end = current.Add(TimeSpan.FromMinutes(course.LessonDurationMinutes));
            if (slot == startSlot)
                start = current;
            if (slot == startSlot + duration - 1)
                return (start, end);

            current = end.Add(TimeSpan.FromMinutes(course.ShortBreakMinutes));
            if (slot == course.LongBreakAfterSlot)
                current = current.Add(TimeSpan.FromMinutes(course.LongBreakMinutes));
        }
    }
}
