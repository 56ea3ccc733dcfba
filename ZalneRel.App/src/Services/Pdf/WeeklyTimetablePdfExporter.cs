/*
 * Renders a landscape A4 PDF timetable for one course and week and writes it to the given path.
 * Export groups the entries by day and starting slot. It then builds a grid with one row per time
 * slot and one column for each weekday from Monday to Friday, plus a leading column of slot
 * labels. Each filled cell lists its entries and takes its background colour from the most severe
 * status among them, chosen by StatusCellStyle. The static style helpers give every cell the same
 * border, padding and minimum height. A colour legend sits under the grid, and the footer holds a
 * generation timestamp.
 */
using ZalneRel.Application.Contracts.Timetables;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ZalneRel.App.Services.Pdf;

public sealed class WeeklyTimetablePdfExporter
{
    public void Export(
        string outputPath,
        string courseDisplayName,
        string weekDisplayName,
        IReadOnlyList<TimetableEntryDto> entries,
        IReadOnlyList<TimeSlotDefinition> slots)
    {
        // Set on every call, before Document.Create, so the licence is in place before the PDF is
        // generated.
        QuestPDF.Settings.License = LicenseType.Community;

        // Only these five days get columns, so an entry on any other AcademicDay value is never
        // drawn.
        var days = new[]
        {
            AcademicDay.Monday,
            AcademicDay.Tuesday,
            AcademicDay.Wednesday,
            AcademicDay.Thursday,
            AcademicDay.Friday
        };

        // Each entry is drawn once, in its starting slot. The anonymous key becomes a value tuple,
        // so the (day, slot.Index) lookup below matches by value. Within a bucket the entries are
        // ordered by LessonTitle: lessons titled "Math" and "Art" in the same Monday slot are
        // listed Art, then Math.
        var groupedEntries = entries
            .GroupBy(x => new { x.Day, x.StartSlotIndex })
            .ToDictionary(
                x => (x.Key.Day, x.Key.StartSlotIndex),
                x => x.OrderBy(e => e.LessonTitle).ToList());

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                page.Margin(20);
                page.DefaultTextStyle(x => x.FontSize(10));

                page.Header().Column(column =>
                {
                    column.Item().Text("ZalneRel - Weekly Timetable").FontSize(20).SemiBold();
                    column.Item().Text($"Course: {courseDisplayName}");
                    column.Item().Text($"Week: {weekDisplayName}");
                    column.Item().PaddingTop(6).LineHorizontal(1);
                });

                page.Content().Column(column =>
                {
                    column.Spacing(10);

                    column.Item().Table(table =>
                    {
                        // One fixed 90-point label column plus one equal-width column per day, six
                        // in all. Cells fill this grid row by row, so each slot must add exactly 1
                        // + days.Length cells, or later cells shift into the wrong day.
                        table.ColumnsDefinition(columns =>
                        {
                            columns.ConstantColumn(90);
                            foreach (var _ in days) columns.RelativeColumn();
                        });

                        // QuestPDF repeats table header cells on each page the table spans.
                        table.Header(header =>
                        {
                            header.Cell().Element(HeaderCellStyle).Text("Slot").SemiBold();
                            foreach (var day in days)
                                header.Cell().Element(HeaderCellStyle).Text(day.ToString()).SemiBold();
                        });

                        // Rows follow slot Index order whatever the input order is. An entry whose
                        // StartSlotIndex matches no slot's Index is not shown.
                        foreach (var slot in slots.OrderBy(x => x.Index))
                        {
                            table.Cell().Element(BodyCellStyle).Text($"{slot.Label}\n{slot.StartTime} - {slot.EndTime}");

                            foreach (var day in days)
                            {
                                // On a miss, TryGetValue leaves cellEntries null, which falls to
                                // the empty-cell branch.
                                groupedEntries.TryGetValue((day, slot.Index), out var cellEntries);
                                if (cellEntries is null || cellEntries.Count == 0)
                                {
                                    // An empty cell is still emitted so the row keeps all six of
                                    // its cells.
                                    table.Cell().Element(EmptyBodyCellStyle).Text(string.Empty);
                                }
                                else
                                {
                                    // The background depends on the whole group, so the style
                                    // receives the list rather than a single entry.
                                    table.Cell().Element(container => StatusCellStyle(container, cellEntries))
                                        .Column(cell =>
                                        {
                                            cell.Spacing(4);

                                            foreach (var entry in cellEntries)
                                            {
                                                cell.Item().Text(text =>
                                                {
                                                    // Each Line call ends with a break, so the title,
                                                    // optional instructor, optional room, status and
                                                    // optional conflict details stack vertically. Blank
                                                    // optional fields are skipped rather than left as
                                                    // empty lines.
                                                    text.Line(entry.LessonTitle).SemiBold();
                                                    if (!string.IsNullOrWhiteSpace(entry.InstructorName))
                                                        text.Line(entry.InstructorName);
                                                    if (!string.IsNullOrWhiteSpace(entry.RoomName))
                                                        text.Line(entry.RoomName);
                                                    text.Line(entry.Status.ToString());
                                                    if (!string.IsNullOrWhiteSpace(entry.ConflictDetails))
                                                        text.Line(entry.ConflictDetails);
                                                });
                                            }
                                        });
                                }
                            }
                        }
                    });

                    // These legend colours repeat the ones in StatusCellStyle's switch; changing
                    // one set without the other makes the key misleading.
                    column.Item().PaddingTop(8).Row(row =>
                    {
                        row.Spacing(10);

                        row.AutoItem().Element(c => LegendBox(c, Colors.Green.Lighten4, "OK"));
                        row.AutoItem().Element(c => LegendBox(c, Colors.Amber.Lighten4, "Warning"));
                        row.AutoItem().Element(c => LegendBox(c, Colors.Red.Lighten4, "Conflict"));
                        row.AutoItem().Element(c => LegendBox(c, Colors.Grey.Lighten3, "Fixed Event"));
                    });
                });

                page.Footer()
                    .AlignRight()
                    .Text(text =>
                    {
                        text.Span("Generated: ");
                        // Uses the local machine time at the moment of export.
                        text.Span(DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
                    });
            });
        }).GeneratePdf(outputPath);
    }

    /// <summary>
    /// Dark header cells with white default text, so the slot and day names stay readable.
    /// </summary>
    private static IContainer HeaderCellStyle(IContainer container) =>
        container
            .Border(1)
            .BorderColor(Colors.Grey.Medium)
            .Background(Colors.Grey.Darken3)
            .Padding(6)
            .DefaultTextStyle(x => x.FontColor(Colors.White));

    private static IContainer BodyCellStyle(IContainer container) =>
        container
            .Border(1)
            .BorderColor(Colors.Grey.Lighten1)
            .Padding(6)
            .MinHeight(52);

    /// <summary>
    /// Same as BodyCellStyle but with an explicit white background.
    /// </summary>
    private static IContainer EmptyBodyCellStyle(IContainer container) =>
        container
            .Border(1)
            .BorderColor(Colors.Grey.Lighten1)
            .Background(Colors.White)
            .Padding(6)
            .MinHeight(52);

    /// <summary>
    /// Picks one status for a cell by precedence: Conflict, then Warning, then FixedEvent,
    /// otherwise Ok. A cell holding one Ok and one Warning entry is amber, and a single Conflict
    /// entry makes the whole cell red whatever the others are.
    /// </summary>
    private static IContainer StatusCellStyle(IContainer container, IReadOnlyList<TimetableEntryDto> entries)
    {
        var status = entries.Any(x => x.Status == TimetableEntryStatus.Conflict)
            ? TimetableEntryStatus.Conflict
            : entries.Any(x => x.Status == TimetableEntryStatus.Warning)
                ? TimetableEntryStatus.Warning
                : entries.Any(x => x.Status == TimetableEntryStatus.FixedEvent)
                    ? TimetableEntryStatus.FixedEvent
                    : TimetableEntryStatus.Ok;

        var background = status switch
        {
            TimetableEntryStatus.Ok => Colors.Green.Lighten4,
            TimetableEntryStatus.Warning => Colors.Amber.Lighten4,
            TimetableEntryStatus.Conflict => Colors.Red.Lighten4,
            TimetableEntryStatus.FixedEvent => Colors.Grey.Lighten3,
            _ => Colors.White
        };

        return container
            .Border(1)
            .BorderColor(Colors.Grey.Lighten1)
            .Background(background)
            .Padding(6)
            .MinHeight(52);
    }

    /// <summary>
    /// Draws one legend swatch with its label inside the coloured box.
    /// </summary>
    private static void LegendBox(IContainer container, string color, string text)
    {
        container
            .Border(1)
            .BorderColor(Colors.Grey.Lighten1)
            .Background(color)
            .PaddingVertical(4)
            .PaddingHorizontal(8)
            .Text(text);
    }
}
