/*
 * Builds the system status shown to callers. Database health comes from the maintenance service's
 * validation result, and runtime mode comes from whether the runtime folder exists on disk. The
 * license, organization, activation and sync fields are fixed text.
 */
using System.IO;
using ZalneRel.Application.Contracts.System;
using ZalneRel.Application.Interfaces;

namespace ZalneRel.Infrastructure.Services;

public sealed class SystemStatusService : ISystemStatusService
{
    private readonly IDatabaseMaintenanceService _databaseMaintenanceService;

    public SystemStatusService(IDatabaseMaintenanceService databaseMaintenanceService)
    {
        _databaseMaintenanceService = databaseMaintenanceService;
    }

    public SystemStatusDto GetSystemStatus()
    {
        // Validation runs on every call, so each status request repeats the database check.
        var validation = _databaseMaintenanceService.ValidateDatabase();
        var runtimePath = _databaseMaintenanceService.GetRuntimeFolderPath();

        return new SystemStatusDto
        {
            LicenseStatus = "Online Activation Pending",
            OrganizationName = "GALMEVIK Organization",
            ActivationDateDisplay = "Not Activated",
            SyncStatus = "VPS Not Connected",
            LastSyncDisplay = "Never",
            PendingChangesDisplay = "0",
            DatabaseHealth = validation.IsSuccess ? "Healthy" : "Attention Required",
            RuntimeMode = Directory.Exists(runtimePath) ? "Local Runtime Ready" : "Runtime Unavailable"
        };
    }
}
