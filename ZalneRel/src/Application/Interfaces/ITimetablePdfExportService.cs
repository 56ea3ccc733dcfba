using ZalneRel.Application.Contracts.Timetables;

namespace ZalneRel.Application.Interfaces;

public interface ITimetablePdfExportService
{
    /// <summary>
    /// Synchronous, unlike the report exporters, and returns no path.
    /// </summary>
    void Export(string filePath, TimetableGenerationResult timetable, string selectedCourse);
}
