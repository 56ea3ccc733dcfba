/*
 * Flat record for one timetable slot, placed by day and slot index, with lesson, instructor and
 * room kept as plain text rather than links.
 */
using System;
using ZalneRel.Application.Contracts.Timetables;

namespace ZalneRel.Infrastructure.Entities;

public class TimetableEntry
{
    public Guid Id { get; set; }

    public Guid CourseId { get; set; }

    /// <summary>
    /// Alias of CourseId; writing either property updates both.
    /// </summary>
    public Guid CourseInstanceId
    {
        get => CourseId;
        set => CourseId = value;
    }

    public AcademicDay Day { get; set; }
    public int SlotIndex { get; set; }
    public string LessonTitle { get; set; } = string.Empty;
    public string Instructor { get; set; } = string.Empty;
    public string Room { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public string EntryType { get; set; } = "Lesson";
    public TimetableEntryStatus Status { get; set; }
}
