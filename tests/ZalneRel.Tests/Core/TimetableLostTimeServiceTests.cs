/*
 * Drives TimetableLostTimeService.MarkLostTimeAsync over a two-entry Monday timetable, with slots
 * 1 and 2 of one course. It checks how the service changes the passed entry list and which counts
 * and warnings its result carries. Each test calls Entries for a fresh list, because the service
 * changes statuses in that list and adds recovery entries to it. Request wraps one chosen entry
 * with a recovery mode.
 */
using ZalneRel.Application.Contracts.Timetables;
using ZalneRel.Application.Services;

namespace ZalneRel.Tests.Core;

public class TimetableLostTimeServiceTests
{
    /// <summary>
    /// Both entries carry this one id, so they belong to the same course.
    /// </summary>
    private static readonly Guid CourseId = Guid.NewGuid();

    private static List<TimetableEntryDto> Entries() =>
    [
        new() { Id = Guid.NewGuid(), CourseId = CourseId, Day = AcademicDay.Monday, StartSlotIndex = 1, LessonTitle = "A", Status = TimetableEntryStatus.Ok },
        new() { Id = Guid.NewGuid(), CourseId = CourseId, Day = AcademicDay.Monday, StartSlotIndex = 2, LessonTitle = "B", Status = TimetableEntryStatus.Ok }
    ];

    private static MarkLostTimeRequestDto Request(TimetableEntryDto entry, LostTimeRecoveryMode mode) => new()
    {
        SelectedEntries = [new LostTimeSelectedEntryDto { TimetableEntryId = entry.Id }],
        RecoveryMode = mode
    };

    [Fact]
    public async Task MarkLostTime_FlaggedForRecovery_PlansRecoveryInNextFreeSlot()
    {
        var entries = Entries();

        // Entry A in slot 1 is lost and slot 2 is taken by B, so the first free slot the
        // assertions expect is Monday slot 3. The recovery entry is expected to be added to this
        // same list.
        var result = await new TimetableLostTimeService().MarkLostTimeAsync(Request(entries[0], LostTimeRecoveryMode.FlaggedForRecovery), entries);

        Assert.True(result.Success);
        Assert.Equal(TimetableEntryStatus.Lost, entries[0].Status);
        var recovery = entries.Single(x => x.Status == TimetableEntryStatus.RecoveryPlanned);
        Assert.Equal((AcademicDay.Monday, 3), (recovery.Day, recovery.StartSlotIndex));
        Assert.Equal(entries[0].Id, recovery.OriginLostEntryId);
        Assert.Equal(1, result.RecoveryPlannedCount);
    }

    [Fact]
    public async Task MarkLostTime_DialogsNoAutomaticRecovery_PlansNone()
    {
        var entries = Entries();

        // NoAutoRecovery marks B lost but adds no entry to the list, so the count stays at 2. The
        // result counts B as manual rather than planned.
        var result = await new TimetableLostTimeService().MarkLostTimeAsync(Request(entries[1], LostTimeRecoveryMode.NoAutoRecovery), entries);

        Assert.Equal(2, entries.Count);
        Assert.Equal(TimetableEntryStatus.Lost, entries[1].Status);
        Assert.Equal((1, 1, 0), (result.MarkedAsLostCount, result.ManualCount, result.RecoveryPlannedCount));
    }

    [Fact]
    public async Task MarkLostTime_EmptySelectionOrAlreadyLost_IsRefused()
    {
        var entries = Entries();
        var service = new TimetableLostTimeService();

        // A request with no selected entries is refused as a whole, with a message rather than a
        // warning.
        var empty = await service.MarkLostTimeAsync(new MarkLostTimeRequestDto(), entries);
        // Setting A to Lost by hand turns the next request into a duplicate. That request returns
        // one warning naming the entry's title and marks nothing.
        entries[0].Status = TimetableEntryStatus.Lost;
        var again = await service.MarkLostTimeAsync(Request(entries[0], LostTimeRecoveryMode.FlaggedForRecovery), entries);

        Assert.False(empty.Success);
        Assert.Equal("No entries selected.", empty.Message);
        Assert.Equal("Entry A already lost.", Assert.Single(again.Warnings));
        Assert.Equal(0, again.MarkedAsLostCount);
    }

    [Fact]
    public async Task MarkLostTime_OnADayAfterThursday_LeavesTheRecoveryToTheUser()
    {
        var entries = Entries();
        // On Friday the flagged recovery finds no slot, so it falls back to a manual count plus a
        // warning.
        entries[0].Day = AcademicDay.Friday;

        var result = await new TimetableLostTimeService().MarkLostTimeAsync(Request(entries[0], LostTimeRecoveryMode.FlaggedForRecovery), entries);

        Assert.Equal((1, 1, 0), (result.MarkedAsLostCount, result.ManualCount, result.RecoveryPlannedCount));
        Assert.Equal("No recovery slot available for A", Assert.Single(result.Warnings));
    }
}
