/*
 * Plain course record whose CourseInstanceId is an alias of Id.
 */
using System;

namespace ZalneRel.Infrastructure.Entities;

public class Course
{
    public Guid Id { get; set; }

    /// <summary>
    /// Reads and writes Id directly, so setting either property changes both.
    /// </summary>
    public Guid CourseInstanceId
    {
        get => Id;
        set => Id = value;
    }

    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsLocked { get; set; }
    public bool IsArchived { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
