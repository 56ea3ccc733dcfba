// Stand-in for the licence server, which can't be had here. It refuses every request, so no
// licence is ever activated or confirmed through it.
using System.Net;
using System.Text;

namespace Servers;

public sealed class LicenseServerStandIn : HttpMessageHandler
{
    public int RequestCount { get; private set; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        RequestCount++;
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden)
        {
            Content = new StringContent(
                "{\"status\":\"refused\",\"message\":\"This license server stand-in refuses every request.\"}",
                Encoding.UTF8,
                "application/json")
        });
    }
}
