/*
 * Runs TimetableGenerationService on one course's week of two days, Sunday then Monday, with two
 * slots each, four slots in all. Lessons default to instructor Smith in Room A. The tests check
 * placement order, clashes with another course's entries, a missing room, a full week and an empty
 * request.
 */
using ZalneRel.Application.Contracts.Timetables;
using ZalneRel.Application.Services;

namespace ZalneRel.Tests.Core;

public class TimetableGenerationServiceTests
{
    /// <summary>
    /// One id serves every test in the class and is made once per run.
    /// </summary>
    private static readonly Guid CourseId = Guid.NewGuid();

    private static TimetableGenerationRequest Week(params TimetableLessonRequest[] lessons) => new()
    {
        CourseId = CourseId,
        WeekLabel = "Week 1",
        Days = [AcademicDay.Sunday, AcademicDay.Monday],
        SlotCapacityByDay = new() { [AcademicDay.Sunday] = 2, [AcademicDay.Monday] = 2 },
        Lessons = [.. lessons]
    };

    private static TimetableLessonRequest Lesson(string title, string instructor = "Smith", string room = "Room A") =>
        new() { CourseCode = "C1", LessonTitle = title, InstructorName = instructor, RoomName = room };

    [Fact]
    public void Generate_PlacesLessonsWithoutClashes_AsOkWithSummary()
    {
        // Both lessons go to Sunday, slots 1 and 2, so the first day fills before Monday; the
        // single message is the summary of counts.
        var result = new TimetableGenerationService().Generate(Week(Lesson("A"), Lesson("B")));

        Assert.Equal(2, result.OkCount);
        Assert.Equal(new[] { 1, 2 }, result.Entries.Select(x => x.StartSlotIndex));
        Assert.All(result.Entries, x => Assert.Equal(AcademicDay.Sunday, x.Day));
        Assert.Equal("Generation completed. OK: 2, Warnings: 0, Conflicts: 0.", Assert.Single(result.Messages));
    }

    [Fact]
    public void Generate_FixedLessonsOnAnInstructorOrRoomClash_AreConflicts()
    {
        var other = Guid.NewGuid();
        // Both lessons are fixed on Monday. Lesson A's slot 1 meets another course's entry with
        // instructor "smith", and the expected detail uses the lesson's spelling "Smith", so names
        // match regardless of case. Lesson B's slot 2 meets that course in Room A.
        var request = Week(
            new TimetableLessonRequest { CourseCode = "C1", LessonTitle = "A", InstructorName = "Smith", RoomName = "Room B", IsFixedPlacement = true, FixedDay = AcademicDay.Monday, FixedStartSlotIndex = 1 },
            new TimetableLessonRequest { CourseCode = "C1", LessonTitle = "B", InstructorName = "Brown", RoomName = "Room A", IsFixedPlacement = true, FixedDay = AcademicDay.Monday, FixedStartSlotIndex = 2 });
        request.ExistingEntries =
        [
            new() { CourseId = other, CourseCode = "C2", Day = AcademicDay.Monday, StartSlotIndex = 1, InstructorName = "smith", RoomName = "Room X" },
            new() { CourseId = other, CourseCode = "C2", Day = AcademicDay.Monday, StartSlotIndex = 2, InstructorName = "Clark", RoomName = "Room A" }
        ];

        var result = new TimetableGenerationService().Generate(request);

        Assert.Equal(2, result.ConflictCount);
        Assert.Equal("Instructor conflict: Smith", result.Entries.Single(x => x.LessonTitle == "A").ConflictDetails);
        Assert.Equal("Room conflict: Room A", result.Entries.Single(x => x.LessonTitle == "B").ConflictDetails);
    }

    [Fact]
    public void Generate_LessonWithoutRoom_IsWarning()
    {
        // An empty room name gives a Warning status, not a conflict.
        var result = new TimetableGenerationService().Generate(Week(Lesson("A", room: "")));

        var entry = Assert.Single(result.Entries);
        Assert.Equal(TimetableEntryStatus.Warning, entry.Status);
        Assert.Equal(1, result.WarningCount);
    }

    [Fact]
    public void Generate_FullWeek_PlacesTheRestInAFallbackConflict()
    {
        // Five lessons for four slots: A to D fill Sunday and Monday, and E is still entered, as a
        // conflict with the no-slot message.
        var result = new TimetableGenerationService().Generate(
            Week(Lesson("A"), Lesson("B"), Lesson("C"), Lesson("D"), Lesson("E")));

        var last = result.Entries.Single(x => x.LessonTitle == "E");
        Assert.Equal(TimetableEntryStatus.Conflict, last.Status);
        Assert.Equal("Unable to place lesson because no slot is available in the current week.", last.ConflictDetails);
    }

    [Fact]
    public void Generate_NoLessons_GivesOnlyTheMessage()
    {
        // No lessons give no entries and only the no-lessons message, without the summary line.
        var result = new TimetableGenerationService().Generate(Week());

        Assert.Empty(result.Entries);
        Assert.Equal("No active lessons found.", Assert.Single(result.Messages));
    }
}
