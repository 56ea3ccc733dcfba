/*
 * Exchanges schedule changes with a sync server over HTTP, using clients named "cloudsync" from
 * the injected factory. CheckAsync posts a company and machine id and hands back the raw response
 * body. GetChangesAsync pulls change records for an organization page by page, following a cursor
 * header. PushChangeAsync posts one change with license, fingerprint and signature headers. Errors
 * raised while sending or reading are logged and turned into null, a partial list or false, not
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZalneRel.App.Services;

/// <summary>Синхронизация изменений с облачным сервером.</summary>
public class CloudSyncService
{
    private readonly IHttpClientFactory _httpFactory;
    /// <summary>
    /// Base path for all three calls: CheckAsync posts to it as is, and GetChangesAsync appends an
    /// escaped organization segment and a query string.
    /// </summary>
    private const string SyncBase = "https://api.sync-server.example/api/sync";

    public CloudSyncService(IHttpClientFactory httpFactory)
    {
        _httpFactory = httpFactory;
    }

    public async Task<string?> CheckAsync(string company, string machineId)
    {
        var payload = JsonSerializer.Serialize(new { company, machineId });
        // A named client picks up whatever handlers and timeouts the factory registered under
        // "cloudsync".
        var client = _httpFactory.CreateClient("cloudsync");
        try
        {
            var response = await client.PostAsync(SyncBase,
                new StringContent(payload, Encoding.UTF8, "application/json")).ConfigureAwait(false);
            // A rejected request returns null, just as a thrown exception does, so the caller
            // cannot tell the two apart.
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The inner try stops a failure inside logging from escaping the catch block.
            try { ClientLogService.Write("[WARN] CloudSyncService.CheckAsync: " + ex.GetType().Name + " " + ex.Message); } catch { /* swallow */ }
            return null;
        }
    }

    public async Task<IReadOnlyList<SyncChangeRecord>> GetChangesAsync(string organization, DateTime sinceUtc, string? licenseKey = null, string? machineFingerprint = null)
    {
        // A blank organization returns an empty list without sending a request.
        if (string.IsNullOrWhiteSpace(organization)) return Array.Empty<SyncChangeRecord>();
        var http = _httpFactory.CreateClient("cloudsync");
        var aggregated = new List<SyncChangeRecord>();
        string? cursor = null;
        // Paging stops after at most 20 pages of 500, so one call gathers up to 10,000 records.
        const int maxPages = 20;
        const int limit = 500;
        for (var page = 0; page < maxPages; page++)
        {
            // The round-trip "O" format ends in Z only when sinceUtc has Kind Utc; other kinds are
            // sent without Z or with a local offset.
            var query = $"since={Uri.EscapeDataString(sinceUtc.ToString("O"))}&limit={limit}";
            if (!string.IsNullOrWhiteSpace(cursor)) query += "&after=" + Uri.EscapeDataString(cursor!);
            var url = $"{SyncBase}/{Uri.EscapeDataString(organization)}?{query}";
            // A fresh request is built on every iteration because an HttpRequestMessage can be
            // sent only once; "using var" disposes it at the end of each pass.
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.IsNullOrWhiteSpace(licenseKey)) request.Headers.Add("X-License-Key", licenseKey);
            if (!string.IsNullOrWhiteSpace(machineFingerprint)) request.Headers.Add("X-Machine-Fingerprint", machineFingerprint);
            try
            {
                var response = await http.SendAsync(request).ConfigureAwait(false);
                // A failure on any page ends the loop but keeps the records already gathered, so a
                // partial list comes back as if it were complete.
                if (!response.IsSuccessStatusCode) break;
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(body)) break;
                // Case-insensitive matching lets camelCase JSON names fill the record's
                // properties.
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                List<SyncChangeRecord>? pageChanges = null;
                try { pageChanges = JsonSerializer.Deserialize<List<SyncChangeRecord>>(body, options); }
                catch (JsonException) { break; }
                if (pageChanges == null || pageChanges.Count == 0) break;
                aggregated.AddRange(pageChanges);
                if (response.Headers.TryGetValues("X-Sync-Next-Cursor", out var nextBatch))
                {
                    var next = nextBatch.FirstOrDefault();
                    // The loop continues only on a full page that also carries a cursor. For
                    // example, 500 records with a cursor fetch the next page, while 320 records
                    // stop the loop even if a cursor is present.
                    if (string.IsNullOrWhiteSpace(next) || pageChanges.Count < limit) break;
                    cursor = next;
                }
                else break;
            }
            catch (Exception ex)
            {
                try { ClientLogService.Write($"[WARN] CloudSyncService.GetChangesAsync page {page}: {ex.GetType().Name} {ex.Message}"); } catch { /* swallow */ }
                break;
            }
        }
        return aggregated;
    }

    public async Task<bool> PushChangeAsync(string licenseKey, string organization, string fingerprint, string operatorName, string entityType, string entityId, string? description, DateTime modifiedAtUtc)
    {
        // A blank license key, organization or entity type returns false without sending; the
        // other fields may be empty.
        if (string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(organization) || string.IsNullOrWhiteSpace(entityType))
            return false;
        var url = $"https://api.sync-server.example/api/sync/{Uri.EscapeDataString(organization)}";
        // The fingerprint goes in the body as deviceId and also in a header. ToUniversalTime
        // treats a modifiedAtUtc of Kind Unspecified as local time.
        var payload = JsonSerializer.Serialize(new
        {
            changedBy = operatorName,
            entityType,
            entityId,
            description,
            modifiedAt = modifiedAtUtc.ToUniversalTime(),
            deviceId = fingerprint
        });
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
        request.Headers.Add("X-License-Key", licenseKey);
        if (!string.IsNullOrWhiteSpace(fingerprint)) request.Headers.Add("X-Machine-Fingerprint", fingerprint);
        // HMAC-подпись тела в заголовке X-Signature.
        try {
            // The signature covers the exact UTF-8 bytes sent as the body, so the payload must not
            // change after this point.
            var sig = ZalneRel.App.Services.Licensing.HmacUtil.ComputeHmacHex(Encoding.UTF8.GetBytes(payload));
            request.Headers.Add("X-Signature", sig);
        }
        catch (InvalidOperationException) {
            // Отправка продолжается без подписи.
        }
        var client = _httpFactory.CreateClient("cloudsync");
        try
        {
            var response = await client.SendAsync(request).ConfigureAwait(false);
            // True depends only on the status code; the response body is not read.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            try { ClientLogService.Write("[WARN] CloudSyncService.PushChangeAsync: " + ex.GetType().Name + " " + ex.Message); } catch { /* swallow */ }
            return false;
        }
    }
}
