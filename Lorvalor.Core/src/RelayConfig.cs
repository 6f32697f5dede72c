namespace Lorvalor.Core;

/// <summary>Where the relay listens, and with what key.</summary>
public sealed record RelayConfig(Uri Url, string ApiKey)
{
    public string ApiKey { get; init; } = ApiKey;

    /// <summary>
    /// For Supabase, from its project URL and "publishable" key (what the
    /// dashboard shows; "anon" in older ones).
    /// </summary>
    /// <remarks>
    /// An http project URL gives a ws endpoint; anything else gives wss. A port the URL names
    /// stays; the scheme's default is left out.
    /// </remarks>
    public static RelayConfig Supabase(Uri projectUrl, string anonKey) =>
        new(new UriBuilder(projectUrl)
            {
                Scheme = projectUrl.Scheme == "http" ? "ws" : "wss",
                Path   = "/realtime/v1/websocket",
                Port   = projectUrl.IsDefaultPort ? -1 : projectUrl.Port,
            }.Uri,
            anonKey);
}
