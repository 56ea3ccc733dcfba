/*
 * Plain room record: an id, a name and a capacity number.
 */
using System;

namespace ZalneRel.Infrastructure.Entities;

public class Room
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Capacity { get; set; }
}
