/*
 * Marks selected timetable entries as lost and, unless only manual recovery is requested,
 * schedules a recovery copy of each in the next slot where that course has nothing starting. It
 * changes the caller's entry list in place: lost entries get a new status and notes, and recovery
 * entries are appended. Because of this, later selections in the same call see earlier recoveries
 * as occupied. Counts, ids and warnings come back in an already completed task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalneRel.Application.Contracts.Timetables;
using ZalneRel.Application.Interfaces;

namespace ZalneRel.Application.Services;

public sealed class TimetableLostTimeService : ITimetableLostTimeService
{
    public Task<LostTimeOperationResultDto> MarkLostTimeAsync(
        MarkLostTimeRequestDto request,
        IList<TimetableEntryDto> entries,
        CancellationToken cancellationToken = default)
    {
        // An empty selection fails outright; otherwise the result reports success even when every
        // selection only produced warnings.
        if (request.SelectedEntries.Count == 0)
        {
            return Task.FromResult(new LostTimeOperationResultDto
            {
                Success = false,
                Message = "No entries selected."
            });
        }

        var warnings = new List<string>();
        var lostIds = new List<Guid>();
        var recoveryIds = new List<Guid>();
        var manualCount = 0;
        var recoveryCount = 0;

        // All entries marked in one call share the same UTC timestamp, formatted to the minute.
        var now = DateTime.UtcNow;
        var stamp = now.ToString("yyyy-MM-dd HH:mm");

        foreach (var selected in request.SelectedEntries)
        {
            var entry = entries.FirstOrDefault(x => x.Id == selected.TimetableEntryId);
            if (entry is null)
            {
                warnings.Add($"Entry {selected.TimetableEntryId} not found.");
                continue;
            }

            // Already lost entries are skipped with a warning, which also covers the same id being
            // selected twice in one call.
            if (entry.Status == TimetableEntryStatus.Lost)
            {
                warnings.Add($"Entry {entry.LessonTitle} already lost.");
                continue;
            }

            entry.Status = TimetableEntryStatus.Lost;
            entry.Notes = Append(entry.Notes, $"[LOST TIME] {stamp}");
            lostIds.Add(entry.Id);

            if (request.RecoveryMode == LostTimeRecoveryMode.ManualOnly)
            {
                manualCount++;
                continue;
            }

            // When no slot is found, the entry stays lost and is counted as manual instead of
            // recovered.
            var nextSlot = FindNextSlot(entry, entries);
            if (nextSlot is null)
            {
                warnings.Add($"No recovery slot available for {entry.LessonTitle}");
                manualCount++;
                continue;
            }

            // The copy keeps the lost entry's course, duration, instructor, room and groups, and
            // points back to it through OriginLostEntryId.
            var recoveryEntry = new TimetableEntryDto
            {
                Id = Guid.NewGuid(),
                CourseId = entry.CourseId,
                CourseCode = entry.CourseCode,
                CourseName = entry.CourseName,
                Day = nextSlot.Value.day,
                StartSlotIndex = nextSlot.Value.startSlot,
                DurationSlots = entry.DurationSlots,
                SubjectName = entry.SubjectName,
                LessonTitle = entry.LessonTitle,
                InstructorName = entry.InstructorName,
                RoomName = entry.RoomName,
                ClassGroups = entry.ClassGroups.ToArray(),
                Status = TimetableEntryStatus.RecoveryPlanned,
                OriginLostEntryId = entry.Id
            };

            entries.Add(recoveryEntry);
            recoveryIds.Add(recoveryEntry.Id);
            recoveryCount++;
        }

        return Task.FromResult(new LostTimeOperationResultDto
        {
            Success = true,
            MarkedAsLostCount = lostIds.Count,
            RecoveryPlannedCount = recoveryCount,
            ManualCount = manualCount,
            LostEntryIds = lostIds,
            RecoveryEntryIds = recoveryIds,
            Warnings = warnings
        });
    }

    /// <summary>
    /// Walks Sunday to Thursday from the source's day onward, trying slots 1 to 16 on each day but
    /// starting just after the source slot on its own day. It returns the first slot where no entry
    /// of the same course starts exactly there. For example, a Tuesday entry at slot 15 tries
    /// Tuesday slot 16 and then Wednesday from slot 1, while a Thursday entry at slot 16 gets null.
    /// </summary>
    private static (AcademicDay day, int startSlot)? FindNextSlot(
        TimetableEntryDto source,
        IList<TimetableEntryDto> entries)
    {
        var dayOrder = new[]
        {
            AcademicDay.Sunday,
            AcademicDay.Monday,
            AcademicDay.Tuesday,
            AcademicDay.Wednesday,
            AcademicDay.Thursday
        };

        // A day not in the list, Friday or Saturday, comes after Thursday, so no day of the week
        // is left for the recovery.
        var sourceDayIndex = Array.IndexOf(dayOrder, source.Day);
        if (sourceDayIndex < 0)
            return null;
        var maxSlot = 16;

        for (var dayIndex = sourceDayIndex; dayIndex < dayOrder.Length; dayIndex++)
        {
            var day = dayOrder[dayIndex];
            var startCandidate = dayIndex == sourceDayIndex ? source.StartSlotIndex + 1 : 1;

            for (var slot = startCandidate; slot <= maxSlot; slot++)
            {
                var occupied = entries.Any(e =>
                    e.Day == day &&
                    e.StartSlotIndex == slot &&
                    e.CourseId == source.CourseId);

                if (!occupied)
                {
                    return (day, slot);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Joins with a line break, or returns the new text alone when the existing notes are blank.
    /// </summary>
    private static string Append(string existing, string text)
    {
        if (string.IsNullOrWhiteSpace(existing))
        {
            return text;
        }

        return existing + Environment.NewLine + text;
    }
}
