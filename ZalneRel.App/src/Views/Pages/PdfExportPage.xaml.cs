/*
 * Lets the user pick a course instance and save its timetable as a PDF file. When the page loads,
 * it fills the course combo box from the database. The export click then reloads the chosen
 * course, reads its schedule entries in date and slot order, and looks up each lesson's preferred
 * room name. After asking for a target path, it builds a CourseTimetablePdfDocument with the
 * operator profile and an optional logo, writes the file and records an audit entry. Both handlers
 * share the injected DbContext and show any exception in a message box instead of rethrowing it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZalneRel.App.Services;
using ZalneRel.App.Services.Pdf;
using ZalneRel.Domain.Entities;
using ZalneRel.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using QuestPDF.Fluent;

namespace ZalneRel.App.Views.Pages;

public partial class PdfExportPage : Page
{
    private readonly ZalneRelDbContext _dbContext;
    private readonly OperatorProfileStore _operatorProfileStore;
    private readonly AuditLogger _auditLogger;

    public PdfExportPage(
        ZalneRelDbContext dbContext,
        OperatorProfileStore operatorProfileStore,
        AuditLogger auditLogger)
    {
        InitializeComponent();

        _dbContext = dbContext;
        _operatorProfileStore = operatorProfileStore;
        _auditLogger = auditLogger;

        // The constructor does no database work; loading the course list waits until the page
        // raises Loaded.
        Loaded += PdfExportPage_Loaded;
    }

    /// <summary>
    /// This is an async void event handler, so nothing can observe its exceptions; the surrounding
    /// try/catch is the only place load failures are reported.
    /// </summary>
    private async void PdfExportPage_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // The QuestPDF license is set here on load, before any document is generated, so the
            // export handler depends on this having run first.
            QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;

            // Ordering runs in the database, but the projection runs in memory after ToListAsync,
            // so the blank-status fallback and date formatting need no SQL translation. Sorting
            // uses the raw Status, so a blank status sorts apart from a real "Planned" even though
            // both are labelled "[Planned]".
            var items = (await _dbContext.CourseInstances
                .OrderBy(x => x.Status)
                .ThenByDescending(x => x.StartDate)
                .ThenBy(x => x.CourseName)
                .ToListAsync())
                .Select(x => new CourseSelectionItem
                {
                    CourseInstanceId = x.CourseInstanceId,
                    CourseName = x.CourseName,
                    Status = string.IsNullOrWhiteSpace(x.Status) ? "Planned" : x.Status,
                    StartDate = x.StartDate,
                    EndDate = x.EndDate,
                    DisplayLabel = $"{x.CourseName} [{(string.IsNullOrWhiteSpace(x.Status) ? "Planned" : x.Status)}] {x.StartDate:dd/MM/yyyy} - {x.EndDate:dd/MM/yyyy}"
                })
                .ToList();

            CourseComboBox.ItemsSource = items;
            StatusTextBlock.Text = "Select a course and export the timetable as PDF.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "PDF Export Load Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private async void ExportPdfButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The pattern match also fails when nothing is selected (null), so either case shows
            // the warning.
            if (CourseComboBox.SelectedItem is not CourseSelectionItem selectedCourse)
            {
                MessageBox.Show(
                    "Please select a course.",
                    "Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The course is read again by id instead of using the combo item, so a course removed
            // since the page loaded ends at the not-found warning.
            var course = await _dbContext.CourseInstances
                .FirstOrDefaultAsync(x => x.CourseInstanceId == selectedCourse.CourseInstanceId);

            if (course is null)
            {
                MessageBox.Show(
                    "Selected course was not found.",
                    "Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var entries = await _dbContext.ScheduleEntries
                .Where(x => x.CourseInstanceId == course.CourseInstanceId)
                .OrderBy(x => x.EntryDate)
                .ThenBy(x => x.SlotNumber)
                .ToListAsync();

            // Returning here means the user is never asked for a save path when the PDF would have
            // no rows.
            if (!entries.Any())
            {
                MessageBox.Show(
                    "This course has no schedule entries to export.",
                    "No Data",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Only entries linked to a lesson definition supply ids, and Distinct keeps the
            // Contains list in the next query short.
            var lessonIds = entries
                .Where(x => x.LessonDefinitionId.HasValue)
                .Select(x => x.LessonDefinitionId!.Value)
                .Distinct()
                .ToList();

            // Maps each lesson id to its preferred room name, or to an empty string when the
            // lesson has no room.
            var lessonRoomLookup = await _dbContext.LessonDefinitions
                .Include(x => x.PreferredRoom)
                .Where(x => lessonIds.Contains(x.LessonDefinitionId))
                .ToDictionaryAsync(
                    x => x.LessonDefinitionId,
                    x => x.PreferredRoom != null ? x.PreferredRoom.Name : string.Empty);

            // Times are written as hours:minutes, so 9:05 becomes "09:05". RoomName is empty when
            // the entry has no lesson id or the lesson was not found in the lookup.
            var rows = entries.Select(x => new CourseTimetablePdfRow
            {
                EntryDate = x.EntryDate,
                SlotNumber = x.SlotNumber,
                StartTime = x.StartTime.ToString(@"hh\:mm"),
                EndTime = x.EndTime.ToString(@"hh\:mm"),
                EntryType = x.EntryType.ToString(),
                Title = x.Title,
                RoomName = x.LessonDefinitionId.HasValue && lessonRoomLookup.TryGetValue(x.LessonDefinitionId.Value, out var roomName)
                    ? roomName
                    : string.Empty,
                Notes = x.Notes
            }).ToList();

            var saveDialog = new SaveFileDialog
            {
                Title = "Export ZalneRel PDF",
                Filter = "PDF files (*.pdf)|*.pdf",
                FileName = $"{SanitizeFileName(course.CourseName)}_Timetable.pdf"
            };

            // ShowDialog returns a nullable bool, and anything except true counts as a cancel;
            // nothing is written or logged.
            if (saveDialog.ShowDialog() != true)
            {
                return;
            }

            // The operator profile and the logo are read only after the user has confirmed a path.
            var operatorProfile = _operatorProfileStore.Load();
            var logoBytes = TryLoadLogoBytes();

            var document = new CourseTimetablePdfDocument(
                course.CourseName,
                course.StartDate,
                course.EndDate,
                rows,
                logoBytes,
                operatorProfile.OperatorName,
                operatorProfile.Organization,
                operatorProfile.LicenseCode);

            // If writing fails, control jumps to the catch, so no audit entry or success message
            // appears for a file that was not written.
            document.GeneratePdf(saveDialog.FileName);

            await _auditLogger.LogAsync(
                "EXPORT",
                "PDF",
                course.CourseInstanceId.ToString(),
                $"Professional PDF exported for course '{course.CourseName}' to '{saveDialog.FileName}'.");

            StatusTextBlock.Text = $"PDF exported successfully: {saveDialog.FileName}";

            MessageBox.Show(
                "Professional PDF exported successfully.",
                "PDF Export",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "PDF Export Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Drops every character the platform forbids in file names instead of replacing it. On
    /// Windows, "A/B: Intro" becomes "AB Intro". An input that is entirely invalid leaves just
    /// "_Timetable.pdf".
    /// </summary>
    private static string SanitizeFileName(string input)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(input.Where(c => !invalid.Contains(c)).ToArray());
    }

    private static byte[]? TryLoadLogoBytes()
    {
        // The candidates are checked in order (png, jpg, jpeg), so the first existing file wins;
        // when none exists the method returns null and the document is built without a logo.
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Assets", "zalnerel.png"),
            Path.Combine(AppContext.BaseDirectory, "Assets", "zalnerel.jpg"),
            Path.Combine(AppContext.BaseDirectory, "Assets", "zalnerel.jpeg")
        };

        var existing = candidates.FirstOrDefault(File.Exists);
        return existing is null ? null : File.ReadAllBytes(existing);
    }

    /// <summary>
    /// Combo box item that keeps the course id, so the export handler can query the course again,
    /// plus the label text shown for the course.
    /// </summary>
    private sealed class CourseSelectionItem
    {
        public Guid CourseInstanceId { get; set; }
        public string CourseName { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string DisplayLabel { get; set; } = string.Empty;
    }
}
