using Microsoft.EntityFrameworkCore;
using ZalneRel.Domain.Entities;
using ZalneRel.Infrastructure.Data;

namespace ZalneRel.App.Services;

/// <summary>
/// Writes audit entries to the legacy database through a short-lived context of its own, so the
/// calling page's change tracker is left as it is.
/// </summary>
public sealed class AuditLogger
{
    private readonly IDbContextFactory<ZalneRelDbContext> _dbContextFactory;
    private readonly LicenseProfileStore _licenseProfileStore;
    private readonly OperatorProfileStore _operatorProfileStore;

    public AuditLogger(
        IDbContextFactory<ZalneRelDbContext> dbContextFactory,
        LicenseProfileStore licenseProfileStore,
        OperatorProfileStore operatorProfileStore)
    {
        _dbContextFactory = dbContextFactory;
        _licenseProfileStore = licenseProfileStore;
        _operatorProfileStore = operatorProfileStore;
    }

    /// <summary>
    /// Operator, organization and licence code come from the licence profile, or from the operator
    /// profile where the licence profile leaves them blank.
    /// </summary>
    public async Task LogAsync(string actionType, string entityType, string entityId, string details)
    {
        var license = _licenseProfileStore.Load();
        var fallback = _operatorProfileStore.Load();

        await using var dbContext = await _dbContextFactory.CreateDbContextAsync();
        dbContext.AuditLogEntries.Add(new AuditLogEntry
        {
            CreatedAtUtc = DateTime.UtcNow,
            OperatorName = string.IsNullOrWhiteSpace(license.OperatorName) ? fallback.OperatorName : license.OperatorName,
            Organization = string.IsNullOrWhiteSpace(license.Organization) ? fallback.Organization : license.Organization,
            LicenseCode = string.IsNullOrWhiteSpace(license.LicenseCode) ? fallback.LicenseCode : license.LicenseCode,
            ActionType = actionType,
            EntityType = entityType,
            EntityId = entityId,
            Details = details
        });
        await dbContext.SaveChangesAsync();
    }
}
