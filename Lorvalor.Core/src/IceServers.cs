namespace Lorvalor.Core;

/// <summary>
/// One entry of the WebRTC <c>iceServers</c> array.
/// </summary>
public sealed record IceServer(
    IReadOnlyList<string> Urls,
    string? Username = null,
    string? Credential = null);

/// <summary>
/// The hosted relay the client points at out of the box. Nothing is configured by hand.
/// </summary>
public static class LorvalorCloud
{
    /// <summary>
    /// Also the base for Auth and TurnEndpoint. Both are null whenever LORVALOR_RELAY_URL is set to
    /// a non-empty value, so sign-in and TURN requests never reach this host then. An empty
    /// variable counts as unset. The variable is read again on every property access.
    /// </summary>
    public const string SupabaseUrl = "https://relay-project.example";
    /// <summary>
    /// Sent as the apikey header on the sign-in and refresh calls and on the TURN function call.
    /// </summary>
    public const string SupabaseAnonKey = "<SUPABASE_ANON_KEY>";

    /// <summary>
    /// An <c>LORVALOR_RELAY_URL</c> override for pointing at a local <c>supabase start</c>. With it set, the
    /// cloud is bypassed entirely and the relay authenticates with <c>LORVALOR_RELAY_KEY</c>.
    /// </summary>
    private static string? Override => Environment.GetEnvironmentVariable("LORVALOR_RELAY_URL");

    /// <summary>The relay to connect to.</summary>
    public static RelayConfig Relay => Override is { Length: > 0 }
        ? new RelayConfig(new Uri(Override), Environment.GetEnvironmentVariable("LORVALOR_RELAY_KEY") ?? "local")
        : RelayConfig.Supabase(new Uri(SupabaseUrl), SupabaseAnonKey);

    /// <summary>
    /// Where anonymous Auth is reachable — <c>(baseUrl, apikey)</c>. Null when pointed at a local relay, so
    /// the client stays silent against a stack that has no Auth running.
    /// </summary>
    public static (Uri BaseUrl, string Key)? Auth => Override is { Length: > 0 }
        ? null
        : (new Uri(SupabaseUrl), SupabaseAnonKey);

    /// <summary>
    /// The server-side half of the credential exchange — <c>(url, apikey)</c>. Null when pointed at a local
    /// relay, so the client falls back to STUN.
    /// </summary>
    public static (Uri Url, string Key)? TurnEndpoint => Auth switch
    {
        var (baseUrl, key) => (new Uri(baseUrl, "/functions/v1/valtato-turn"), key),
        null => null,
    };

    /// <summary>The Phoenix topic for an agent's rendezvous channel.</summary>
    public static string TopicFor(string agentId) => "lorvalor-" + agentId;

    /// <summary>
    /// Cloudflare first, Google's as its fallback.
    /// </summary>
    public static IReadOnlyList<IceServer> StunServers { get; } =
    [
        new IceServer(["stun:stun.cloudflare.com:3478", "stun:stun.l.google.com:19302"]),
    ];

    /// <summary>
    /// One client for the process, with a generous timeout.
    /// </summary>
    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
}
