/*
 * Checks the version endpoint for a newer release and opens the download link with the system
 * shell. CheckAsync compares the manifest version with the entry assembly's informational version,
 * both padded to four parts by NormalizeVersion. It reports an update only when the manifest
 * version is higher and a download URL is present. Any network, parse or missing-data problem
 * returns NoUpdate with Success false, so callers can tell a completed check from a failed one.
 */
using System.Net.Http;
using System.Diagnostics;
using System.Linq;
using System.Net.Http.Json;
using System.Reflection;

namespace ZalneRel.App.Services.Updates;

public sealed class AppUpdateService
{
    private const string VersionEndpoint = "https://api.scheduler-server.example/api/version";
    private readonly HttpClient _httpClient;

    public AppUpdateService()
    {
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(8)
        };
    }

    public async Task<AppUpdateCheckResult> CheckAsync()
    {
        try
        {
            var manifest = await _httpClient.GetFromJsonAsync<AppUpdateManifest>(VersionEndpoint).ConfigureAwait(false);
            // A missing manifest or blank version counts as a failed check, not as "no newer
            // version".
            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version))
            {
                return AppUpdateCheckResult.NoUpdate();
            }

            var currentRaw = GetCurrentVersion();
            if (!Version.TryParse(NormalizeVersion(currentRaw), out var currentVersion))
            {
                currentVersion = new Version(1, 0, 0, 0);
            }

            if (!Version.TryParse(NormalizeVersion(manifest.Version), out var availableVersion))
            {
                return AppUpdateCheckResult.NoUpdate();
            }

            var hasUpdate = availableVersion > currentVersion && !string.IsNullOrWhiteSpace(manifest.DownloadUrl);

            // Success is true here even when no update is available, and AvailableVersion is
            // filled either way.
            return new AppUpdateCheckResult
            {
                Success = true,
                CurrentVersion = currentVersion.ToString(),
                AvailableVersion = availableVersion.ToString(),
                IsUpdateAvailable = hasUpdate,
                DownloadUrl = manifest.DownloadUrl ?? string.Empty,
                Mandatory = manifest.Mandatory,
                Notes = manifest.Notes ?? string.Empty
            };
        }
        catch
        {
            return AppUpdateCheckResult.NoUpdate();
        }
    }

    public void OpenDownloadUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        // Only absolute http or https URLs are opened; anything else is ignored silently.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            return;
        }

        // UseShellExecute hands the URL to the system's default handler for that scheme.
        Process.Start(new ProcessStartInfo
        {
            FileName = uri.AbsoluteUri,
            UseShellExecute = true
        });
    }

    private static string GetCurrentVersion()
    {
        var assembly = Assembly.GetEntryAssembly();
        if (assembly is null)
        {
            return "1.0.0";
        }

        var informationalVersion = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informationalVersion))
        {
            // Build metadata after '+' is dropped, so "1.4.0+abc123" becomes "1.4.0"; a suffix
            // such as "-beta" stays and makes Version.TryParse fail.
            return informationalVersion.Split('+')[0];
        }

        return assembly.GetName().Version?.ToString() ?? "1.0.0";
    }

    private static string NormalizeVersion(string version)
    {
        var raw = version.Trim();
        // Missing parts become .0, so 1.2.3 and 1.2.3.0 compare equal; Version counts an
        // undefined part lower than 0.
        var dotCount = raw.Count(c => c == '.');
        if (dotCount is 1 or 2)
        {
            return raw + string.Concat(Enumerable.Repeat(".0", 3 - dotCount));
        }

        return raw;
    }
}

public sealed class AppUpdateManifest
{
    public string Version { get; set; } = string.Empty;
    public string? DownloadUrl { get; set; }
    public bool Mandatory { get; set; }
    public string? Notes { get; set; }
}

public sealed class AppUpdateCheckResult
{
    public bool Success { get; set; }
    public bool IsUpdateAvailable { get; set; }
    public string CurrentVersion { get; set; } = string.Empty;
    public string AvailableVersion { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public bool Mandatory { get; set; }
    public string Notes { get; set; } = string.Empty;

    /// <summary>
    /// The shared result for every failed check; its strings are empty rather than null.
    /// </summary>
    public static AppUpdateCheckResult NoUpdate() => new()
    {
        Success = false,
        IsUpdateAvailable = false,
        CurrentVersion = string.Empty,
        AvailableVersion = string.Empty,
        DownloadUrl = string.Empty,
        Mandatory = false,
        Notes = string.Empty
    };
}
