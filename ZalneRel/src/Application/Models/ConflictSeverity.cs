namespace ZalneRel.Application.Models;

public enum ConflictSeverity
{
    /// <summary>
    /// Information is 0, so an unset severity reads as Information.
    /// </summary>
    Information,
    Warning,
    Error
}
