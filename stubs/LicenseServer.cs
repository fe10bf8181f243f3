// A stand-in for the licence server that LicenseManager posts to, answering in process: it reads
// the posted request and always refuses it. It never answers SUCCESS and signs nothing.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs;

internal sealed class LicenseServer : HttpMessageHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement; root.GetProperty("licenseToken").GetString(); root.GetProperty("nonce").GetString();
            return Answer(HttpStatusCode.Forbidden, "LICENSE_REFUSED", "License token refused for device " + root.GetProperty("deviceHash").GetString() + ".");
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return Answer(HttpStatusCode.BadRequest, "REQUEST_INVALID", "Request body is not a license request.");
        }
    }

    static HttpResponseMessage Answer(HttpStatusCode status, string code, string message) => new(status) { Content = JsonContent.Create(new { code, message }) };
}
