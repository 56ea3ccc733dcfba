/*
 * Fills a WPF dashboard page once, in its constructor, from a system status service and two stored
 * profiles resolved from the app-wide service container. Stored license values take precedence,
 * falling back to the operator profile or the system status when blank or not activated. KPI
 * counters and the three grids get fixed placeholder content, and nothing refreshes after
 * construction.
 */
using ZalneRel.Application.Contracts.System;
using ZalneRel.Application.Interfaces;
using ZalneRel.App.Services;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace ZalneRel.App.Views.Pages;

public partial class DashboardPage : Page
{
    private readonly ISystemStatusService _systemStatusService;
    private readonly LicenseProfileStore _licenseProfileStore;
    private readonly OperatorProfileStore _operatorProfileStore;

    public DashboardPage()
    {
        // Must run before the Load calls, because they write to named controls that this call
        // creates.
        InitializeComponent();

        // GetRequiredService throws if a type is unregistered, so the page fails to construct
        // rather than showing partial data.
        _systemStatusService = App.Services.GetRequiredService<ISystemStatusService>();
        _licenseProfileStore = App.Services.GetRequiredService<LicenseProfileStore>();
        _operatorProfileStore = App.Services.GetRequiredService<OperatorProfileStore>();

        LoadKpi();
        LoadSystemStatus();
        LoadGrids();
    }

    private void LoadKpi()
    {
        CoursesCountTextBlock.Text = "0";
        ActiveCoursesTextBlock.Text = "0";
        CompletedCoursesTextBlock.Text = "0";
        EntriesCountTextBlock.Text = "0";
    }

    private void LoadSystemStatus()
    {
        var status = _systemStatusService.GetSystemStatus();
        var license = _licenseProfileStore.Load();
        var operatorProfile = _operatorProfileStore.Load();

        DashboardStatusTextBlock.Text = "Dashboard ready";

        // A blank or whitespace license name, such as "  ", falls back to the operator profile's
        // name.
        OperatorNameTextBlock.Text = string.IsNullOrWhiteSpace(license.OperatorName)
            ? operatorProfile.OperatorName
            : license.OperatorName;

        OrganizationTextBlock.Text = string.IsNullOrWhiteSpace(license.Organization)
            ? status.OrganizationName
            : license.Organization;

        // Both the activation flag and a non-blank code are required; an activated license with an
        // empty code shows the system status values instead.
        if (license.IsActivated && !string.IsNullOrWhiteSpace(license.LicenseCode))
        {
            LicenseStateTextBlock.Text = "Activated";
            // A null ActivatedAtUtc shows "Available"; otherwise the UTC time is converted to
            // local time before formatting.
            ActivationTimestampTextBlock.Text = license.ActivatedAtUtc?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? "Available";
            RuntimeModeTextBlock.Text = "Licensed Runtime";
        }
        else
        {
            LicenseStateTextBlock.Text = status.LicenseStatus;
            ActivationTimestampTextBlock.Text = status.ActivationDateDisplay;
            RuntimeModeTextBlock.Text = status.RuntimeMode;
        }

        // Sync and database fields always come from the system status, whatever the license state.
        SyncStatusTextBlock.Text = status.SyncStatus;
        LastSyncTextBlock.Text = status.LastSyncDisplay;
        PendingChangesTextBlock.Text = status.PendingChangesDisplay;
        DatabaseHealthTextBlock.Text = status.DatabaseHealth;
    }

    private void LoadGrids()
    {
        // Each grid starts with a single placeholder row; an ObservableCollection makes rows added
        // later appear in the grid.
        RecentCoursesDataGrid.ItemsSource = new ObservableCollection<RecentCourseRow>
        {
            new() { Course = "No courses loaded yet", Status = "Empty" }
        };

        AuditLogDataGrid.ItemsSource = new ObservableCollection<AuditLogRow>
        {
            new() { Timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Action = "Dashboard loaded" }
        };

        ConflictDataGrid.ItemsSource = new ObservableCollection<ConflictRow>
        {
            new() { Type = "Info", Details = "No conflict preview available yet." }
        };
    }

    /// <summary>
    /// Grid columns bind to these row classes by property name.
    /// </summary>
    private sealed class RecentCourseRow
    {
        public string Course { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
    }

    private sealed class AuditLogRow
    {
        public string Timestamp { get; set; } = string.Empty;
        public string Action { get; set; } = string.Empty;
    }

    private sealed class ConflictRow
    {
        public string Type { get; set; } = string.Empty;
        public string Details { get; set; } = string.Empty;
    }
}
