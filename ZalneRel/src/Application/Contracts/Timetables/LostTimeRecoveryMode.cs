namespace ZalneRel.Application.Contracts.Timetables;

/// <summary>
/// NoAutoRecovery, the dialog's "No automatic recovery", is the same value as ManualOnly: the
/// entry is marked lost and no recovery is planned.
/// </summary>
public enum LostTimeRecoveryMode
{
    ManualOnly = 0,
    NoAutoRecovery = ManualOnly,
    FlaggedForRecovery = 1
}
