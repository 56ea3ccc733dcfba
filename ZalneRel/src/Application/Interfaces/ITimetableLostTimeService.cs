using ZalneRel.Application.Contracts.Timetables;

namespace ZalneRel.Application.Interfaces;

public interface ITimetableLostTimeService
{
    /// <summary>
    /// Changes the entries in place, so callers see the status changes and the added recovery
    /// entries there.
    /// </summary>
    Task<LostTimeOperationResultDto> MarkLostTimeAsync(
        MarkLostTimeRequestDto request,
        IList<TimetableEntryDto> entries,
        CancellationToken cancellationToken = default);
}
