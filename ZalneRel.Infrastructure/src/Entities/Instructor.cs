/*
 * Plain instructor record: an id, a name and a subject string.
 */
using System;

namespace ZalneRel.Infrastructure.Entities;

public class Instructor
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
}
