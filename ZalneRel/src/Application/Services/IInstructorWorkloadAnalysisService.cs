using ZalneRel.Application.Models;

namespace ZalneRel.Application.Services;

public interface IInstructorWorkloadAnalysisService
{
    /// <summary>
    /// The items may be null, as the parameter type allows.
    /// </summary>
    IReadOnlyList<InstructorWorkloadItem> Analyze(IEnumerable<TimetableAssignmentAnalysisItem>? items);
}
