/*
 * Asks the version endpoint for update information and returns it only when the remote version
 * parses and is higher than this app's assembly version; every failure returns null.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;

namespace ZalneRel.App.Services;

public sealed class UpdateService
{
    private readonly HttpClient _httpClient;

    public UpdateService()
    {
        // The 10-second timeout bounds each request; a timeout is caught below and reported as no
        // update.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>
    /// Checks server for updates. Returns UpdateInfo if update available, null otherwise.
    /// </summary>
    public async Task<UpdateInfo?> CheckForUpdatesAsync()
    {
        try
        {
            var info = await _httpClient.GetFromJsonAsync<UpdateInfo>(
                "https://api.scheduler-server.example/api/version").ConfigureAwait(false);

            if (info is null) return null;

            var current = GetCurrentVersion();
            if (Version.TryParse(info.version, out var remote) && remote > current)
            {
                return info;
            }

            return null;
        }
        catch
        {
            // Silent fail — no internet is not a usage blocker
            return null;
        }
    }

    private static Version GetCurrentVersion()
    {
        return Assembly.GetEntryAssembly()?.GetName().Version
            ?? Assembly.GetExecutingAssembly().GetName().Version
            ?? new Version(1, 0, 0, 0);
    }
}

public sealed class UpdateInfo
{
    public string version { get; set; } = string.Empty;
    public string downloadUrl { get; set; } = string.Empty;
    public bool mandatory { get; set; }
    public string notes { get; set; } = string.Empty;
    public long fileSizeBytes { get; set; }
    public string fileName { get; set; } = string.Empty;
    public string sha256 { get; set; } = string.Empty;
}
