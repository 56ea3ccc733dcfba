using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalneRel.App.Services.Licensing;

/// <summary>
/// Asks the licence server to activate a licence code for a machine, through the named
/// "licenseserver" HttpClient. The server's reply is confirmed by its HMAC-SHA256 signature in
/// the X-Signature header, computed over the reply body with HmacUtil's secret.
/// </summary>
public sealed class LicenseServerClient
{
    private readonly IHttpClientFactory _httpClientFactory;

    public LicenseServerClient(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Tries the catalog's servers in order until one answers; its answer is final. A server that
    /// can't be reached gives a failed outcome, never an exception.
    /// </summary>
    public async Task<ActivationOutcome> ActivateAsync(string licenseCode, string machineId, CancellationToken cancellationToken = default)
    {
        var http = _httpClientFactory.CreateClient("licenseserver");
        var payload = JsonSerializer.Serialize(new { licenseCode, machineId });
        var lastError = "No license server is configured.";

        foreach (var baseUrl in ServerEndpointCatalog.CandidateBaseUrls.Distinct())
        {
            try
            {
                using var content = new StringContent(payload, Encoding.UTF8, "application/json");
                using var response = await http.PostAsync(baseUrl.TrimEnd('/') + "/api/activate", content, cancellationToken).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                return ReadOutcome(response, body);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                lastError = $"License server unreachable: {ex.Message}";
                ClientLogService.Write($"[WARN] LicenseServerClient {baseUrl}: {ex.GetType().Name} {ex.Message}");
            }
        }

        return new ActivationOutcome { Success = false, Status = "unreachable", Message = lastError };
    }

    private static ActivationOutcome ReadOutcome(HttpResponseMessage response, string body)
    {
        string? status = null;
        string? message = null;
        try
        {
            using var json = JsonDocument.Parse(body);
            if (json.RootElement.TryGetProperty("status", out var s)) status = s.GetString();
            if (json.RootElement.TryGetProperty("message", out var m)) message = m.GetString();
        }
        catch (JsonException)
        {
            // A reply that is not JSON carries no status; the HTTP status describes it below.
        }

        var normalized = string.IsNullOrWhiteSpace(status)
            ? $"http_{(int)response.StatusCode}"
            : status.Trim().ToLowerInvariant();
        var success = response.StatusCode == HttpStatusCode.OK && normalized is "activated" or "existing";

        return new ActivationOutcome
        {
            Success = success,
            ServerConfirmed = IsSignedByServer(response, body),
            Status = normalized,
            Message = success
                ? string.Empty
                : string.IsNullOrWhiteSpace(message) ? $"The license server answered {(int)response.StatusCode} ({normalized})." : message
        };
    }

    private static bool IsSignedByServer(HttpResponseMessage response, string body)
    {
        if (!response.Headers.TryGetValues("X-Signature", out var values)) return false;
        try
        {
            var expected = Encoding.ASCII.GetBytes(HmacUtil.ComputeHmacHex(body));
            var actual = Encoding.ASCII.GetBytes((values.FirstOrDefault() ?? string.Empty).Trim().ToUpperInvariant());
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        catch (InvalidOperationException)
        {
            // Without the HMAC secret no reply can be confirmed.
            return false;
        }
    }
}
