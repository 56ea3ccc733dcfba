/*
 * Tries each candidate base URL in catalog order and returns the first one whose /api/version
 * request succeeds, with any trailing slash trimmed. Returns null when none answers.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace ZalneRel.App.Services;

/// <summary>Резолвер рабочего HTTP endpoint из списка кандидатов. Не имеет зависимостей от WPF.</summary>
public static class HttpEndpointResolver
{
    public static async Task<string?> ResolveWorkingBaseUrlAsync()
    {
        // The 6-second timeout applies per request, so three dead candidates can take about 18
        // seconds in all.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };

        foreach (var baseUrl in ServerEndpointCatalog.CandidateBaseUrls)
        {
            try
            {
                var versionUrl = baseUrl.TrimEnd('/') + "/api/version";
                using var response = await http.GetAsync(versionUrl).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    return baseUrl.TrimEnd('/');
                }
            }
            catch
            {
                // Переходим к следующему kandidat URL.
            }
        }

        return null;
    }
}
