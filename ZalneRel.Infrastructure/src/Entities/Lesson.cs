/*
 * Plain lesson record holding an id, a title and a subject string.
 */
using System;

namespace ZalneRel.Infrastructure.Entities;

public class Lesson
{
    public Guid Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
}
