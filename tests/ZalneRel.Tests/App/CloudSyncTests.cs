/*
 * Pushes changes through CloudSyncService to an in-memory sync server and reads them back. Each
 * Service() call makes a fresh server, so no test sees another test's changes. The tests check
 * filtering by organization and time, paging by cursor, and refusal of a blank licence key.
 */
using Microsoft.Extensions.DependencyInjection;
using Servers;
using ZalneRel.App.Services;

namespace ZalneRel.Tests.App;

/// <summary>
/// CloudSyncService with the named "cloudsync" HttpClient handed the cloud-sync server stand-in.
/// </summary>
public class CloudSyncTests
{
    private static CloudSyncService Service()
    {
        var server = new CloudSyncServerStandIn();
        var services = new ServiceCollection();
        // Every handler the factory builds is this one server, so pushes and reads in a test share
        // its store.
        services.AddHttpClient("cloudsync").ConfigurePrimaryHttpMessageHandler(() => server);
        return new CloudSyncService(services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>());
    }

    [Fact]
    public async Task PushedChanges_ComeBackForTheirOrganizationSinceAGivenTime()
    {
        var sync = Service();
        var since = new DateTime(2026, 5, 1, 0, 0, 0, DateTimeKind.Utc);
        Assert.True(await sync.PushChangeAsync("KEY", "Alpha Org", "fp", "Rossi", "Room", "1", "Created room A", since.AddHours(1)));
        // The second change is an hour before "since", so only the first comes back; Beta Org has
        // pushed nothing.
        Assert.True(await sync.PushChangeAsync("KEY", "Alpha Org", "fp", "Rossi", "Room", "2", "Old change", since.AddHours(-1)));

        var changes = await sync.GetChangesAsync("Alpha Org", since, "KEY", "fp");
        var other = await sync.GetChangesAsync("Beta Org", since.AddDays(-1));

        var change = Assert.Single(changes);
        Assert.Equal(("Rossi", "Room", "Created room A", since.AddHours(1)), (change.OperatorName, change.EntityType, change.Description, change.TimestampUtc));
        Assert.Empty(other);
    }

    [Fact]
    public async Task GetChanges_FollowsTheCursorOverSeveralPages()
    {
        var sync = Service();
        var start = new DateTime(2026, 5, 1, 0, 0, 0, DateTimeKind.Utc);
        // The 1203 changes are one second apart, all after start minus one second. They can only
        // all come back if the service follows X-Sync-Next-Cursor across pages.
        for (var i = 0; i < 1203; i++)
            await sync.PushChangeAsync("KEY", "Alpha", "fp", "Rossi", "Lesson", i.ToString(), $"change {i}", start.AddSeconds(i));

        var changes = await sync.GetChangesAsync("Alpha", start.AddSeconds(-1));

        Assert.Equal(1203, changes.Count);
        Assert.Equal("change 1202", changes[^1].Description);
    }

    [Fact]
    public async Task PushChange_WithoutLicenseKey_IsNotSent()
    {
        // A key of only whitespace makes the push report false.
        Assert.False(await Service().PushChangeAsync(" ", "Alpha", "fp", "Rossi", "Room", "1", null, DateTime.UtcNow));
    }
}
