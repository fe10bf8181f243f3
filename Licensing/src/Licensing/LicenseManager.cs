/*
 * Keeps a device-bound, server-signed license proof and decides locally whether it is still valid.
 * The device hash comes from the machine GUID, or is supplied by the caller together with an HTTP
 * client and cache path. LoadFromCacheAsync restores the token and last signed response from a
 * DPAPI-protected file before asking the server again. Verify checks the RSA signature and claims
 * and copies the lease and subscription ends into the fields that Valid compares with
 * EffectiveNow, a clock that does not run backwards while the process lives. TouchLastSeen and
 * Save persist lastLeaseEnd so that a later run can reject a clock set back before it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
namespace Licensing;
internal sealed partial class LicenseManager {
    const string BaseUrl = "https://licenses.example/api/license";
    internal const string PublicKey = "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAyqJyj4LzyzKc4pdTTWiy3Mz3p/3QbPWf8poP+bzN4X0u2xXAhYfG4/tTOmWWKf8bV2Iva1/GmdhmppCmzzBPwDpxF6A8EcwvsgZfWMNZpcNzYgoCwYtJnWlUBsD5quNaRr7ONy+M6WtqEX1yPJidIzehZQgWaSAoHNOI5t7JaAxBSed/STr0v2fjStBX0YfC983HYmEd3cR59x/QMa87Ll1es8LC1JnwcD8ffPhOTEYpchLtl3fDHgCPBg9Yda9i7/fZCQLy439V1TeuGMbxR4KO6m6m3GrfkUOeo787MgCoDjCjQMZ/BGF2IO0+ckV8yrRdLWIBOuyrklfBcDgUUZiTdfjjK6UuhmfbVGdKsrlX0es77YfkIxP67Xf+fvJfKFxnfgm3ArVIwPa7AcQnesrBuT7UBmqCEHGwKTMGkCYp4HNNgn8iV7bs2neWSmLqwwl18gOHTp+UkiLOMAOV7ADeRdKQ4cuihT3YbgVwHgd+T9DvbLgFLwn9+zPSJ4gTAgMBAAE=";
    /// <summary>
    /// Shared by instances built with the parameterless constructor; redirects are not followed and
    /// buffered replies are capped at 16384 bytes.
    /// </summary>
    static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) {
        Timeout = TimeSpan.FromSeconds(12), MaxResponseContentBufferSize = 16384
    };
    readonly HttpClient client = Http;
    /// <summary>
    /// When set, Save hands the path and encrypted bytes to this delegate instead of writing the
    /// file itself.
    /// </summary>
    readonly Action<string, byte[]>? cacheWriter;
    readonly string cachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AZ_GAME_TOOL_VIP", "license.dat");
    readonly SemaphoreSlim gate = new(1, 1);
    readonly string deviceHash;
    string token = "", response = "";
    /// <summary>
    /// All Unix seconds: tokenExpiresAt is the lease end, expiresAt the subscription end,
    /// lastLeaseEnd the latest time recorded, and localAnchorAt the base that the stopwatch counts
    /// up from.
    /// </summary>
    long tokenExpiresAt, expiresAt, lastLeaseEnd, localAnchorAt;
    bool blocked;
    int responseStatus;
    readonly System.Diagnostics.Stopwatch monotonic = System.Diagnostics.Stopwatch.StartNew();
    string message = "Initializing license client.";
    string code = "LOCALIZE_REQUIRED";
    string cache = "not-loaded";
    string keySuffix = "not-loaded";
    internal string Message { get => message; private set => message = value; }
    internal string DiagnosticCode { get => code; private set => code = value; }
    internal int ResponseStatus { get => responseStatus; private set => responseStatus = value; }
    internal string CacheState { get => cache; private set => cache = value; }
    internal string KeySuffix { get => keySuffix; private set => keySuffix = value; }
    /// <summary>
    /// Shows only the last eight characters of the device hash.
    /// </summary>
    internal string DiagnosticSummary => $"code={DiagnosticCode}; http={ResponseStatus}; device=...{DeviceHash[^8..]}; publicKey={KeySuffix}; cache={CacheState}";
    internal string DeviceHash => deviceHash;
    internal DateTimeOffset Expires => DateTimeOffset.FromUnixTimeSeconds(Math.Max(0, expiresAt));
    internal TimeSpan SubscriptionRemaining => TimeSpan.FromSeconds(Math.Max(0, expiresAt - EffectiveNow));
    static long Utc => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>
    /// Wall clock or anchor plus elapsed stopwatch time, whichever is later; with anchor 1000 and
    /// 50 s elapsed, a clock set back to 900 still gives 1050.
    /// </summary>
    long EffectiveNow => Math.Max(Utc, localAnchorAt + (long)monotonic.Elapsed.TotalSeconds);
    /// <summary>True when the signed token is valid for the local clock after manual time changes are rejected.</summary>
    internal bool Valid => !blocked && tokenExpiresAt > EffectiveNow && expiresAt > EffectiveNow && !(Utc + 120 < lastLeaseEnd);
    internal LicenseManager() {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var crypto = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        if (crypto?.GetValue("MachineGuid") is not string guid || string.IsNullOrWhiteSpace(guid)) throw new InvalidOperationException("Device identity is unavailable.");
        // Lowercases the GUID and prefixes a fixed label before SHA-256, giving a 64-character
        // lowercase hex hash.
        deviceHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("az-game-tool-licensing-v1:" + guid.ToLowerInvariant())));
        localAnchorAt = Utc;
    }
    /// <summary>
    /// Takes the client, cache path and device hash from the caller instead of the registry; a null
    /// for any of the first three throws ArgumentNullException.
    /// </summary>
    internal LicenseManager(HttpClient http, string cachePath, string deviceHash, Action<string, byte[]>? cacheWriter = null) {
        client = http ?? throw new ArgumentNullException(nameof(http));
        this.cachePath = cachePath ?? throw new ArgumentNullException(nameof(cachePath));
        this.deviceHash = deviceHash ?? throw new ArgumentNullException(nameof(deviceHash));
        this.cacheWriter = cacheWriter;
        localAnchorAt = Utc;
    }
    internal async Task<bool> LoadFromCacheAsync() {
        try {
            if (File.Exists(cachePath)) {
                // Decrypts for the current Windows user with fixed entropy; a tampered file or one
                // written by another user throws and is treated as corrupt.
                using var doc = JsonDocument.Parse(ProtectedData.Unprotect(File.ReadAllBytes(cachePath), Encoding.UTF8.GetBytes("AZ_GAME_TOOL_VIP-License-v1"), DataProtectionScope.CurrentUser));
                var r = doc.RootElement; token = r.GetProperty("token").GetString()!; lastLeaseEnd = r.GetProperty("lastLeaseEnd").GetInt64(); blocked = r.GetProperty("blocked").GetBoolean();
                // Anchoring at the later of now and lastLeaseEnd keeps EffectiveNow from falling
                // below the last saved time even if the clock was set back since.
                localAnchorAt = Math.Max(Utc, lastLeaseEnd); monotonic.Restart();
                // A cached response has no nonce to match, so Verify runs in offline mode; a
                // blocked cache skips it and leaves the lease fields unchanged.
                if (!blocked) Verify(r.GetProperty("response").GetString()!, null, false);
                CacheState = blocked ? "blocked" : "loaded";
            }
        } catch { tokenExpiresAt = 0; token = ""; CacheState = "corrupt"; DiagnosticCode = "LICENSE_CACHE_CORRUPT"; Message = "Cached license proof is corrupt and was disregarded."; }
        // Even after a good load the server is asked again; with no token, as after a corrupt
        // cache, false is returned with no request.
        return token.Length > 0 && await FetchLicenseAsync(token).ConfigureAwait(false);
    }
    /// <summary>
    /// Throws CryptographicException on any failed check and only updates response, tokenExpiresAt
    /// and expiresAt after all checks pass, so a rejected reply leaves earlier values in place.
    /// </summary>
    void Verify(string raw, string? nonce, bool requireNonce) {
        using var outer = JsonDocument.Parse(raw);
        var payload = outer.RootElement.GetProperty("payload").GetString()!; var signature = outer.RootElement.GetProperty("signature").GetString()!;
        using var key = RSA.Create(); key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        // The signature covers the payload string exactly as sent, before it is base64url-decoded.
        if (!key.VerifyData(Encoding.UTF8.GetBytes(payload), B64(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new CryptographicException("Invalid license signature.");
        using var doc = JsonDocument.Parse(B64(payload)); var c = doc.RootElement;
        var issuedAt = c.GetProperty("issuedAt").GetInt64(); var lease = c.GetProperty("leaseExpiresAt").GetInt64(); var expires = c.GetProperty("expiresAt").GetInt64();
        // The lease must end after issue, at most 86400 seconds later and not after the
        // subscription end; with issuedAt 1000 a lease may end anywhere from 1001 to 87400.
        if (c.GetProperty("version").GetInt32() != 1 || c.GetProperty("product").GetString() != "AZ_GAME_TOOL_VIP" || lease > expires || lease > issuedAt + 86400 || lease <= issuedAt || expires <= issuedAt)
            throw new CryptographicException("License token claims are invalid.");
        if (c.GetProperty("deviceHash").GetString() != DeviceHash) throw new CryptographicException("License is not bound to this device.");
        if (requireNonce && c.GetProperty("nonce").GetString() != nonce) throw new CryptographicException("License nonce mismatch.");
        // A fresh response is replay bounded; cached offline responses are bounded by the lease expiry instead.
        if ((requireNonce && Math.Abs(Utc - issuedAt) > 300) || (!requireNonce && Utc + 120 < issuedAt)) throw new CryptographicException("License clock rejected.");
        response = raw; tokenExpiresAt = lease; expiresAt = expires;
    }
    /// <summary>
    /// Converts base64url to standard base64 and restores padding; a 6-character input becomes
    /// (6+3)/4*4 = 8 characters with two '=' added.
    /// </summary>
    static byte[] B64(string value) { var s = value.Replace('-', '+').Replace('_', '/'); return Convert.FromBase64String(s.PadRight((s.Length + 3) / 4 * 4, '=')); }
    /// <summary>
    /// Moves lastLeaseEnd forward to EffectiveNow while valid; if saving fails, zeroing
    /// tokenExpiresAt makes Valid false until a new fetch succeeds.
    /// </summary>
    internal void TouchLastSeen() { if (!Valid) return; lastLeaseEnd = Math.Max(lastLeaseEnd, EffectiveNow); try { Save(); } catch { tokenExpiresAt = 0; DiagnosticCode = "LICENSE_CACHE_PERSIST_FAILED"; CacheState = "stale"; Message = "License cache could not persist time progress; offline proof was revoked."; } }
    void Save() {
        Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
        // The four keys written here are the ones LoadFromCacheAsync reads back.
        var plain = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>{["token"]=token,["response"]=response,["lastLeaseEnd"]=lastLeaseEnd,["blocked"]=blocked});
        // A protection failure is rethrown as IOException, so callers see a single exception type
        // for a cache that cannot be written.
        byte[] cipher; try { cipher = ProtectedData.Protect(plain, Encoding.UTF8.GetBytes("AZ_GAME_TOOL_VIP-License-v1"), DataProtectionScope.CurrentUser); }
        catch (CryptographicException e) { throw new IOException("License cache protection failed.", e); }
        if (cacheWriter is not null) { cacheWriter(cachePath, cipher); CacheState = blocked ? "blocked" : "saved"; return; }
        // Writes to a unique temporary file and moves it over the cache so a reader never sees a
        // half-written file; the finally deletes the temporary file if the move did not happen.
        var tmp = cachePath + ".tmp." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllBytes(tmp, cipher); File.Move(tmp, cachePath, true); CacheState = blocked ? "blocked" : "saved"; }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
}
