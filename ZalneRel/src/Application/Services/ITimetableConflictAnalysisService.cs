using ZalneRel.Application.Models;

namespace ZalneRel.Application.Services;

public interface ITimetableConflictAnalysisService
{
    /// <summary>
    /// The items may be null; the result is a read-only list.
    /// </summary>
    IReadOnlyList<TimetableConflictItem> Analyze(IEnumerable<TimetableAssignmentAnalysisItem>? items);
}
