/*
 * Finds schedule clashes. It loads lesson entries, groups them by calendar date and slot number,
 * and flags any instructor or preferred room that is tied to lessons of more than one course
 * instance in the same slot. Each clashing resource in a slot yields one view model, with course
 * names resolved through in-memory lookups. GetConflictsForCourseAsync runs the full scan and then
 * filters the result. Both methods can read through a caller's context or through a context made
 * by the factory.
 */
using ZalneRel.Domain.Entities;
using ZalneRel.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace ZalneRel.App.Services;

/// <summary>Чистый сервис обнаружения конфликтов instructor/room в расписании. Не имеет зависимостей от WPF и MainWindow.</summary>
public sealed class ConflictDetectionService
{
    /// <summary>
    /// Used only when the caller passes no context.
    /// </summary>
    private readonly IDbContextFactory<ZalneRelDbContext> _dbContextFactory;

    public ConflictDetectionService(IDbContextFactory<ZalneRelDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    /// <summary>
    /// Reads through the given context when there is one, so a caller sees its own uncommitted
    /// changes inside its transaction.
    /// </summary>
    public async Task<List<ScheduleConflictViewModel>> GetConflictsAsync(ZalneRelDbContext? callerContext = null)
    {
        // Otherwise a fresh context per call keeps this safe to run alongside other callers of
        // the factory.
        await using var ownContext = callerContext is null ? await _dbContextFactory.CreateDbContextAsync().ConfigureAwait(false) : null;
        // When the caller passes a context, ownContext is null, so "await using" disposes nothing
        // and the caller's context stays open.
        var dbContext = callerContext ?? ownContext!;

        // Only Lesson entries that have a definition take part; no other entry type can produce a
        // conflict.
        var entries = await dbContext.ScheduleEntries
            .Where(x => x.EntryType == ScheduleEntryType.Lesson && x.LessonDefinitionId != null)
            .ToListAsync()
            .ConfigureAwait(false);

        // Returning early skips the three lookup queries.
        if (entries.Count == 0)
            return new List<ScheduleConflictViewModel>();

        var courseLookup = await dbContext.CourseInstances
            .ToDictionaryAsync(x => x.CourseInstanceId, x => x.CourseName)
            .ConfigureAwait(false);

        // Distinct ids keep each definition to one entry in the Contains filter.
        var lessonIds = entries
            .Where(x => x.LessonDefinitionId != null)
            .Select(x => x.LessonDefinitionId!.Value)
            .Distinct()
            .ToList();

        // Include loads PreferredRoom, which BuildRoomConflicts needs to be non-null both to group
        // an entry and to read the room name.
        var lessons = await dbContext.LessonDefinitions
            .Include(x => x.PreferredRoom)
            .Where(x => lessonIds.Contains(x.LessonDefinitionId))
            .ToListAsync()
            .ConfigureAwait(false);

        var lessonLookup = lessons.ToDictionary(x => x.LessonDefinitionId);

        var instructorLookup = await dbContext.Instructors
            .ToDictionaryAsync(x => x.InstructorId, x => x.Name)
            .ConfigureAwait(false);

        var conflicts = new List<ScheduleConflictViewModel>();

        // The key drops the time of day. For example, entries at 09:00 and at 14:00 on the same
        // date, both in slot 2, fall into one group.
        foreach (var slotGroup in entries.GroupBy(x => new { Date = x.EntryDate.Date, x.SlotNumber }).ToList())
        {
            var lessonEntries = slotGroup
                .Where(x => x.LessonDefinitionId != null)
                .Select(x =>
                {
                    // An entry whose definition was not found gets a null Lesson and is filtered
                    // out just below.
                    return new ConflictEntryContext
                    {
                        ScheduleEntry = x,
                        Lesson = lessonLookup.TryGetValue(x.LessonDefinitionId!.Value, out var l) ? l : null
                    };
                })
                .Where(x => x.Lesson != null)
                .ToList();

            // Both builders see the same entries, so one slot can report an instructor conflict
            // and a room conflict at once.
            conflicts.AddRange(BuildInstructorConflicts(slotGroup.Key.Date, slotGroup.Key.SlotNumber, lessonEntries, courseLookup, instructorLookup));
            conflicts.AddRange(BuildRoomConflicts(slotGroup.Key.Date, slotGroup.Key.SlotNumber, lessonEntries, courseLookup));
        }

        // Results are ordered by date, then slot, then type, so "Instructor" comes before "Room",
        // then by resource name.
        return conflicts
            .OrderBy(x => x.EntryDate)
            .ThenBy(x => x.SlotNumber)
            .ThenBy(x => x.ConflictType)
            .ThenBy(x => x.ResourceName)
            .ToList();
    }

    /// <summary>
    /// The whole schedule is rescanned on every call. A conflict is kept when any of its course
    /// instances is the requested one.
    /// </summary>
    public async Task<List<ScheduleConflictViewModel>> GetConflictsForCourseAsync(Guid courseInstanceId, ZalneRelDbContext? callerContext = null)
    {
        var conflicts = await GetConflictsAsync(callerContext).ConfigureAwait(false);
        return conflicts
            .Where(x => x.CourseInstanceIds.Contains(courseInstanceId))
            .OrderBy(x => x.EntryDate)
            .ThenBy(x => x.SlotNumber)
            .ThenBy(x => x.ConflictType)
            .ToList();
    }

    private static List<ScheduleConflictViewModel> BuildInstructorConflicts(
        DateTime entryDate,
        int slotNumber,
        List<ConflictEntryContext> lessonEntries,
        Dictionary<Guid, string> courseLookup,
        Dictionary<Guid, string> instructorLookup)
    {
        var conflicts = new List<ScheduleConflictViewModel>();

        // A conflict needs at least two distinct course instances. For example, one instructor on
        // two entries of course X in a slot is not flagged, but entries of X and Y give one
        // conflict.
        var grouped = lessonEntries
            .Where(x => x.Lesson!.InstructorId != null)
            .GroupBy(x => x.Lesson!.InstructorId!.Value)
            .Where(x => x.Select(y => y.ScheduleEntry!.CourseInstanceId).Distinct().Count() > 1)
            .ToList();

        foreach (var group in grouped)
        {
            // An instructor id missing from the table still reports a conflict, under a fallback
            // name.
            var instructorName = instructorLookup.TryGetValue(group.Key, out var n) ? n : "Unknown Instructor";
            // Courses missing from the lookup appear as their Guid text. Names are de-duplicated
            // and sorted alphabetically.
            var courseNames = group
                .Select(x => courseLookup.TryGetValue(x.ScheduleEntry!.CourseInstanceId, out var c) ? c : x.ScheduleEntry.CourseInstanceId.ToString())
                .Distinct()
                .OrderBy(x => x)
                .ToList();
            // Ids keep their order of first appearance, so they do not line up position by
            // position with the sorted CourseNames.
            var instanceIds = group.Select(x => x.ScheduleEntry!.CourseInstanceId).Distinct().ToList();

            conflicts.Add(new ScheduleConflictViewModel
            {
                ConflictType = "Instructor",
                ResourceName = instructorName,
                EntryDate = entryDate,
                SlotNumber = slotNumber,
                CourseNames = courseNames,
                CourseInstanceIds = instanceIds,
                Details = $"Instructor '{instructorName}' is assigned to multiple courses in the same slot."
            });
        }

        return conflicts;
    }

    private static List<ScheduleConflictViewModel> BuildRoomConflicts(
        DateTime entryDate,
        int slotNumber,
        List<ConflictEntryContext> lessonEntries,
        Dictionary<Guid, string> courseLookup)
    {
        var conflicts = new List<ScheduleConflictViewModel>();

        // An entry whose room id is set but whose room is not loaded is left out of room checks.
        var grouped = lessonEntries
            .Where(x => x.Lesson!.PreferredRoomId != null && x.Lesson.PreferredRoom != null)
            .GroupBy(x => x.Lesson!.PreferredRoomId!.Value)
            .Where(x => x.Select(y => y.ScheduleEntry!.CourseInstanceId).Distinct().Count() > 1)
            .ToList();

        foreach (var group in grouped)
        {
            // Every entry in the group shares one room id, so the first one gives the name.
            var roomName = group.First().Lesson!.PreferredRoom!.Name;
            var courseNames = group
                .Select(x => courseLookup.TryGetValue(x.ScheduleEntry!.CourseInstanceId, out var c) ? c : x.ScheduleEntry.CourseInstanceId.ToString())
                .Distinct()
                .OrderBy(x => x)
                .ToList();
            var instanceIds = group.Select(x => x.ScheduleEntry!.CourseInstanceId).Distinct().ToList();

            conflicts.Add(new ScheduleConflictViewModel
            {
                ConflictType = "Room",
                ResourceName = roomName,
                EntryDate = entryDate,
                SlotNumber = slotNumber,
                CourseNames = courseNames,
                CourseInstanceIds = instanceIds,
                Details = $"Room '{roomName}' is assigned to multiple courses in the same slot."
            });
        }

        return conflicts;
    }

    /// <summary>
    /// Pairs a schedule entry with its resolved lesson definition. Once the filter in
    /// GetConflictsAsync has run, Lesson is non-null.
    /// </summary>
    private sealed class ConflictEntryContext
    {
        public ScheduleEntry? ScheduleEntry { get; set; }
        public LessonDefinition? Lesson { get; set; }
    }
}

/// <summary>ViewModel для отображения конфликта расписания. Не имеет зависимостей от UI.</summary>
public sealed class ScheduleConflictViewModel
{
    /// <summary>
    /// The builders here set this to "Instructor" or "Room".
    /// </summary>
    public string ConflictType { get; set; } = string.Empty;
    public string ResourceName { get; set; } = string.Empty;
    public DateTime EntryDate { get; set; }
    public int SlotNumber { get; set; }
    /// <summary>
    /// Sorted alphabetically, not in the same order as CourseInstanceIds.
    /// </summary>
    public List<string> CourseNames { get; set; } = new();
    public List<Guid> CourseInstanceIds { get; set; } = new();
    public string Details { get; set; } = string.Empty;
}
