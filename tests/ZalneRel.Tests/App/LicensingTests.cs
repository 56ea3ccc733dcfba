using System.Net;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Servers;
using ZalneRel.App.Services;
using ZalneRel.App.Services.Licensing;

namespace ZalneRel.Tests.App;

/// <summary>
/// The licence client as App.xaml.cs registers it, with the named "licenseserver" HttpClient
/// handed the licence server stand-in (or a test handler).
/// </summary>
public class LicensingTests
{
    /// <summary>
    /// The delegate runs once per request, so a throwing delegate makes every send fail.
    /// </summary>
    private sealed class ReplyHandler(Func<HttpResponseMessage> reply) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => Task.FromResult(reply());
    }

    private static ServiceProvider Services(HttpMessageHandler licenseServer)
    {
        var services = new ServiceCollection();
        services.AddHttpClient("licenseserver", c => c.Timeout = TimeSpan.FromSeconds(8)).ConfigurePrimaryHttpMessageHandler(() => licenseServer);
        services.AddSingleton<LicenseProfileStore>();
        services.AddSingleton<MachineFingerprintService>();
        services.AddSingleton<LicenseServerClient>();
        services.AddSingleton<LicenseKeyService>();
        services.AddSingleton<OfflineLicenseVerifier>();
        services.AddSingleton<LicenseWatchdogService>();
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task LicenseServerStandIn_RefusesActivation()
    {
        var outcome = await Services(new LicenseServerStandIn()).GetRequiredService<LicenseServerClient>().ActivateAsync("GALMEVIK1.a.b", "machine");

        Assert.False(outcome.Success);
        Assert.False(outcome.ServerConfirmed);
        Assert.Equal("refused", outcome.Status);
        Assert.Equal("This license server stand-in refuses every request.", outcome.Message);
    }

    [Fact]
    public async Task ActivateAsync_InvalidCode_IsRefusedWithoutRequest_AndValidateStaysFalse()
    {
        var server = new LicenseServerStandIn();
        var services = Services(server);
        var licenseKeyService = services.GetRequiredService<LicenseKeyService>();

        // This code has two dot-separated parts, while the code in the first test, which reaches
        // the server, has three. A RequestCount of zero shows the refusal happens before any
        // request.
        var outcome = await licenseKeyService.ActivateAsync("  GALMEVIK1.only-two  ");

        Assert.False(outcome.Success);
        Assert.Equal("Invalid license structure.", outcome.Message);
        Assert.Equal(0, server.RequestCount);
        Assert.False(services.GetRequiredService<LicenseProfileStore>().Load().IsActivated);
        Assert.False(await licenseKeyService.ValidateAsync());
    }

    [Fact]
    public async Task LicenseServerClient_UnsignedOkReply_IsNotConfirmed()
    {
        // The reply's status is padded and capitalised, and its X-Signature does not verify. The
        // test expects the status trimmed and lowercased, Success true and ServerConfirmed false.
        var services = Services(new ReplyHandler(() => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent("{\"status\":\" Activated \"}", Encoding.UTF8, "application/json"),
            Headers = { { "X-Signature", "00FF" } }
        }));

        var outcome = await services.GetRequiredService<LicenseServerClient>().ActivateAsync("code", "machine");

        Assert.True(outcome.Success);
        Assert.Equal("activated", outcome.Status);
        Assert.False(outcome.ServerConfirmed);
    }

    [Fact]
    public async Task LicenseServerClient_UnreachableServer_FailsWithoutThrowing()
    {
        // The thrown HttpRequestException must come back as an "unreachable" outcome carrying its
        // text, not as an exception.
        var services = Services(new ReplyHandler(() => throw new HttpRequestException("No route to host")));

        var outcome = await services.GetRequiredService<LicenseServerClient>().ActivateAsync("code", "machine");

        Assert.False(outcome.Success);
        Assert.Equal("unreachable", outcome.Status);
        Assert.Contains("No route to host", outcome.Message);
    }

    [Fact]
    public async Task Watchdog_RaisesOnceWhenTheCheckFails_AndAgainOnlyAfterReset()
    {
        var watchdog = Services(new LicenseServerStandIn()).GetRequiredService<LicenseWatchdogService>();
        // With a 20 ms interval the watchdog checks many times within each 200 ms wait; the
        // handler records each reason and releases the semaphore once per raise.
        watchdog.Interval = TimeSpan.FromMilliseconds(20);
        var raised = new SemaphoreSlim(0);
        var reasons = new List<string>();
        watchdog.LicenseInvalidated += (_, args) => { lock (reasons) reasons.Add(args.Reason); raised.Release(); };

        watchdog.Start();
        Assert.True(await raised.WaitAsync(TimeSpan.FromSeconds(10)));
        // After the first raise, a further 200 ms of checks must add no second reason.
        await Task.Delay(200);
        Assert.Single(reasons);

        // Reset lets the still-failing check raise the event a second time.
        watchdog.Reset();
        Assert.True(await raised.WaitAsync(TimeSpan.FromSeconds(10)));
        await Task.Delay(200);
        Assert.Equal(2, reasons.Count);
        Assert.Equal("The license could not be confirmed by the license server.", reasons[0]);
    }

    [Fact]
    public void OfflineVerifier_RefusesAMissingFileAndAFileWithoutPublicKey()
    {
        using var folder = new TempFolder();
        var verifier = new OfflineLicenseVerifier();
        // A license file exists but the verifier finds no public key file, so the second call
        // fails on the key and leaves the payload null.
        File.WriteAllText(folder.File("license.dat"), "eyJFeHBpcmVzQXQiOm51bGx9.c2ln");

        Assert.False(verifier.TryVerifyFile(folder.File("missing.dat"), out _, out var missing));
        Assert.False(verifier.TryVerifyFile(folder.File("license.dat"), out var payload, out var noKey));

        Assert.Equal("License file not found.", missing);
        Assert.Equal("Public key file not found.", noKey);
        Assert.Null(payload);
        // The verifier's own license path lies under a ZalneRel folder, not the temporary one; the
        // calls above pass their paths explicitly.
        Assert.EndsWith(Path.Combine("ZalneRel", "license.dat"), verifier.LicenseDatPath);
    }

    [Fact]
    public void ClientLog_WritesTheLineToTheLogFile()
    {
        // The GUID marker makes the line unique, so log files left by earlier runs cannot satisfy
        // the check.
        var marker = Guid.NewGuid().ToString();

        ClientLogService.Write($"test line {marker}");

        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalneRel", "Logs");
        Assert.Contains(Directory.GetFiles(folder, "client-*.log"), f => File.ReadAllText(f).Contains($"test line {marker}"));
    }
}
