using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Licensing;
using Stubs;
using Xunit;

public sealed class LicenseManagerTests : IDisposable
{
    /// <summary>
    /// The identifier is 64 hex characters. Summaries show only the last 8, here "89abcdef".
    /// </summary>
    const string Device = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    string CachePath => Path.Combine(folder, "license.dat");
    public void Dispose() => Directory.Delete(folder, true);

    sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        internal int Calls, Delay;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) { Calls++; await Task.Delay(Delay, cancellationToken); return answer(request); }
    }

    static HttpResponseMessage Json(string body) => new(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    [Fact]
    public async Task WithoutTokenVerifyReportsNotFound()
    {
        var manager = new LicenseManager(new HttpClient(new LicenseServer()), CachePath, Device);
        Assert.False(await manager.VerifyAsync());
        Assert.Equal("LICENSE_NOT_FOUND", manager.DiagnosticCode);
        // Without a stored license, neither the public key nor the cache is loaded.
        Assert.EndsWith("device=..." + Device[^8..] + "; publicKey=not-loaded; cache=not-loaded", manager.DiagnosticSummary);
    }

    [Fact]
    public async Task RefusedTokenCarriesServerAnswer()
    {
        var manager = new LicenseManager(new HttpClient(new LicenseServer()), CachePath, Device);
        Assert.False(await manager.FetchLicenseAsync("token-1"));
        Assert.Equal("LICENSE_REFUSED", manager.DiagnosticCode);
        // A refusal carries the full device identifier in the message and the server's 403 status.
        // Nothing is cached.
        Assert.Contains(Device, manager.Message);
        Assert.Equal(403, manager.ResponseStatus);
        Assert.Equal("not-loaded", manager.CacheState);
        Assert.False(manager.Valid);
        Assert.False(File.Exists(CachePath));
    }

    [Fact]
    public async Task UnsignedSuccessIsNotAdopted()
    {
        // The payload is base64 with its padding stripped. The signature is 384 zero bytes, so
        // verification must fail.
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"version\":1}")).TrimEnd('=');
        var signature = Convert.ToBase64String(new byte[384]);
        var written = false;
        var manager = new LicenseManager(new HttpClient(new Handler(_ => Json("{\"code\":\"SUCCESS\",\"message\":\"ok\",\"payload\":\"" + payload + "\",\"signature\":\"" + signature + "\"}"))), CachePath, Device, (_, _) => written = true);
        Assert.False(await manager.FetchLicenseAsync("token-1"));
        Assert.Equal("LICENSE_VERIFICATION_FAILED", manager.DiagnosticCode);
        // The cache writer callback must never run for a license that failed verification.
        Assert.False(written);
        Assert.False(manager.Valid);
        Assert.False(await manager.VerifyAsync());
        // A rejected fetch leaves nothing in memory, so Verify reports not found rather than a
        // verification failure.
        Assert.Equal("LICENSE_NOT_FOUND", manager.DiagnosticCode);
    }

    [Fact]
    public async Task ServerFailuresAreClassified()
    {
        // An OK status with a non-JSON body counts as an invalid response, not a refusal.
        var manager = new LicenseManager(new HttpClient(new Handler(_ => Json("<html>"))), CachePath, Device);
        Assert.False(await manager.FetchLicenseAsync("token-1"));
        Assert.Equal("LOCAL_SERVER_RESPONSE_INVALID", manager.DiagnosticCode);

        manager = new LicenseManager(new HttpClient(new Handler(_ => throw new HttpRequestException("no route"))), CachePath, Device);
        Assert.False(await manager.FetchLicenseAsync("token-1"));
        Assert.Equal("LOCAL_SERVER_UNREACHABLE", manager.DiagnosticCode);
        // Status is 0 when no response ever arrived.
        Assert.Equal(0, manager.ResponseStatus);
        Assert.Contains("https://licenses.example/api/license: no route", manager.Message);

        // The handler waits 5 s while the client gives up after 50 ms. The message still says 12
        // seconds, so its text does not come from HttpClient.Timeout.
        manager = new LicenseManager(new HttpClient(new Handler(_ => Json("{}")) { Delay = 5000 }) { Timeout = TimeSpan.FromMilliseconds(50) }, CachePath, Device);
        Assert.False(await manager.FetchLicenseAsync("token-1"));
        Assert.Equal("LOCAL_SERVER_UNREACHABLE", manager.DiagnosticCode);
        Assert.Contains(": request timed out after 12 seconds.", manager.Message);
    }

    [Fact]
    public async Task CacheLoadNeedsAReadableFile()
    {
        // The handler throws if called, and a call count of 0 proves loading the cache never
        // contacts the server.
        var handler = new Handler(_ => throw new InvalidOperationException());
        var manager = new LicenseManager(new HttpClient(handler), CachePath, Device);
        Assert.False(await manager.LoadFromCacheAsync());
        Assert.Equal("not-loaded", manager.CacheState);

        // Three arbitrary bytes count as corrupt, while a missing file stays not-loaded.
        File.WriteAllBytes(CachePath, new byte[] { 1, 2, 3 });
        Assert.False(await manager.LoadFromCacheAsync());
        Assert.Equal("LICENSE_CACHE_CORRUPT", manager.DiagnosticCode);
        Assert.Equal("corrupt", manager.CacheState);
        Assert.Equal(0, handler.Calls);
    }
}
