/*
 * Turns timetable assignment rows into one workload summary per instructor and sorts them by total
 * hours, then lesson count, both descending, then by name. A null sequence and rows that are null
 * or have a blank instructor name are dropped. Instructors are grouped by trimmed name with case
 * kept, while courses, rooms and days are counted ignoring case. Hours per row come from
 * CalculateHours, and slots are distinct pairs of Normalize-d day and slot number.
 */
using ZalneRel.Application.Models;
using ZalneRel.Application.Services;

namespace ZalneRel.Infrastructure.Services
{
    public sealed class InstructorWorkloadAnalysisService : IInstructorWorkloadAnalysisService
    {
        public IReadOnlyList<InstructorWorkloadItem> Analyze(
            IEnumerable<TimetableAssignmentAnalysisItem>? items)
        {
            // Filtered once into a list, so each group below works from rows that already have an
            // instructor name.
            var safeItems = (items ?? Enumerable.Empty<TimetableAssignmentAnalysisItem>())
                .Where(x => x is not null && !string.IsNullOrWhiteSpace(x.InstructorName))
                .ToList();

            return safeItems
                .GroupBy(x => x.InstructorName.Trim())
                .Select(group =>
                {
                    // Copied to a list because the group is enumerated many times below.
                    var groupItems = group.ToList();

                    // Days are grouped as DistinctTeachingDays counts them, trimmed and ignoring
                    // case. Ties go to the alphabetically first day name.
                    var busiestDay = groupItems
                        .GroupBy(x => x.DayName.Trim(), StringComparer.OrdinalIgnoreCase)
                        .Select(g => new
                        {
                            DayName = g.Key,
                            LessonCount = g.Count()
                        })
                        .OrderByDescending(x => x.LessonCount)
                        .ThenBy(x => x.DayName)
                        .FirstOrDefault();

                    // Rows without both times add 0 hours but still count toward TotalLessons.
                    var totalHours = groupItems.Sum(CalculateHours);

                    // Min over nullable values returns null when no row has a start time, so
                    // EarliestStart is null rather than throwing; the same holds for LatestEnd.
                    var earliestStart = groupItems
                        .Where(x => x.StartTime.HasValue)
                        .Select(x => x.StartTime)
                        .Min();

                    var latestEnd = groupItems
                        .Where(x => x.EndTime.HasValue)
                        .Select(x => x.EndTime)
                        .Max();

                    // For TotalSlots, rows on "Mon" slot 1, "mon " slot 1 and "Tue" slot 1 give 2
                    // slots from 3 lessons, because the anonymous keys compare by value after
                    // Normalize.
                    return new InstructorWorkloadItem
                    {
                        InstructorName = group.Key,
                        TotalLessons = groupItems.Count,

                        DistinctCourses = groupItems
                            .Where(x => !string.IsNullOrWhiteSpace(x.CourseName))
                            .Select(x => x.CourseName.Trim())
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .Count(),

                        DistinctRooms = groupItems
                            .Where(x => !string.IsNullOrWhiteSpace(x.RoomName))
                            .Select(x => x.RoomName.Trim())
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .Count(),

                        DistinctTeachingDays = groupItems
                            .Where(x => !string.IsNullOrWhiteSpace(x.DayName))
                            .Select(x => x.DayName.Trim())
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .Count(),

                        TotalHours = totalHours,

                        TotalSlots = groupItems
                            .Select(x => new
                            {
                                Day = Normalize(x.DayName),
                                Slot = x.SlotNumber
                            })
                            .Distinct()
                            .Count(),

                        BusiestDayName = busiestDay?.DayName ?? string.Empty,
                        BusiestDayLessons = busiestDay?.LessonCount ?? 0,
                        EarliestStart = earliestStart,
                        LatestEnd = latestEnd
                    };
                })
                .OrderByDescending(x => x.TotalHours)
                .ThenByDescending(x => x.TotalLessons)
                .ThenBy(x => x.InstructorName)
                .ToList();
        }

        /// <summary>
        /// Rows from 09:00 to 10:30 give 1.5 hours; a missing start or end gives 0.
        /// </summary>
        private static double CalculateHours(TimetableAssignmentAnalysisItem item)
        {
            if (!item.StartTime.HasValue || !item.EndTime.HasValue)
            {
                return 0;
            }

            var duration = item.EndTime.Value - item.StartTime.Value;
            // An end before the start gives 0 instead of a negative count; equal times give 0
            // through TotalHours.
            if (duration.TotalMinutes < 0)
            {
                return 0;
            }

            return duration.TotalHours;
        }

        /// <summary>
        /// Null becomes an empty string, so rows with no day name share one slot key per slot
        /// number.
        /// </summary>
        private static string Normalize(string? value)
        {
            return value?.Trim().ToUpperInvariant() ?? string.Empty;
        }
    }
}
