/*
 * Builds one course's timetable for a week from a list of lesson requests. Lessons with both a
 * fixed day and a fixed start slot are placed exactly where asked, and the remaining lessons are
 * given searched slots. Every placed entry joins a running list seeded with the request's existing
 * entries, so each later lesson is checked against all earlier ones. Placement search, conflict
 * detection and status marking all rely on one inclusive slot-overlap test, and each entry ends up
 * as Ok, Warning or Conflict. Only the generated entries are returned, sorted by day, slot and
 * title, with a summary message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalneRel.Application.Contracts.Timetables;

namespace ZalneRel.Application.Services;

public sealed class TimetableGenerationService
{
    public TimetableGenerationResult Generate(TimetableGenerationRequest request)
    {
        var result = new TimetableGenerationResult
        {
            WeekLabel = request.WeekLabel,
            Days = [.. request.Days],
            TimeSlots = [.. request.TimeSlots]
        };

        // With no lessons, the result still carries the week label, days and slots, but holds only
        // this message and no entries.
        if (request.Lessons.Count == 0)
        {
            result.Messages.Add("No active lessons found.");
            return result;
        }

        var generatedEntries = new List<TimetableEntryDto>();
        var allEntries = new List<TimetableEntryDto>();

        if (request.ExistingEntries.Count > 0)
        {
            allEntries.AddRange(request.ExistingEntries);
        }

        // A lesson counts as fixed only when the flag and both the day and the start slot are set.
        // A flagged lesson missing either value lands in the flexible group, whose filter is the
        // exact complement of this one.
        var fixedLessons = request.Lessons
            .Where(x => x.IsFixedPlacement && x.FixedDay.HasValue && x.FixedStartSlotIndex.HasValue)
            .ToList();

        var flexibleLessons = request.Lessons
            .Where(x => !x.IsFixedPlacement || !x.FixedDay.HasValue || !x.FixedStartSlotIndex.HasValue)
            .ToList();

        // Fixed lessons first
        foreach (var lesson in fixedLessons)
        {
            var day = lesson.FixedDay!.Value;
            var start = lesson.FixedStartSlotIndex!.Value;
            // Fixed lessons are placed without checking day capacity, and any clash is only
            // recorded by ApplyStatus against entries already in the list. So of two clashing
            // fixed lessons, only the later one is marked.
            var duration = Math.Max(1, lesson.DurationSlots);

            var entry = BuildEntry(request, lesson, day, start, duration);
            ApplyStatus(entry, allEntries, request);
            generatedEntries.Add(entry);
            allEntries.Add(entry);
        }

        // Flexible lessons
        foreach (var lesson in flexibleLessons)
        {
            // Placement falls through three tiers. First comes a slot free of course, instructor
            // and room clashes. Failing that, any slot where this course has nothing scheduled is
            // used and marked as a conflict. Failing that, slot 1 of the first request day is
            // used, also marked as a conflict.
            var placement = FindBestPlacement(request, lesson, allEntries);

            TimetableEntryDto entry;
            if (placement is not null)
            {
                entry = BuildEntry(request, lesson, placement.Value.day, placement.Value.startSlot, Math.Max(1, lesson.DurationSlots));
                ApplyStatus(entry, allEntries, request);
            }
            else
            {
                var fallback = FindFallbackPlacement(request, lesson, allEntries);
                if (fallback is not null)
                {
                    entry = BuildEntry(request, lesson, fallback.Value.day, fallback.Value.startSlot, Math.Max(1, lesson.DurationSlots));
                    entry.Status = TimetableEntryStatus.Conflict;
                    entry.IsConflict = true;
                    entry.ConflictDetails = "No conflict-free slot found. Lesson placed in fallback slot.";
                    entry.Notes = Append(entry.Notes, entry.ConflictDetails);
                }
                else
                {
                    entry = BuildEntry(request, lesson, request.Days.First(), 1, Math.Max(1, lesson.DurationSlots));
                    entry.Status = TimetableEntryStatus.Conflict;
                    entry.IsConflict = true;
                    entry.ConflictDetails = "Unable to place lesson because no slot is available in the current week.";
                    entry.Notes = Append(entry.Notes, entry.ConflictDetails);
                }
            }

            generatedEntries.Add(entry);
            allEntries.Add(entry);
        }

        // Existing entries are left out of the result; they only acted as obstacles during
        // placement.
        result.Entries = generatedEntries
            .OrderBy(x => x.Day)
            .ThenBy(x => x.StartSlotIndex)
            .ThenBy(x => x.LessonTitle)
            .ToList();

        result.Messages.Add($"Generation completed. OK: {result.OkCount}, Warnings: {result.WarningCount}, Conflicts: {result.ConflictCount}.");
        return result;
    }

    /// <summary>
    /// Scans the lesson's preferred days in their given order, or all request days if none are
    /// preferred, and returns the earliest start slot on the first day that fits. Days missing from
    /// the capacity map or with zero capacity are skipped. Starts run from 1 to capacity minus
    /// duration plus one. For example, capacity 8 and duration 3 give starts 1 to 6, the last
    /// covering slots 6 to 8. A lesson longer than the capacity gets no start on that day.
    /// </summary>
    private static (AcademicDay day, int startSlot)? FindBestPlacement(
        TimetableGenerationRequest request,
        TimetableLessonRequest lesson,
        List<TimetableEntryDto> allEntries)
    {
        var orderedDays = lesson.PreferredDays.Count > 0 ? lesson.PreferredDays : request.Days;

        foreach (var day in orderedDays)
        {
            var capacity = request.SlotCapacityByDay.TryGetValue(day, out var c) ? c : 0;
            if (capacity <= 0)
            {
                continue;
            }

            var duration = Math.Max(1, lesson.DurationSlots);
            var maxStart = capacity - duration + 1;

            for (var startSlot = 1; startSlot <= maxStart; startSlot++)
            {
                if (CanPlaceWithoutConflicts(day, startSlot, duration, lesson, allEntries))
                {
                    return (day, startSlot);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Runs the same scan over all request days in order, but only requires that no entry of the
    /// request's course overlaps the whole span. Instructor and room are ignored, which is why the
    /// caller marks whatever this returns as a conflict.
    /// </summary>
    private static (AcademicDay day, int startSlot)? FindFallbackPlacement(
        TimetableGenerationRequest request,
        TimetableLessonRequest lesson,
        List<TimetableEntryDto> allEntries)
    {
        foreach (var day in request.Days)
        {
            var capacity = request.SlotCapacityByDay.TryGetValue(day, out var c) ? c : 0;
            if (capacity <= 0)
            {
                continue;
            }

            var duration = Math.Max(1, lesson.DurationSlots);
            var maxStart = capacity - duration + 1;

            for (var startSlot = 1; startSlot <= maxStart; startSlot++)
            {
                if (IsCourseSlotFree(day, startSlot, duration, request.CourseId, allEntries))
                {
                    return (day, startSlot);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Checks each slot of the span against every entry on that day for a matching course code,
    /// instructor or room, ignoring case. A blank instructor or room on the lesson skips that
    /// check, and any single clash rejects the start. Here the course is matched by code, while the
    /// fallback and status checks match it by id.
    /// </summary>
    private static bool CanPlaceWithoutConflicts(
        AcademicDay day,
        int startSlot,
        int duration,
        TimetableLessonRequest lesson,
        List<TimetableEntryDto> allEntries)
    {
        for (var i = 0; i < duration; i++)
        {
            var slot = startSlot + i;

            var sameCourseConflict = allEntries.Any(x =>
                x.Day == day &&
                Overlaps(slot, 1, x.StartSlotIndex, x.DurationSlots) &&
                string.Equals(x.CourseCode, lesson.CourseCode, StringComparison.OrdinalIgnoreCase));
            if (sameCourseConflict)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(lesson.InstructorName))
            {
                var instructorConflict = allEntries.Any(x =>
                    x.Day == day &&
                    Overlaps(slot, 1, x.StartSlotIndex, x.DurationSlots) &&
                    string.Equals(x.InstructorName, lesson.InstructorName, StringComparison.OrdinalIgnoreCase));

                if (instructorConflict)
                {
                    return false;
                }
            }

            if (!string.IsNullOrWhiteSpace(lesson.RoomName))
            {
                var roomConflict = allEntries.Any(x =>
                    x.Day == day &&
                    Overlaps(slot, 1, x.StartSlotIndex, x.DurationSlots) &&
                    string.Equals(x.RoomName, lesson.RoomName, StringComparison.OrdinalIgnoreCase));

                if (roomConflict)
                {
                    return false;
                }
            }
        }

        return true;
    }

    private static bool IsCourseSlotFree(
        AcademicDay day,
        int startSlot,
        int duration,
        Guid courseId,
        List<TimetableEntryDto> allEntries)
    {
        return !allEntries.Any(x =>
            x.CourseId == courseId &&
            x.Day == day &&
            Overlaps(startSlot, duration, x.StartSlotIndex, x.DurationSlots));
    }

    /// <summary>
    /// Sets the final status from conflicts with entries already in the list. Any conflict makes
    /// the entry Conflict with the joined messages. Otherwise, a blank instructor or room gives
    /// Warning, and only a fully resourced, clash-free entry stays Ok. The details text is also
    /// appended to the notes.
    /// </summary>
    private static void ApplyStatus(
        TimetableEntryDto entry,
        List<TimetableEntryDto> allEntries,
        TimetableGenerationRequest request)
    {
        var conflicts = FindConflicts(entry, allEntries);

        if (conflicts.Count == 0)
        {
            if (string.IsNullOrWhiteSpace(entry.InstructorName) || string.IsNullOrWhiteSpace(entry.RoomName))
            {
                entry.Status = TimetableEntryStatus.Warning;
                entry.ConflictDetails = "Entry generated but some default resources are missing.";
                entry.Notes = Append(entry.Notes, entry.ConflictDetails);
            }
            else
            {
                entry.Status = TimetableEntryStatus.Ok;
            }
        }
        else
        {
            entry.Status = TimetableEntryStatus.Conflict;
            entry.IsConflict = true;
            entry.ConflictDetails = string.Join(" | ", conflicts);
            entry.Notes = Append(entry.Notes, entry.ConflictDetails);
        }
    }

    /// <summary>
    /// Skips the entry itself by id, then adds a message for each overlapping same-day entry that
    /// shares the course id, instructor or room; blank names on this entry never match. Duplicates
    /// are removed case-insensitively, so two clashes in the same room yield one room message.
    /// </summary>
    private static List<string> FindConflicts(TimetableEntryDto entry, List<TimetableEntryDto> allEntries)
    {
        var conflicts = new List<string>();

        foreach (var other in allEntries)
        {
            if (other.Id == entry.Id)
            {
                continue;
            }

            if (other.Day != entry.Day)
            {
                continue;
            }

            if (!Overlaps(entry.StartSlotIndex, entry.DurationSlots, other.StartSlotIndex, other.DurationSlots))
            {
                continue;
            }

            if (other.CourseId == entry.CourseId)
            {
                conflicts.Add("Course double booking detected.");
            }

            if (!string.IsNullOrWhiteSpace(entry.InstructorName) &&
                string.Equals(other.InstructorName, entry.InstructorName, StringComparison.OrdinalIgnoreCase))
            {
                conflicts.Add($"Instructor conflict: {entry.InstructorName}");
            }

            if (!string.IsNullOrWhiteSpace(entry.RoomName) &&
                string.Equals(other.RoomName, entry.RoomName, StringComparison.OrdinalIgnoreCase))
            {
                conflicts.Add($"Room conflict: {entry.RoomName}");
            }
        }

        return conflicts.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Gives every entry a fresh id, which FindConflicts relies on to skip only the entry itself.
    /// The course id always comes from the request, while the code and name come from the lesson,
    /// and the course name also fills the subject name.
    /// </summary>
    private static TimetableEntryDto BuildEntry(
        TimetableGenerationRequest request,
        TimetableLessonRequest lesson,
        AcademicDay day,
        int startSlot,
        int duration)
    {
        return new TimetableEntryDto
        {
            Id = Guid.NewGuid(),
            CourseId = request.CourseId,
            CourseCode = lesson.CourseCode,
            CourseName = lesson.CourseName,
            Day = day,
            StartSlotIndex = startSlot,
            DurationSlots = duration,
            SubjectName = lesson.CourseName,
            LessonTitle = lesson.LessonTitle,
            InstructorName = lesson.InstructorName,
            RoomName = lesson.RoomName,
            ClassGroups = lesson.ClassGroups.ToArray(),
            Status = TimetableEntryStatus.Ok
        };
    }

    /// <summary>
    /// Treats both spans as inclusive slot ranges, counting durations below 1 as 1. For example,
    /// start 3 with duration 2 covers slots 3 to 4, so it overlaps start 4 with duration 1 but not
    /// start 5.
    /// </summary>
    private static bool Overlaps(int start1, int duration1, int start2, int duration2)
    {
        var end1 = start1 + Math.Max(1, duration1) - 1;
        var end2 = start2 + Math.Max(1, duration2) - 1;
        return start1 <= end2 && start2 <= end1;
    }

    /// <summary>
    /// Joins notes with a line break, ignoring blank new text and replacing blank existing text.
    /// </summary>
    private static string Append(string existing, string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return existing;
        }

        if (string.IsNullOrWhiteSpace(existing))
        {
            return text;
        }

        return existing + Environment.NewLine + text;
    }
}
