// Stand-in for Supabase Realtime (which can't run here): a loopback WebSocket server speaking the
// Phoenix JSON messages RealtimeChannel uses. phx_join and heartbeat get an ok phx_reply, a
// broadcast goes to every other socket joined to its topic, phx_leave and a closed socket leave.
// No auth, presence or postgres changes; the apikey on the query string is not checked.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Lorvalor.Relay;

public sealed class LocalRelay : IDisposable
{
    private WebApplication? _app;

    /// <summary>Each connected socket and the topics it has joined.</summary>
    private readonly ConcurrentDictionary<Peer, byte> _peers = new();

    /// <summary>Listens on 127.0.0.1 (port 0 picks a free one) and returns the URL for LORVALOR_RELAY_URL.</summary>
    public async Task<string> StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        _app = builder.Build();
        _app.UseWebSockets();
        // Any path is taken: Supabase's is /realtime/v1/websocket, which is the one handed out.
        _app.Run(async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            await ServeAsync(new Peer(await context.WebSockets.AcceptWebSocketAsync()));
        });
        await _app.StartAsync();
        var bound = new Uri(_app.Urls.First());
        return $"ws://127.0.0.1:{bound.Port}/realtime/v1/websocket";
    }

    private async Task ServeAsync(Peer peer)
    {
        _peers[peer] = 0;
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (peer.Socket.State == WebSocketState.Open)
            {
                var result = await peer.Socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                var text = Encoding.UTF8.GetString(message.ToArray());
                message.SetLength(0);
                // What isn't a JSON object is ignored, as Realtime does.
                try { if (JsonNode.Parse(text) is JsonObject msg) await HandleAsync(peer, msg); }
                catch (System.Text.Json.JsonException) { }
            }
        }
        catch (WebSocketException) { }
        finally { _peers.TryRemove(peer, out _); }
    }

    private async Task HandleAsync(Peer peer, JsonObject msg)
    {
        var topic = msg["topic"]?.GetValue<string>() ?? "";
        switch (msg["event"]?.GetValue<string>())
        {
            case "phx_join":
                lock (peer.Topics) peer.Topics.Add(topic);
                await ReplyAsync(peer, msg);
                break;
            case "phx_leave":
                lock (peer.Topics) peer.Topics.Remove(topic);
                await ReplyAsync(peer, msg);
                break;
            case "heartbeat" when topic == "phoenix":
                await ReplyAsync(peer, msg);
                break;
            case "broadcast":
                // Only to the others that joined: the sender's own copy is not echoed (self: false).
                var shown = new JsonObject
                {
                    ["topic"] = topic,
                    ["event"] = "broadcast",
                    ["payload"] = msg["payload"]?.DeepClone(),
                    ["ref"] = null,
                }.ToJsonString();
                foreach (var other in _peers.Keys.Where(p => p != peer && p.Joined(topic)))
                    await other.SendAsync(shown);
                break;
        }
    }

    private static Task ReplyAsync(Peer peer, JsonObject msg) => peer.SendAsync(new JsonObject
    {
        ["topic"] = msg["topic"]?.DeepClone(),
        ["event"] = "phx_reply",
        ["payload"] = new JsonObject { ["status"] = "ok", ["response"] = new JsonObject() },
        ["ref"] = msg["ref"]?.DeepClone(),
        ["join_ref"] = msg["join_ref"]?.DeepClone(),
    }.ToJsonString());

    public void Dispose()
    {
        // The sockets go first, so stopping doesn't wait for their requests to end.
        foreach (var peer in _peers.Keys) peer.Socket.Abort();
        var app = _app;
        _app = null;
        if (app is null) return;
        app.StopAsync().GetAwaiter().GetResult();
        app.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    private sealed class Peer(WebSocket socket)
    {
        public WebSocket Socket { get; } = socket;
        public HashSet<string> Topics { get; } = [];
        private readonly SemaphoreSlim _send = new(1, 1);

        public bool Joined(string topic) { lock (Topics) return Topics.Contains(topic); }

        /// <summary>One send at a time per socket; a socket that has gone is skipped.</summary>
        public async Task SendAsync(string text)
        {
            await _send.WaitAsync();
            try { await Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { }
            finally { _send.Release(); }
        }
    }
}
