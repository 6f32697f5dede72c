namespace Lorvalor.Core;

using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// One party's side of a call: its WebSocket to a Supabase Realtime topic.
///
/// Each side connects to the same topic, and what one sends comes to the other
/// as a "signal" broadcast.
/// </summary>
public sealed class RealtimeChannel : IRelayChannel, IDisposable
{
    private RelayConfig _config;

    private ILog _log;

    private readonly string _topic;

    private readonly object _gate = new();

    /// <summary>What was sent before the topic was joined.</summary>
    private readonly List<byte[]> _outbox = [];

    private readonly CancellationTokenSource _stop = new();

    private ClientWebSocket? _socket;

    private readonly SemaphoreSlim _sendLock = new(1, 1);

    private int _ref;

    private string _joinRef = "";

    /// <summary>Whether the join's been acknowledged.</summary>
    private bool _joined;

    private bool _started;

    /// <summary>A payload the topic carried, handed over as the JSON sent.</summary>
    public event Action<byte[]>? Broadcast;

    /// <summary>
    /// Whether the topic's been joined. Before this, <see cref="Send"/> holds
    /// the envelope; the held envelopes go out once the join is acknowledged.
    /// It's false again whenever the channel drops.
    /// </summary>
    public event Action<bool>? Joined;

    public RealtimeChannel(RelayConfig config, string topic, ILog log)
    {
        _config = config; _log = log;
        // The server addresses topics with this prefix. The join and every message carry the
        // prefixed name.
        _topic = $"realtime:{topic}";
    }

    public void Connect()
    {
        // Only the first call starts the connection loop; later calls do nothing.
        lock (_gate) { if (_started) return; _started = true; }
        _ = Task.Run(RunAsync);
    }

    /// <summary>
    /// Connects, joins and listens until disposed. A dropped socket is tried again after a delay
    /// that doubles while connections fail and starts over after one that was joined, so an
    /// unreachable relay costs a quiet retry now and then.
    /// </summary>
    private async Task RunAsync()
    {
        var delay = MinRetry;
        while (!_stop.IsCancellationRequested)
        {
            var joined = false;
            using var socket = new ClientWebSocket();
            try
            {
                await socket.ConnectAsync(Endpoint, _stop.Token);
                _socket = socket;
                using var beating = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                var heartbeat = HeartbeatAsync(beating.Token);
                await JoinAsync();
                try { joined = await ReceiveAsync(socket); }
                finally { beating.Cancel(); await heartbeat; }
            }
            catch (Exception) when (!_stop.IsCancellationRequested)
            {
                // Unreachable, refused or dropped: the loop below tries again.
            }
            catch (OperationCanceledException) { }
            // A socket that drops mid-receive throws instead of returning, so whether it was
            // joined is read from the channel's state as well.
            lock (_gate) joined |= _joined;
            SetJoined(false);
            if (joined)
            {
                _log.Info("relay: connection dropped, reconnecting");
                delay = MinRetry;
            }
            try { await Task.Delay(delay, _stop.Token); }
            catch (OperationCanceledException) { break; }
            if (!joined) delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, MaxRetry.Ticks));
        }
    }

    private static readonly TimeSpan MinRetry = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan MaxRetry = TimeSpan.FromMinutes(1);

    /// <summary>Realtime takes the key and the Phoenix serializer version on the query string.</summary>
    private Uri Endpoint
    {
        get
        {
            var url = new UriBuilder(_config.Url);
            var query = $"apikey={Uri.EscapeDataString(_config.ApiKey)}&vsn=1.0.0";
            url.Query = url.Query.Length > 1 ? url.Query[1..] + "&" + query : query;
            return url.Uri;
        }
    }

    /// <summary>Sends the envelope, or keeps it until the topic is joined.</summary>
    public void Send(byte[] envelopeJson)
    {
        lock (_gate)
        {
            // The joined check and the add share the gate with the join reply's drain.
            if (!_joined) { _outbox.Add(envelopeJson); return; }
        }
        // Not awaited. A failure to send ends quietly in SendAsync.
        _ = SendBroadcastAsync(envelopeJson);
    }

    public void Dispose()
    {
        // Cancel first so the receive and heartbeat loops stop. The abort then ends any receive
        // still pending.
        _stop.Cancel();
        try { _socket?.Abort(); } catch { }
        SetJoined(false);
    }

    /// <summary>Server to client, until the socket's gone.</summary>
    private async Task<bool> ReceiveAsync(ClientWebSocket socket)
    {
        var joined = false;
        // A message may span several frames. They are appended until EndOfMessage, then handled as
        // one.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();

        while (socket.State == WebSocketState.Open && !_stop.IsCancellationRequested)
        {
            var result = await socket.ReceiveAsync(buffer, _stop.Token);
            if (result.MessageType == WebSocketMessageType.Close)
                break;

            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage)
                continue;

            // The bytes are copied out before the stream is reset for the next message.
            var outcome = Handle(message.ToArray());
            message.SetLength(0);

            if (outcome == Outcome.Joined) joined = true;
            // Returns whether this connection was ever joined.
            if (outcome == Outcome.Drop) break;
        }

        return joined;
    }

    private Outcome Handle(byte[] data)
    {
        JsonNode? node;
        // Messages that aren't JSON are ignored rather than ending the connection.
        try { node = JsonNode.Parse(data); }
        catch (JsonException) { return Outcome.None; }

        if (node is not JsonObject msg) return Outcome.None;

        switch (msg["event"]?.GetValue<string>())
        {
            // Only the reply to the current join counts. Replies to broadcasts and heartbeats
            // carry other refs.
            case "phx_reply" when string.Equals(
                msg["ref"]?.GetValue<string>(), _joinRef, StringComparison.Ordinal):

                if (string.Equals(
                    msg["payload"]?["status"]?.GetValue<string>(), "ok",
                    StringComparison.Ordinal))
                {
                    List<byte[]> held;
                    // Taken under the gate, sent outside it. Marked joined under the same gate as
                    // the drain, so a send after it goes directly instead of into an outbox
                    // already drained.
                    bool was;
                    lock (_gate) { held = [.. _outbox]; _outbox.Clear(); was = _joined; _joined = true; }
                    if (!was) Joined?.Invoke(true);
                    foreach (var envelope in held)
                        _ = SendBroadcastAsync(envelope);
                    return Outcome.Joined;
                }

                _log.Info($"relay: join refused {msg["payload"]?.ToJsonString()}");
                return Outcome.Drop;

            case "broadcast":
                // The topic relays whatever was sent as the payload it was given:
                // that's our envelope inside the relay's framing.
                var inner = msg["payload"]?["payload"];
                if (inner is not null)
                    Broadcast?.Invoke(Encoding.UTF8.GetBytes(inner.ToJsonString()));
                break;

            case "phx_error" or "phx_close":
                return Outcome.Drop;
        }

        return Outcome.None;
    }

    private Task JoinAsync()
    {
        // A fresh ref for each join, so a reply meant for an earlier join can't be taken for this
        // one.
        _joinRef = NextRef();
        return SendAsync(new JsonObject
        {
            ["topic"] = _topic,
            ["event"] = "phx_join",
            ["ref"] = _joinRef,
            ["join_ref"] = _joinRef,
            ["payload"] = new JsonObject
            {
                ["config"] = new JsonObject
                {
                    ["broadcast"] = new JsonObject { ["self"] = false, ["ack"] = false },
                    ["presence"] = new JsonObject { ["key"] = "" },
                    ["private"] = false,
                },
                ["access_token"] = _config.ApiKey,
            }
        });
    }

    /// <summary>Sends one envelope over the topic as a "signal" broadcast.</summary>
    private async Task SendBroadcastAsync(byte[] envelopeJson)
    {
        JsonNode? node;
        // An envelope that isn't valid JSON is dropped without a word.
        try { node = JsonNode.Parse(envelopeJson); }
        catch (JsonException) { return; }

        await SendAsync(new JsonObject
        {
            ["topic"] = _topic,
            ["event"] = "broadcast",
            ["ref"] = NextRef(),
            ["join_ref"] = _joinRef,
            ["payload"] = new JsonObject
            {
                ["type"] = "broadcast",
                ["event"] = "signal",
                ["payload"] = node,
            }
        });
    }

    private async Task HeartbeatAsync(CancellationToken cancel)
    {
        try
        {
            while (true)
            {
                // A heartbeat every 25 seconds on the "phoenix" topic keeps the server from
                // closing an idle socket.
                await Task.Delay(TimeSpan.FromSeconds(25), cancel);
                await SendAsync(new JsonObject
                {
                    ["topic"] = "phoenix",
                    ["event"] = "heartbeat",
                    ["payload"] = new JsonObject(),
                    ["ref"] = NextRef(),
                });
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task SendAsync(JsonObject message)
    {
        // The socket is read once. A send started before a reconnect goes to the old socket or
        // nowhere, never the new one.
        var socket = _socket;
        if (socket is null || socket.State != WebSocketState.Open) return;

        // SendAsync may be started without waiting for it and so reach this at any
        // time, including once the socket has been replaced, so each send stays
        // on the socket it was handed.
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
        // ClientWebSocket allows only one send at a time, so sends queue here.
        await _sendLock.WaitAsync();
        try
        {
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, _stop.Token);
        }
        catch (Exception failure) when (
            failure is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
            // The socket going, not there being nothing to send to.
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>Increasing: a message left behind by a closed socket matches none of them.</summary>
    private string NextRef() => Interlocked.Increment(ref _ref).ToString();

    private void SetJoined(bool value)
    {
        lock (_gate)
        {
            // Joined fires only when the state actually changes.
            if (_joined == value) return;
            _joined = value;
        }
        Joined?.Invoke(value);
    }

    private enum Outcome { None, Joined, Drop }
}
