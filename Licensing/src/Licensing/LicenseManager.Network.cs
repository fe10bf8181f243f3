/*
 * Talks to the license server and turns its reply into the manager's state. VerifyAsync calls
 * FetchLicenseAsync only when a token is already held. FetchLicenseAsync posts the token, device
 * hash and a fresh nonce, then reads the code and message from the JSON reply. On success it
 * checks the signed proof with Verify before Adopt stores the token and persists the cache, and
 * Conclude then decides the result from Valid. Each failure path sets DiagnosticCode, Message and
 * CacheState and returns false instead of throwing, and the gate semaphore lets one request run at
 * a time.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;

namespace Licensing;

internal sealed partial class LicenseManager
{
    /// <summary>
    /// Without a stored token no request is sent; the result is an already completed false task
    /// with a not-found code.
    /// </summary>
    internal Task<bool> VerifyAsync()
    {
        if(token.Length != 0) return FetchLicenseAsync(token);
        DiagnosticCode = "LICENSE_NOT_FOUND"; Message = "No license has been redeemed on this device."; return Task.FromResult(false);
    }
    internal async Task<bool> FetchLicenseAsync(string requestToken)
    {
        // A new 32-hex-digit nonce per request; Verify requires the signed payload to echo it, so
        // an older server reply cannot be accepted for this call.
        var nonce = Guid.NewGuid().ToString("n");
        // Serializes fetches so two replies cannot interleave their writes to token, response and
        // the cache file; released in finally.
        await gate.WaitAsync().ConfigureAwait(false);
        try {
            using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl) { Content = JsonContent.Create(new { licenseToken = requestToken, deviceHash = DeviceHash, nonce }) };
            using var http = await client.SendAsync(req).ConfigureAwait(false);
            ResponseStatus = (int)http.StatusCode; var body = await http.Content.ReadAsStringAsync().ConfigureAwait(false);
            // A body that is not JSON lands in the JsonException catch, while a reply missing code
            // or message makes GetProperty throw into the general catch.
            using var doc = JsonDocument.Parse(body); DiagnosticCode = doc.RootElement.GetProperty("code").GetString() ?? "UNKNOWN";
            Message = doc.RootElement.GetProperty("message").GetString() ?? DiagnosticCode;
            // Both an HTTP success status and the SUCCESS code are needed; a 200 reply with any
            // other code returns false.
            if (http.IsSuccessStatusCode && DiagnosticCode == "SUCCESS") {
                // Verify throws on a bad signature, bad claims or a nonce mismatch before Adopt
                // runs, so an unverified reply never replaces the stored token.
                Verify(body, nonce, true); Adopt(requestToken);
                return Conclude(requestToken, Message);
            }
            CacheState = "not-loaded"; return false;
        }
        catch(HttpRequestException e) { ResponseStatus = e.StatusCode is null ? 0 : (int)e.StatusCode; DiagnosticCode = "LOCAL_SERVER_UNREACHABLE"; CacheState = "not-loaded"; Message = BuildServerFailureMessage(e); return false; }
        catch(OperationCanceledException e) { DiagnosticCode = "LOCAL_SERVER_UNREACHABLE"; CacheState = "not-loaded"; Message = BuildServerFailureMessage(e); return false; }
        catch(UriFormatException e) { DiagnosticCode = "LOCAL_SERVER_URL_INVALID"; CacheState = "not-loaded"; Message = BuildServerFailureMessage(e); return false; }
        catch(JsonException e) { DiagnosticCode = "LOCAL_SERVER_RESPONSE_INVALID"; CacheState = "not-loaded"; Message = BuildServerFailureMessage(e); return false; }
        catch(Exception e) { DiagnosticCode = "LICENSE_VERIFICATION_FAILED"; CacheState = "not-loaded"; Message = BuildServerFailureMessage(e); return false; }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Stores the token, clears blocked, records the current wall clock as lastLeaseEnd and saves
    /// the cache, then re-anchors the monotonic clock at that time.
    /// </summary>
    void Adopt(string newToken)
    {
        token = newToken;
        blocked = false;
        lastLeaseEnd = Utc;
        Save();
        localAnchorAt = Utc;
        monotonic.Restart();
    }

    /// <summary>
    /// True only when the checked token is still the current one and Valid holds; the time shown is
    /// tokenExpiresAt, the lease end, not the subscription end.
    /// </summary>
    bool Conclude(string requestToken, string prefix)
    {
        bool ok = requestToken == token && Valid;
        string suffix;
        if (!ok) {
            suffix = " License could not be confirmed on this device.";
        } else {
            DateTimeOffset lease = DateTimeOffset.FromUnixTimeSeconds(tokenExpiresAt);
            suffix = " License valid until " + lease.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz");
        }
        Message = prefix + suffix;
        return ok;
    }

    static string BuildServerFailureMessage(Exception exception)
    {
        Exception cause = exception;
        // Unwraps nested HTTP and invalid-operation exceptions, and the cancellation that wraps
        // HttpClient's timeout, to find a more specific reason.
        while(cause is HttpRequestException { InnerException: not null } or InvalidOperationException { InnerException: not null } or OperationCanceledException { InnerException: TimeoutException })
            cause = cause.InnerException!;
        // The timeout text states a fixed 12 seconds, the Timeout set on the shared client.
        string reason = cause is TimeoutException
            ? "request timed out after 12 seconds"
            : cause is OperationCanceledException
                ? "request was canceled before a response arrived"
                : cause is UriFormatException
                    ? "configured license URL is malformed"
                    : cause.Message;
        return "LocalServer could not reach " + BaseUrl + ": " + reason + ". This first contact needs internet and does not require a prior license cache.";
    }
}
