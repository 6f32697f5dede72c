using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Lorvalor.Core;

/// <summary>
/// The ICE servers for a connection — Cloudflare STUN plus, when available, TURN credentials minted
/// server-side for this install.
/// 
/// The credentials are minted on demand against the install's own identity and cached until shortly
/// before their lease runs out.
/// </summary>
public sealed class IceServerProvider(AnonymousAuth auth, ILog log)
{
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Only successful TURN fetches are cached. STUN-only fallbacks are not, so every call retries
    /// TURN until it succeeds.
    /// </summary>
    private (IReadOnlyList<IceServer> Servers, DateTimeOffset ExpiresAt)? _cached;

    /// <summary>Kicks off a TURN fetch in the background, so the first connection does not wait on it.</summary>
    public void Prefetch()
    {
        // The result only warms the cache; callers still go through ServersAsync and wait on the
        // same lock.
        _ = Task.Run(async () =>
        {
            var servers = await ServersAsync();
            // Any entries beyond the STUN list must be TURN servers appended by FetchAsync.
            log.Info($"ice servers: {servers.Count} ({(servers.Count > LorvalorCloud.StunServers.Count ? "with TURN" : "STUN only")})");
        });
    }

    /// <summary>
    /// Everything WebRTC needs to reach the other peer, STUN servers first.
    /// </summary>
    public async Task<IReadOnlyList<IceServer>> ServersAsync()
    {
        await _lock.WaitAsync();
        try
        {
            // The lock is held across the fetch, so concurrent callers wait for one fetch instead
            // of each minting credentials.
            if (_cached is var (servers, expiresAt) && expiresAt > DateTimeOffset.UtcNow) return servers;
            return await FetchAsync();
        }
        finally { _lock.Release(); }
    }

    private async Task<IReadOnlyList<IceServer>> FetchAsync()
    {
        IReadOnlyList<IceServer> stun = LorvalorCloud.StunServers;
        if (LorvalorCloud.TurnEndpoint is not var (url, key)) return stun;

        // A second attempt happens only after a 401 on the first one discarded the session.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var token = await auth.AccessTokenAsync();
            if (token is null) return stun;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.Add("apikey", key);
                request.Headers.Add("Authorization", "Bearer " + token);
                using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                using var response = await LorvalorCloud.Http.SendAsync(request, cancel.Token);
                // A stale session earns exactly one retry with a fresh identity.
                if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0) { auth.Discard(); continue; }
                if (!response.IsSuccessStatusCode)
                {
                    log.Info($"turn: HTTP {(int)response.StatusCode}");
                    return stun;
                }
                var (servers, ttl) = Parse(await response.Content.ReadAsByteArrayAsync());
                var all = stun
                    .Concat(servers)
                    .ToList();
                // With ttl 3600 the cache lasts 3000 s. With ttl 660 or less it still lasts 60 s.
                _cached = (all, DateTimeOffset.UtcNow.AddSeconds(Math.Max(60, ttl - 600)));
                return all;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException)
            {
                log.Info("turn: " + ex.Message);
                return stun;
            }
        }
        // Required for a definite return; the second pass always returns inside the loop.
        return stun;
    }

    /// <summary>The function's body: <c>{ iceServers: [{ urls, username?, credential? }, …], ttl }</c>.</summary>
    internal static (IReadOnlyList<IceServer> Servers, double Ttl) Parse(byte[] json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var servers = new List<IceServer>();
        foreach (var server in root.GetProperty("iceServers").EnumerateArray())
        {
            // urls may be a single string or an array; both become a list.
            var urls = server.GetProperty("urls");
            servers.Add(new IceServer(
                urls.ValueKind == JsonValueKind.Array
                    ? urls.EnumerateArray().Select(u => u.GetString() ?? "").ToList()
                    : [server.GetProperty("urls").GetString() ?? ""],
                server.TryGetProperty("username", out var user) ? user.GetString() : null,
                server.TryGetProperty("credential", out var pass) ? pass.GetString() : null));
        }
        // A missing or non-numeric ttl is treated as one hour.
        var ttl = root.TryGetProperty("ttl", out var lease) && lease.ValueKind == JsonValueKind.Number
            ? lease.GetDouble() : 3600;
        return (servers, ttl);
    }
}
