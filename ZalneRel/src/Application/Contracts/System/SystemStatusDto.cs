namespace ZalneRel.Application.Contracts.System;

/// <summary>
/// The dashboard's status texts.
/// </summary>
public sealed class SystemStatusDto
{
    public string LicenseStatus { get; set; } = string.Empty;
    public string OrganizationName { get; set; } = string.Empty;
    /// <summary>
    /// Dates and counts are held here as display text, not as dates or numbers.
    /// </summary>
    public string ActivationDateDisplay { get; set; } = string.Empty;
    public string SyncStatus { get; set; } = string.Empty;
    public string LastSyncDisplay { get; set; } = string.Empty;
    public string PendingChangesDisplay { get; set; } = string.Empty;
    public string DatabaseHealth { get; set; } = string.Empty;
    public string RuntimeMode { get; set; } = string.Empty;
}
