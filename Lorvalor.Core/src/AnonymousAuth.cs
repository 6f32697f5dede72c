using System.Net.Http.Json;
using System.Text.Json;

namespace Lorvalor.Core;

/// <summary>
/// An install's own identity, used for fetching TURN credentials.
/// 
/// Supabase Auth mints an anonymous identity per install from the exported apikey. The session is
/// created lazily, only when a TURN URL has to be resolved.
/// </summary>
public sealed class AnonymousAuth(ISecretStore secrets, ILog log)
{
    private const string SecretName = "auth";
    private readonly SemaphoreSlim _lock = new(1, 1);
    private Session? _session;
    /// <summary>
    /// Set before the load attempt, so an unreadable stored session is logged once and never read
    /// again; later calls go to refresh or sign-up.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// A token that authenticates this install, refreshing first if the one on hand has lapsed.
    /// </summary>
    public async Task<string?> AccessTokenAsync()
    {
        // Returns before taking the lock, so a local relay never touches the secret store or the
        // network.
        if (LorvalorCloud.Auth is not { } auth) return null;
        await _lock.WaitAsync();
        try
        {
            if (!_loaded)
            {
                _loaded = true;
                try { if (secrets.Load(SecretName) is { } raw) _session = JsonSerializer.Deserialize<Session>(raw); }
                catch (Exception ex) { log.Error("auth session unreadable", ex); }
            }
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Refresh a minute early, so a request in flight never lands on an expiring token.
            if (_session is { } s && s.ExpiresAt - 60 > now) return s.AccessToken;

            // A failed refresh falls through to sign-up, so a revoked refresh token yields a new
            // anonymous identity rather than none.
            Session? fresh = null;
            if (_session is { } prior)
                fresh = await CallAsync(auth, "/auth/v1/token?grant_type=refresh_token",
                    new Dictionary<string, string> { ["refresh_token"] = prior.RefreshToken });
            fresh ??= await CallAsync(auth, "/auth/v1/signup", []);
            // Both calls failed: the previous session is kept, so the next call tries refreshing
            // it again.
            if (fresh is null) return null;
            Store(fresh);
            return fresh.AccessToken;
        }
        finally { _lock.Release(); }
    }

    /// <summary>Drops a session Supabase has decided is no longer valid, so the next call mints a new one.</summary>
    public void Discard()
    {
        _session = null;
        secrets.Delete(SecretName);
    }

    private void Store(Session session)
    {
        _session = session;
        // Saved straight away, so a restart reuses this session instead of signing up again.
        secrets.Save(SecretName, JsonSerializer.SerializeToUtf8Bytes(session));
    }

    /// <summary>A network fault is a silent miss: an offline client still works, direct-only.</summary>
    private async Task<Session?> CallAsync(
        (Uri BaseUrl, string Key) auth, string path, Dictionary<string, string> body)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(auth.BaseUrl, path))
            {
                Content = JsonContent.Create(body),
            };
            request.Headers.Add("apikey", auth.Key);
            // An 8-second cap per call, inside the shared client's 10-second timeout; expiry
            // surfaces as TaskCanceledException below.
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            using var response = await LorvalorCloud.Http.SendAsync(request, cancel.Token);
            if (!response.IsSuccessStatusCode)
            {
                // Only the path before '?' is logged, which keeps the grant type out of the
                // message.
                log.Info($"auth {path.Split('?')[0]}: HTTP {(int)response.StatusCode}");
                return null;
            }
            return Parse(await response.Content.ReadAsByteArrayAsync());
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            log.Info($"auth {path.Split('?')[0]}: {ex.Message}");
            return null;
        }
    }

    /// <summary><c>expires_at</c> is absolute when present; otherwise it is computed from <c>expires_in</c>.</summary>
    internal static Session? Parse(byte[] json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // Lacking either token, the response counts as a failed call and the caller moves on.
        if (!root.TryGetProperty("access_token", out var access) ||
            !root.TryGetProperty("refresh_token", out var refresh)) return null;
        // Without expires_at, expires_in 3600 at now = 1,700,000,000 gives 1,700,003,600. With
        // neither field present, one hour is assumed.
        var expiresAt = root.TryGetProperty("expires_at", out var at) && at.ValueKind == JsonValueKind.Number
            ? at.GetDouble()
            : DateTimeOffset.UtcNow.ToUnixTimeSeconds() + (root.TryGetProperty("expires_in", out var inSec)
                && inSec.ValueKind == JsonValueKind.Number ? inSec.GetDouble() : 3600);
        return new Session(access.GetString() ?? "", refresh.GetString() ?? "", expiresAt);
    }

    /// <summary>The slice of a GoTrue token response that has to survive a restart.</summary>
    internal sealed record Session(
        [property: System.Text.Json.Serialization.JsonPropertyName("accessToken")] string AccessToken,
        [property: System.Text.Json.Serialization.JsonPropertyName("refreshToken")] string RefreshToken,
        [property: System.Text.Json.Serialization.JsonPropertyName("expiresAt")] double ExpiresAt);
}
