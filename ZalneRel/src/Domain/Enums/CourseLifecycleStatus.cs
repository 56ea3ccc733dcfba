namespace ZalneRel.Domain.Enums;

/// <summary>
/// Read from CourseInstance.Status: "Locked" and "Archived" map to their values, anything else to
/// Draft.
/// </summary>
public enum CourseLifecycleStatus
{
    Draft,
    Locked,
    Archived
}
