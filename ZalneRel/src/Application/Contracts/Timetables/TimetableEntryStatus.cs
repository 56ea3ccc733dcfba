namespace ZalneRel.Application.Contracts.Timetables;

/// <summary>
/// The names are shown to the user and stored by number, so neither may change. Draft is 0, so an
/// entry without a status reads as Draft.
/// </summary>
public enum TimetableEntryStatus
{
    Draft = 0,
    Confirmed,
    Ok,
    Warning,
    Conflict,
    FixedEvent,
    Scheduled,
    Attended,
    Rescheduled,
    LostTime,
    Cancelled,
    Suspended,
    Lost,
    RecoveryPlanned
}
