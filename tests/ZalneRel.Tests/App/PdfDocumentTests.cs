/*
 * Renders the timetable documents to PDF files in a temporary folder with QuestPDF, then reads the
 * text back with PdfPig, page by page through TempFolder.PdfPages, to check what was printed. Row
 * builds course timetable rows dated the given number of days after a fixed start day, each
 * running from 09:00 to 09:35.
 */
using QuestPDF.Fluent;
using UglyToad.PdfPig;
using ZalneRel.App.Services.Pdf;
using ZalneRel.Application.Contracts.Timetables;
using ZalneRel.Domain.Entities;

namespace ZalneRel.Tests.App;

public class PdfDocumentTests
{
    private static CourseTimetablePdfRow Row(int day, int slot, string title, ScheduleEntryType type = ScheduleEntryType.Lesson) => new()
    {
        EntryDate = new DateTime(2026, 3, 1).AddDays(day),
        SlotNumber = slot,
        StartTime = "09:00",
        EndTime = "09:35",
        EntryType = type.ToString(),
        Title = title
    };

    [Fact]
    public void CourseTimetable_PrintsRowsFixedEventsAndPageFooter()
    {
        using var folder = new TempFolder();
        var path = folder.File("course.pdf");
        // Three rows over two days. The fixed row's type is "Fixed", and the test expects it
        // printed as FIXED, with a one-page footer of "1 / 1".
        var rows = new[] { Row(0, 1, "Leadership basics"), Row(0, 2, "Guest speaker", ScheduleEntryType.Fixed), Row(1, 1, "Strategy") };

        new CourseTimetablePdfDocument("Alpha Course", new DateTime(2026, 3, 1), new DateTime(2026, 3, 30), rows).GeneratePdf(path);

        var text = Assert.Single(TempFolder.PdfPages(path));
        Assert.Contains("Alpha", text);
        Assert.Contains("Leadership basics", text);
        Assert.Contains("Guest speaker", text);
        Assert.Contains("FIXED", text);
        Assert.Contains("1 / 1", text);
        using var document = PdfDocument.Open(path);
        // The PDF's title metadata joins the program name and the course title.
        Assert.Equal("ZalneRel - Alpha Course", document.Information.Title);
    }

    [Fact]
    public void CourseTimetable_ManyRows_ContinueOnPagesWithTheHeader()
    {
        using var folder = new TempFolder();
        var path = folder.File("long.pdf");
        // Row i goes to day i / 7 and slot i % 7 + 1, so 60 rows fill nine days of seven slots;
        // the last, Lesson 59, lands on day 8 in slot 4.
        var rows = Enumerable.Range(0, 60).Select(i => Row(i / 7, i % 7 + 1, $"Lesson {i}")).ToList();

        new CourseTimetablePdfDocument("Alpha Course", new DateTime(2026, 3, 1), new DateTime(2026, 5, 30), rows).GeneratePdf(path);

        var pages = TempFolder.PdfPages(path);
        Assert.True(pages.Count > 1);
        // The column header must repeat on every page, and page 2 must show its number against the
        // page total.
        Assert.All(pages, p => Assert.Contains("Date Slot Start End Type Title Room Notes", p));
        Assert.Contains($"2 / {pages.Count}", pages[1]);
        Assert.Contains("Lesson 59", pages[^1]);
    }

    [Fact]
    public void WeeklyTimetable_PrintsCourseWeekAndDrawnEntries()
    {
        using var folder = new TempFolder();
        var path = folder.File("week.pdf");
        var slots = new[] { new TimeSlotDefinition { Index = 1, Label = "Slot 1", StartTime = "09:00", EndTime = "09:35" } };
        var entries = new[]
        {
            new TimetableEntryDto { Day = AcademicDay.Monday, StartSlotIndex = 1, LessonTitle = "Tactics", Status = TimetableEntryStatus.RecoveryPlanned },
            new TimetableEntryDto { Day = AcademicDay.Tuesday, StartSlotIndex = 1, LessonTitle = "Strategy", Status = TimetableEntryStatus.Lost }
        };

        new WeeklyTimetablePdfExporter().Export(path, "Alpha Course", "Week 2 (08/03 - 12/03)", entries, slots);

        var text = Assert.Single(TempFolder.PdfPages(path));
        Assert.Contains("Course: Alpha Course", text);
        Assert.Contains("Week: Week 2 (08/03 - 12/03)", text);
        // The Monday and Tuesday entries share slot 1, so their titles come out side by side on
        // one text line, and so do their statuses, printed by enum name.
        Assert.Contains("Tactics Strategy", text);
        Assert.Contains("RecoveryPlanned Lost", text);
    }
}
