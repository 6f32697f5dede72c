/*
 * Runs one accepted TCP connection as the responder of a two-message handshake, then seals and
 * opens every later frame with the resulting session. Start launches a receive loop and a send
 * loop; sends pass through a single-reader channel, so only the send loop writes to the socket,
 * and a frame's callback runs after it is written, dropped or left over at shutdown. Received
 * frames advance the handshake until the session exists; after that, sealed frames are opened and
 * split into inner frames, and control messages are raised on the serial queue. Both loops, the
 * timeouts and rejection all end in Cancel, which raises Ended at most once.
 */
using System.Net.Sockets;
using System.Threading.Channels;
using Lorvalor.Protocol;

namespace Lorvalor.Core;

/// An accepted TCP connection. Responder side of the handshake.
public sealed class LanSession : IPhoneLink
{
    /// <summary>
    /// Checked on the queue this long after Start; with no session yet, the connection is
    /// cancelled.
    /// </summary>
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Measured from the second handshake message; if IsAuthenticated is still false then, the
    /// connection is cancelled.
    /// </summary>
    private static readonly TimeSpan PairingTimeout = TimeSpan.FromSeconds(180);

    private readonly Socket _socket;
    private readonly SecureHandshake.Responder _responder;
    private readonly SerialQueue _queue;
    private readonly ILog _log;
    private SecureSession? _secure;
    /// <summary>
    /// Counts handshake frames received: 1 gets an Accept reply, 2 completes the session, and any
    /// later one throws.
    /// </summary>
    private int _handshakeStep;
    private int _ended;
    /// <summary>
    /// Bytes of encoded file frames queued but not yet written or dropped.
    /// </summary>
    private int _fileBacklog;
    /// <summary>
    /// Audio packets in flight, held to at most 8 by SendAudio.
    /// </summary>
    private int _audioBacklog;
    public byte[]? PeerKey { get; private set; }
    public string? PairingCode { get; private set; }
    public string? VerifiedId => PeerKey is null ? null : Identity.IdFor(PeerKey);
    public string Remote { get; }
    public string Name { get; set; } = "";
    public bool IsAuthenticated { get; set; }
    public bool WantsEncodedVideo => true;
    public int FileBacklog => Volatile.Read(ref _fileBacklog);
    public event Action? Secured, Ended;
    public event Action<Control>? ControlReceived;

    /// <summary>
    /// Holds payloads already framed by Send; sealing happens in the send loop, one frame at a time
    /// in dequeue order.
    /// </summary>
    private readonly Channel<(byte[] Payload, FrameKind Kind, Action? Done)> _outbox =
        Channel.CreateUnbounded<(byte[], FrameKind, Action?)>(
            new UnboundedChannelOptions { SingleReader = true });
    private readonly CancellationTokenSource _stop = new();

    public LanSession(
        Socket socket,
        Identity identity,
        SerialQueue queue,
        ILog log)
    {
        _socket = socket;
        // NoDelay turns off Nagle batching so small frames go out at once.
        _socket.NoDelay = true;
        _socket.SendBufferSize = 262_144;
        _responder = new(identity, null);
        _queue = queue;
        _log = log;
        Remote = socket.RemoteEndPoint?.ToString() ?? "?";
    }


    public void Start()
    {
        _ = Task.Run(ReceiveLoopAsync);
        _ = Task.Run(SendLoopAsync);
        _queue.PostAfter(HandshakeTimeout, () =>
        {
            if (_secure is null) Cancel();
        });
    }

    public void Send(FrameKind kind, byte[] payload, Action? done = null)
    {
        // Until the session exists, nothing but handshake frames can be sent, since every other
        // kind needs sealing. A frame dropped here still runs done, like one the closed outbox
        // refuses.
        if (_secure is null && kind != FrameKind.Handshake) { done?.Invoke(); return; }
        // An unbounded channel refuses a write only after Cancel has completed it.
        if (!_outbox.Writer.TryWrite((Framing.Frame(kind, payload), kind, done)))
            done?.Invoke();
    }

    async Task SendLoopAsync()
    {
        // However the loop ends, callbacks still queued are run so the backlog counters come back
        // down, then Cancel is posted.
        try
        {
            await foreach (var (payload, kind, done) in
                           _outbox.Reader.ReadAllAsync(_stop.Token))
            {
                // Non-handshake frames are framed twice: a Control payload becomes Frame(Control,
                // json) in Send, is sealed here, then wrapped in Frame(Sealed, ...); the receiver
                // undoes this with its outer and inner parsers.
                byte[] wire = kind == FrameKind.Handshake ? payload
                                   : Framing.Frame(FrameKind.Sealed, _secure!.Seal(payload));
                await _socket.SendAsync(wire, SocketFlags.None, _stop.Token);
                done?.Invoke();
            }
        }
        catch (Exception e) when (e is OperationCanceledException
                                    or SocketException or ObjectDisposedException) { }
        while (_outbox.Reader.TryRead(out var leftover)) leftover.Done?.Invoke();
        _queue.Post(Cancel);
    }

    public void SendControl(Control control) => Send(FrameKind.Control, control.ToJson());

    public void SendFile(FileFrame frame, Action? done = null)
    {
        var payload = frame.Encode();
        // Counted before queueing and released in the callback, so a 4,096-byte frame raises
        // FileBacklog by 4,096 until it is written or dropped.
        Interlocked.Add(ref _fileBacklog, payload.Length);
        Send(FrameKind.File, payload, () =>
        {
            Interlocked.Add(ref _fileBacklog, -payload.Length);
            done?.Invoke();
        });
    }

    public void SendAudio(AudioPacket packet)
    {
        // With 8 packets in flight, new ones are dropped rather than queued.
        if (Volatile.Read(ref _audioBacklog) >= 8) return;
        Interlocked.Increment(ref _audioBacklog);
        Send(FrameKind.Audio, packet.Encode(), () => Interlocked.Decrement(ref _audioBacklog));
    }

    /// <summary>
    /// Cancel waits for the rejection frame's callback, so the frame is written before the socket
    /// closes.
    /// </summary>
    public void Reject(Rejection reason) =>
        Send(FrameKind.Control,
             new Control.Rejected(reason).ToJson(),
             () => _queue.Post(Cancel));

    public void Cancel()
    {
        // Cancelling the token stops both loops, and completing the writer makes later Send calls
        // run their callbacks at once.
        _stop.Cancel();
        _outbox.Writer.TryComplete();
        try { _socket.Shutdown(SocketShutdown.Both); } catch { }
        _socket.Close();
        // Cancel can run several times, from both loops and the timeouts; Finish keeps Ended to
        // one raise.
        Finish();
    }

    async Task ReceiveLoopAsync()
    {
        var outer = new FrameParser();
        // Created once per connection, so any state it keeps carries across sealed frames.
        var inner = new FrameParser();
        var buffer = new byte[65_536];
        try
        {
            int n;
            // A read of 0 bytes means the peer closed the stream.
            while (
            !_stop.IsCancellationRequested
            &&
            (n = await _socket.ReceiveAsync(buffer, SocketFlags.None, _stop.Token)) > 0)
            {
                foreach (var (kind, payload) in outer.Append(buffer.AsSpan(0, n)))
                    if (!Handle(kind, payload, inner)) return;
            }
        }
        catch (Exception e) when (e is OperationCanceledException or SocketException
                                    or ObjectDisposedException) { }
        catch (Exception e) { _log.Info($"lan {Remote}: closing, {e.GetType().Name}: {e.Message}"); }
        finally { _queue.Post(Cancel); }
    }

    /// Returns false to stop reading.
    private bool Handle(FrameKind kind, byte[] payload, FrameParser inner)
    {
        if (_secure is null)
        {
            // Protocol errors thrown here reach the receive loop's general catch, are logged, and
            // end in Cancel.
            if (kind != FrameKind.Handshake) throw new HandshakeException("expected handshake");
            switch (++_handshakeStep)
            {
                case 1:
                    Send(FrameKind.Handshake, _responder.Accept(payload));
                    break;
                case 2:
                    var result = _responder.Finish(payload);
                    PeerKey = result.PeerKey;
                    PairingCode = result.Code;
                    // Once this is set, Send accepts frames of every kind.
                    _secure = result.Session;
                    // Events are raised on the serial queue, not on the receive thread.
                    _queue.Post(() => Secured?.Invoke());
                    _queue.PostAfter(PairingTimeout, () =>
                    {
                        if (!IsAuthenticated) Cancel();
                    });
                    break;
                default: throw new HandshakeException("extra handshake");
            }
            return true;
        }

        // After the handshake, every frame must be Sealed; a further Handshake frame throws.
        if (kind != FrameKind.Sealed) throw new HandshakeException("expected sealed frame");
        foreach (var (innerKind, innerPayload) in inner.Append(_secure.Open(payload)))
        {
            // Inner frames of any kind but Control are passed over here.
            if (innerKind == FrameKind.Control)
            {

                var control = Control.Parse(innerPayload);

                // Unknown control names are logged and skipped instead of ending the connection.
                if (control is Control.Unknown unknown)
                {
                    _log.Info($"lan {Remote}: ignoring unknown control '{unknown.Name}'");
                    continue;
                }

                _queue.Post(() => ControlReceived?.Invoke(control));
            }

        }
        return true;
    }
    private void Finish()
    {
        // The first caller swaps 0 to 1 and raises Ended; later callers see 1 and return.
        if (Interlocked.Exchange(ref _ended, 1) == 1) return;
        _queue.Post(() => Ended?.Invoke());
    }
}
