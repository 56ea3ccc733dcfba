/*
 * Checks the conflict analysis over timetable items and the weekly timetable PDF export, reading
 * the PDF's text back with TempFolder.PdfPages.
 */
using ZalneRel.Application.Contracts.Timetables;
using ZalneRel.Application.Models;
using ZalneRel.Infrastructure.Services;

namespace ZalneRel.Tests.Infrastructure;

public class TimetableAnalysisAndPdfTests
{
    [Fact]
    public void ConflictAnalysis_FindsRoomAndCourseDoubleBookingsOnOverlappingTimesOnly()
    {
        // Each item lasts 35 minutes from startMinutes; 540 minutes is 09:00.
        TimetableAssignmentAnalysisItem Item(string instructor, string room, string day, int slot, int startMinutes) => new()
        {
            InstructorName = instructor, RoomName = room, CourseName = "Alpha", DayName = day, SlotNumber = slot,
            StartTime = TimeSpan.FromMinutes(startMinutes), EndTime = TimeSpan.FromMinutes(startMinutes + 35)
        };

        // On Monday, 09:00-09:35 and 09:20-09:55 overlap in room A, with room and day matched
        // despite case and a trailing space. That gives one room error and, since both are course
        // Alpha, one course warning. The 09:55 start only touches the second item's end, and
        // Tuesday is another day, so neither adds a conflict.
        var conflicts = new TimetableConflictAnalysisService().Analyze(
        [
            Item("Smith", "Room A", "Monday", 1, 540),
            Item("Brown", "room a ", "monday", 2, 560),
            Item("Clark", "Room A", "Monday", 3, 595),
            Item("Smith", "Room A", "Tuesday", 1, 540)
        ]);

        Assert.Equal(
            [("Room", ConflictSeverity.Error), ("Course", ConflictSeverity.Warning)],
            conflicts.Select(x => (x.ConflictType, x.Severity)));
    }

    [Fact]
    public void TimetablePdf_HoldsTheWeekAndEntries_AndNeedsAPath()
    {
        using var folder = new TempFolder();
        var path = folder.File("week.pdf");
        var timetable = new TimetableGenerationResult
        {
            WeekLabel = "Week 4 (22/03 - 26/03)",
            Days = [AcademicDay.Sunday, AcademicDay.Monday],
            TimeSlots = [new TimeSlotDefinition { Index = 1, Label = "Slot 1", StartTime = "09:00", EndTime = "09:35" }],
            Entries = [new TimetableEntryDto { Day = AcademicDay.Sunday, StartSlotIndex = 1, CourseCode = "A1B2C3D4", LessonTitle = "Leadership", Status = TimetableEntryStatus.Ok }]
        };
        var service = new TimetablePdfExportService();

        service.Export(path, timetable, "Alpha");

        // The one-day, one-entry timetable must fit on a single page.
        var text = Assert.Single(TempFolder.PdfPages(path));
        Assert.Contains("Week: Week 4 (22/03 - 26/03)", text);
        Assert.Contains("Leadership", text);
        // A blank path is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => service.Export(" ", timetable, "Alpha"));
    }
}
