// Stand-in for the cloud-sync server, which can't be had here. It keeps the changes pushed to
// POST /api/sync/{organization} in memory, for each organization, and answers
// GET /api/sync/{organization}?since=&limit=&after= with the changes after "since", a page of at
// most "limit" records, continued after the cursor "after" that X-Sync-Next-Cursor gave.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Servers;

public sealed class CloudSyncServerStandIn : HttpMessageHandler
{
    private sealed record Change(Guid Id, DateTime TimestampUtc, string OperatorName, string EntityType, string Description);

    private readonly object _gate = new();
    private readonly Dictionary<string, List<Change>> _changes = new(StringComparer.OrdinalIgnoreCase);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var segments = request.RequestUri!.AbsolutePath.Trim('/').Split('/');
        if (segments.Length != 3 || segments[0] != "api" || segments[1] != "sync")
            return new HttpResponseMessage(HttpStatusCode.NotFound);

        var organization = Uri.UnescapeDataString(segments[2]);
        if (request.Method == HttpMethod.Post)
        {
            using var body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken));
            string Text(string name) => body.RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : string.Empty;
            var change = new Change(Guid.NewGuid(), body.RootElement.GetProperty("modifiedAt").GetDateTime().ToUniversalTime(), Text("changedBy"), Text("entityType"), Text("description"));
            lock (_gate)
            {
                if (!_changes.TryGetValue(organization, out var list)) _changes[organization] = list = [];
                list.Add(change);
            }

            return new HttpResponseMessage(HttpStatusCode.OK);
        }

        var query = request.RequestUri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Split('=', 2))
            .ToDictionary(x => x[0], x => x.Length > 1 ? Uri.UnescapeDataString(x[1]) : string.Empty);
        var since = DateTime.Parse(query["since"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        var limit = int.Parse(query["limit"], CultureInfo.InvariantCulture);

        List<Change> matching;
        lock (_gate)
        {
            matching = (_changes.GetValueOrDefault(organization) ?? []).Where(x => x.TimestampUtc > since).ToList();
        }

        if (query.TryGetValue("after", out var after))
            matching = matching.SkipWhile(x => x.Id.ToString() != after).Skip(1).ToList();

        var page = matching.Take(limit).ToList();
        var response = new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(JsonSerializer.Serialize(page, new JsonSerializerOptions(JsonSerializerDefaults.Web)), Encoding.UTF8, "application/json")
        };
        if (matching.Count > page.Count)
            response.Headers.Add("X-Sync-Next-Cursor", page[^1].Id.ToString());
        return response;
    }
}
