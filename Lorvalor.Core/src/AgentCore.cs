using System.Net;
using System.Net.Sockets;
using Lorvalor.Protocol;

namespace Lorvalor.Core;

/// <summary>
/// Owns the listener, the relay and every phone link. All state changes run on _queue: public
/// members only post work, and the callbacks from the streamer, the relay and the accept loop post
/// back onto it. At most one link is _active, and only that link drives the streamer and input.
/// </summary>
public sealed class AgentCore : IDisposable
{
    private readonly IPlatform _platform;
    private readonly IScreenStreamer _streamer;
    private readonly IInputSink _input;
    private readonly TrustStore _trust;
    private readonly ILog _log;
    private readonly SerialQueue _queue;
    private readonly int _preferredPort;

    private TcpListener? _listener;
    private readonly HashSet<IPhoneLink> _links = [];
    private IPhoneLink? _active;
    private LanSession? _pairing;
    private (LanSession Link, HelloInfo Info)? _awaitingApproval;
    private LanSession? _approvedPairing;
    public event Action<AgentStatus>? StatusChanged;
    public event Action<string?>? PairingCodeChanged;
    public event Action<string?>? PairingRequestChanged;
    public event Action<IReadOnlyList<PairedDevice>>? DevicesChanged;
    public event Action<bool>? RelayChanged;
    public event Action<string, DateTimeOffset?>? UnlockChanged;

    private int _streamPixels = 1920;
    private uint? _selectedDisplay;
    private int _inFlight;
    private const int ThrottleAt = 3;

    // When capture outruns the link, pictures queue behind each other and
    // the phone shows something older than the display already does. The
    // cure here is not to defer pictures but to drop the rest of a dependent
    // run and wait for the next one that stands on its own. When something
    // has to give, the sharpness is what goes.
    private bool _waitingForKeyframe;
    private int _streamGeneration;
    private int _dropped, _keyframesAsked;
    private DateTime _lastDropReport = DateTime.UtcNow;

    private readonly Func<string, IRelayChannel>? _relayFactory;
    private readonly IceServerProvider? _ice;
    private IRelayChannel? _relay;
    private readonly Dictionary<string, RtcPhoneSession> _rtcSessions = [];
    private readonly Dictionary<string, List<SignalMessage.Candidate>> _pendingOffers = [];

    private volatile RemoteAccess _remoteAccess;
    private DateTimeOffset? _unlockedUntil;
    public static readonly TimeSpan UnlockDuration = TimeSpan.FromHours(1);

    public AgentCore(Identity identity, IPlatform platform, IScreenStreamer streamer,
        IInputSink input, TrustStore trust, ILog log, int port = LorvalorConst.Port,
        Func<string, IRelayChannel>? relayFactory = null, IceServerProvider? ice = null)
    {
        _relayFactory = relayFactory;
        _ice = ice;
        _remoteAccess = ParseMode(trust.RemoteAccess);
        Identity = identity;
        _platform = platform;
        _streamer = streamer;
        _input = input;
        _trust = trust;
        _log = log;
        _preferredPort = port;
        _queue = new SerialQueue(log);

        _streamer.FormatReady += format => _queue.Post(() =>
        {
            // The phone may apply new parameters, so the decoder has to be
            // rebuilt from them at once. On the internet the current
            // parameters go only in the keyframes; a list sent later would
            // race the picture it describes.
            if (_active is RtcPhoneSession live) live.SetFormat(format);
            else SendVideo(FrameKind.VideoFormat, format.Encode(), true);
        });
        _streamer.FrameReady += frame =>
        {
            // The stamp travels with the frame rather than being read at
            // send time: how long it waits in the queue is part of what a
            // phone perceives as lag, and reading the clock afterwards
            // would hide it.
            var posted = System.Diagnostics.Stopwatch.GetTimestamp();
            _queue.Post(() =>
            {
                if (_active is RtcPhoneSession live) live.SendFrame(frame, posted);
                else SendVideo(FrameKind.VideoFrame, frame.Encode(), frame.IsKeyframe);
            });
        };
        _streamer.AudioReady += packet => _queue.Post(() =>
        {
            // Audio goes only to the authenticated active link.
            if (_active is { IsAuthenticated: true } link) link.SendAudio(packet);
        });
        _streamer.Stopped += reason => _queue.Post(() =>
        {
            _log.Info($"capture stopped: {reason}");
            // When capture stops, the active link is ended.
            _active?.Cancel();
        });
    }

    public Identity Identity { get; }
    public int Port { get; private set; }

    public void Start() => _queue.Post(() =>
    {
        Report(new AgentStatus.Starting());
        StartLan();
        ApplyRemoteAccess();
        PublishDevices();
    });

    public RemoteAccess RemoteAccess => _remoteAccess;

    public void SetRemoteAccess(RemoteAccess mode) => _queue.Post(() =>
    {
        _remoteAccess = mode;
        _trust.RemoteAccess = mode.ToString().ToLowerInvariant();
        // Any mode change ends an unlock. Pending timers then find a different value and do
        // nothing.
        _unlockedUntil = null;
        _log.Info($"remote access: {mode}");
        ApplyRemoteAccess();
    });

    public void Disconnect() => _queue.Post(() => _active?.Cancel());

    public void ApprovePairing() => _queue.Post(() =>
    {
        if (_awaitingApproval is not { } pending) return;
        _awaitingApproval = null;
        PairingRequestChanged?.Invoke(null);
        // The link may have ended between the request and the approval.
        if (!_links.Contains(pending.Link)) return;
        _approvedPairing = pending.Link;
        Authenticate(pending.Info, pending.Link);
    });

    public void RejectPairing() => _queue.Post(() =>
    {
        _awaitingApproval = null;
        PairingRequestChanged?.Invoke(null);
        // Rejecting ends the link that is showing the code.
        _pairing?.Cancel();
    });

    public void ForgetDevice(string id) => _queue.Post(() =>
    {
        _trust.Forget(id);
        // Iterates a copy, so the set can change while links are cancelled.
        foreach (var link in _links.Where(l => l.VerifiedId == id).ToList()) link.Cancel();
        PublishDevices();
    });

    public void ForgetAllDevices() => _queue.Post(() =>
    {
        _trust.ForgetAll();
        _active?.Cancel();
        PublishDevices();
    });

    public void PushClipboard(string text) => Push(new Control.Clipboard(text));

    public void Push(Control control) => _queue.Post(() =>
    {
        if (_active is { IsAuthenticated: true } link) link.SendControl(control);
    });
    private void StartLan()
    {
        try
        {
            // Falls back to port 0, which lets the OS choose any free port.
            _listener = Listen(_preferredPort) ?? Listen(0);
            if (_listener is null) throw new SocketException((int)SocketError.AddressAlreadyInUse);
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _log.Info($"listening on {Port} as {Identity.Id}");
            Report(new AgentStatus.Waiting(Port));
            _ = Task.Run(AcceptLoopAsync);
        }
        catch (Exception ex)
        {
            Report(new AgentStatus.Failed(ex.Message));
        }
    }

    private static TcpListener? Listen(int port)
    {
        try
        {
            var listener = new TcpListener(IPAddress.IPv6Any, port);
            // DualMode lets the IPv6 socket accept IPv4 clients as well.
            listener.Server.DualMode = true;
            listener.Start();
            return listener;
        }
        catch (SocketException)
        {
            return null;
        }
    }

    private async Task AcceptLoopAsync()
    {
        // The loop ends once Dispose nulls or stops the listener.
        while (_listener is { } listener)
        {
            Socket socket;
            try
            {
                socket = await listener.AcceptSocketAsync();
            }
            catch (Exception ex) when (ex is ObjectDisposedException or SocketException)
            {
                break;
            }

            // Accepting runs off the queue; the session itself is set up on it.
            _queue.Post(() => AcceptLan(socket));
        }
    }

    private void AcceptLan(Socket socket)
    {
        var session = new LanSession(socket, Identity, _queue, _log);
        _log.Info($"lan {session.Remote}: connected");
        _links.Add(session);
        session.Secured += () =>
        {
            // The pairing code is shown only for an untrusted device whose session offers one.
            if (session.VerifiedId is { } id && !_trust.IsTrusted(id) && session.PairingCode is { } code)
            {
                _pairing = session;
                PairingCodeChanged?.Invoke(code);
            }
        };
        session.ControlReceived += control => Handle(control, session);
        session.Ended += () => Ended(session);
        session.Start();
    }

    /// <summary>
    /// Any unrecognised value, including an empty one, means On.
    /// </summary>
    private static RemoteAccess ParseMode(string value) => value switch
    {
        "standby" => RemoteAccess.Standby,
        "off" => RemoteAccess.Off,
        _ => RemoteAccess.On,
    };

    /// <summary>
    /// Expiry is decided by the clock, not by the timer. A probe arriving after `until` sees the
    /// computer locked even before the clear has run.
    /// </summary>
    private bool IsUnlocked => _unlockedUntil is { } until && until > DateTimeOffset.UtcNow;

    private void ApplyRemoteAccess()
    {
        // Without a relay factory, remote access modes have no effect; the LAN listener is
        // unaffected.
        if (_relayFactory is null) return;

        if (_remoteAccess == RemoteAccess.Off)
        {
            // Offers still waiting for their ICE servers are dropped too, so none starts a session
            // once the relay is gone.
            _pendingOffers.Clear();
            foreach (var session in _rtcSessions.Values.ToList()) session.Cancel();
            _relay?.Dispose();
            _relay = null;
            RelayChanged?.Invoke(false);
            return;
        }
        // On and Standby both keep the same relay, so switching between them doesn't reconnect.
        if (_relay is not null) return;

        // Connecting this early lets the relay answer it straight away while
        // the phone is next to the computer. It also keeps the web socket in
        // the agent rather than in the phone, which a sleeping OS pauses.
        var relay = _relayFactory(LorvalorCloud.TopicFor(Identity.Id));
        relay.Joined += joined => _queue.Post(() =>
        {
            // Events from a relay that has since been replaced or disposed are ignored.
            if (!ReferenceEquals(relay, _relay)) return;
            _log.Info(joined ? "relay joined" : "relay dropped");
            if (joined) _ice?.Prefetch();
            RelayChanged?.Invoke(joined);
        });
        relay.Broadcast += data => _queue.Post(() =>
        {
            if (ReferenceEquals(relay, _relay)) HandleSignal(data);
        });
        _relay = relay;
        relay.Connect();
    }

    private void HandleSignal(byte[] data)
    {
        SignalEnvelope envelope;
        SignalMessage message;
        try
        {
            envelope = SignalEnvelope.Parse(data);
            message = envelope.Open(Identity, _trust.KeyFor);
        }
        catch (Exception ex) when (ex is SignalException or System.Text.Json.JsonException
                                    or FormatException or KeyNotFoundException or InvalidOperationException)
        {
            return; // someone else's session, or noise
        }

        var name = _trust.NameOf(envelope.From) ?? "Eşleşmiş bir telefon";
        void Reply(SignalMessage answer) => Signal(answer, envelope.From, envelope.Session);

        switch (message)
        {
            case SignalMessage.Probe:
                if (_remoteAccess == RemoteAccess.Standby && !IsUnlocked)
                    Reply(new SignalMessage.Standby(_platform.ComputerName));
                else
                    Reply(new SignalMessage.Here(_platform.ComputerName, _active is not null));
                break;
            case SignalMessage.Unlock:
                // Outside standby there is nothing to unlock, so the phone just gets Here and no
                // timer starts.
                if (_remoteAccess != RemoteAccess.Standby)
                {
                    Reply(new SignalMessage.Here(_platform.ComputerName, _active is not null));
                    break;
                }
                var until = DateTimeOffset.UtcNow + UnlockDuration;
                _unlockedUntil = until;
                // Sent as whole seconds, so 12_345_600 ms becomes 12346.
                Reply(new SignalMessage.Unlocked(Math.Round(until.ToUnixTimeMilliseconds() / 1000.0)));
                _log.Info($"remote access unlocked by {name} until {until.LocalDateTime:HH:mm}");
                UnlockChanged?.Invoke(name, until);
                // The extra second lets the timer run after IsUnlocked has already turned false.
                // The until check stops a stale timer from clearing a newer unlock.
                _queue.PostAfter(UnlockDuration + TimeSpan.FromSeconds(1), () =>
                {
                    if (_unlockedUntil != until) return;
                    _unlockedUntil = null;
                    UnlockChanged?.Invoke(name, null);
                });
                break;
            case SignalMessage.Offer offer:
                if (_remoteAccess == RemoteAccess.Standby && !IsUnlocked)
                {
                    Reply(new SignalMessage.Standby(_platform.ComputerName));
                    break;
                }
                if (_rtcSessions.ContainsKey(envelope.Session) || _pendingOffers.ContainsKey(envelope.Session)) break;
                // Reserving the session before the ICE servers arrive means duplicate offers are
                // ignored. Candidates arriving in the meantime are buffered.
                _pendingOffers[envelope.Session] = [];
                _log.Info("internet session from " + name);
                _ = Task.Run(async () =>
                {
                    var servers = _ice is null ? LorvalorCloud.StunServers : await _ice.ServersAsync();
                    _queue.Post(() =>
                    {
                        // Taking the entry out makes sure a session is started once, and only
                        // while it is still pending.
                        if (!_pendingOffers.Remove(envelope.Session, out var early)) return;
                        StartRtc(envelope, offer.Sdp, servers, early);
                    });
                });
                break;
            case SignalMessage.Candidate candidate:
                if (_rtcSessions.TryGetValue(envelope.Session, out var peer)) peer.Add(candidate);
                else if (_pendingOffers.TryGetValue(envelope.Session, out var early)) early.Add(candidate);
                break;
            case SignalMessage.Bye:
                if (_rtcSessions.TryGetValue(envelope.Session, out var gone)) gone.Cancel();
                break;
            case SignalMessage.Forget:
                // The other side has removed this computer, so the two are
                // no longer paired in its terms. Forgetting here too means a
                // pairing that looks alive to the user is not merely hidden;
                // any link from that phone is closed as well.
                _log.Info(name + " removed this computer: forgetting it");
                _trust.Forget(envelope.From);
                foreach (var link in _links.Where(l => l.VerifiedId == envelope.From).ToList()) link.Cancel();
                PublishDevices();
                break;
            case SignalMessage.Here:
            case SignalMessage.Answer:
            case SignalMessage.Standby:
            case SignalMessage.Unlocked:
                break; // agents do not receive these
        }
    }

    private void StartRtc(SignalEnvelope envelope, string sdp, IReadOnlyList<IceServer> servers,
        List<SignalMessage.Candidate> early)
    {
        var session = new RtcPhoneSession(envelope.From, envelope.Session, servers, _queue, _log);
        _rtcSessions[envelope.Session] = session;
        _links.Add(session);
        session.Signal += message => Signal(message, envelope.From, envelope.Session);
        session.ControlReceived += control => Handle(control, session);
        // Only the active session may steer the shared streamer.
        session.KeyframeWanted += () => { if (ReferenceEquals(session, _active)) _streamer.RequestKeyframe(); };
        session.LinkChanged += (bitrate, hold) =>
        {
            if (!ReferenceEquals(session, _active)) return;
            _streamer.Bitrate = bitrate;
            _streamer.Throttled = hold;
        };
        session.Ended += () =>
        {
            // The session is removed from the map before the shared cleanup in Ended runs.
            _rtcSessions.Remove(session.Session);
            Ended(session);
        };
        session.Accept(sdp);
        // Buffered candidates are added after the offer is accepted, since they are checked
        // against the remote description.
        foreach (var candidate in early) session.Add(candidate);
    }

    private void Signal(SignalMessage message, string deviceId, string session)
    {
        // Messages are sealed with the device's stored key. With no relay or no key, nothing is
        // sent.
        if (_relay is null || _trust.KeyFor(deviceId) is not { } key) return;
        _relay.Send(SignalEnvelope.Seal(message, Identity, key, session).ToJson());
    }

    private void Handle(Control control, IPhoneLink link)
    {
        // Hello has to be answered whatever the transport: it is what brings
        // the link up in the first place, so it cannot wait for a session.
        if (control is Control.Hello hello)
        {
            Authenticate(hello.Info, link);
            return;
        }
        // Apart from Hello, controls are accepted only from the authenticated active link.
        if (!link.IsAuthenticated || !ReferenceEquals(link, _active)) return;
        switch (control)
        {
            case Control.RequestKeyframe:
                _streamer.RequestKeyframe();
                break;
            case Control.Ping ping:
                link.SendControl(new Control.Pong(ping.Stamp));
                break;
            case Control.Audio audio:
                _streamer.SendsAudio = audio.On;
                break;
            case Control.SelectDisplay sel:
                _selectedDisplay = sel.Id;
                // Picking a display restarts the stream, which makes any start still in flight
                // stale.
                Stream(link);
                break;
            case Control.ListDirectory list:
                link.SendControl(new Control.Directory(new DirectoryListing(
                    list.Path ?? "", null, [], "Windows'ta dosya erişimi yakında geliyor.")));
                break;
            case Control.FetchFile fetch:
                link.SendFile(new FileFrame.End(fetch.Id, "Windows'ta dosya erişimi yakında geliyor."));
                break;
            case Control.CancelFetch:
                break;
            case Control.Clipboard clipboard:
                _platform.SetClipboard(clipboard.Value);
                break;
            default:
                _input.Handle(control);
                break;
        }
    }

    private void Authenticate(HelloInfo hello, IPhoneLink link)
    {
        // Versions below the minimum are refused before anything else is checked.
        if (hello.Version < LorvalorConst.MinimumProtocolVersion)
        {
            link.Reject(Rejection.VersionMismatch);
            return;
        }
        if (!_platform.HasPermissions)
        {
            link.Reject(Rejection.PermissionsMissing); // no capture permission: nothing to show
            return;
        }
        // The device id in the hello must match the one the transport verified. Otherwise a known
        // phone's id could be claimed.
        if (link.VerifiedId is not { } deviceId || hello.DeviceId != deviceId)
        {
            link.Reject(Rejection.PinRequired);
            return;
        }

        string? newlyPaired = null;
        if (!_trust.IsTrusted(deviceId))
        {
            // Only a LAN session that shows a code and has its peer key can pair a new device.
            // Untrusted devices arriving over the internet are rejected.
            if (link is not LanSession { PairingCode: { } code, PeerKey: { } lanKey } lan) { link.Reject(Rejection.PinRequired); return; }
            if (hello.Pin is null) { link.Reject(Rejection.PinRequired); return; }
            if (!string.Equals(hello.Pin, code, StringComparison.Ordinal))
            {
                link.Reject(Rejection.WrongPin);
                return;
            }
            // The first hello with the right PIN only raises an approval request and parks the
            // link. ApprovePairing marks the link and replays the same hello, and this time the
            // device is trusted.
            if (!ReferenceEquals(_approvedPairing, lan))
            {
                _awaitingApproval = (lan, hello);
                PairingRequestChanged?.Invoke(hello.DeviceName);
                return;
            }
            // Cleared at once, so one approval pairs one hello only.
            _approvedPairing = null;
            _trust.Trust(deviceId, lanKey);
            newlyPaired = deviceId;
            _log.Info($"paired {hello.DeviceName} ({deviceId})");
        }

        if (ReferenceEquals(link, _pairing))
        {
            _pairing = null;
            PairingCodeChanged?.Invoke(null);
        }

        var previous = _active;
        if (previous is not null && !ReferenceEquals(previous, link))
        {
            // Only one session at a time: taking over must not leave the
            // previous phone's keys logically down.
            _active = null;
            _input.ReleaseAll();
            previous.Cancel();
        }
        link.IsAuthenticated = true;
        link.Name = hello.DeviceName;
        _trust.Seen(deviceId, hello.DeviceName);
        PublishDevices();

        _active = link;
        // Flow-control state from the previous link must not throttle or drop frames for the new
        // one.
        _inFlight = 0;
        _streamer.Throttled = false;
        _waitingForKeyframe = false;
        _platform.WakeDisplay();
        _streamer.SendsAudio = true;
        // The internet link starts from a fixed bitrate and adjusts it as it
        // measures the connection; on the local network the encoder decides.
        _streamer.Bitrate = link is RtcPhoneSession ? 1_500_000 : null;
        // Over the internet the picture crosses a small uplink, so it is sent
        // smaller: the phone scales it up anyway, and detail it could never
        // have transmitted is better spent in the seconds instead.
        _streamPixels = Math.Clamp(hello.MaxPixels, 960, link is RtcPhoneSession ? 1600 : 3840);

        Stream(link, () => Report(new AgentStatus.Connected(hello.DeviceName, link is RtcPhoneSession)), newlyPaired);
    }

    private void Stream(IPhoneLink link, Action? done = null, string? newlyPaired = null)
    {
        var pixels = _streamPixels;
        var display = _selectedDisplay;
        // Every later Stream call and every Ended bumps the generation. A start that finishes
        // after either of those does nothing.
        var generation = ++_streamGeneration;
        _ = Task.Run(async () =>
        {
            try
            {
                // The shared capturer either already exists (a second phone)
                // or is created now; either way we only ask for keyframes.
                var shared = await _streamer.StartAsync(pixels, display);
                _queue.Post(() =>
                {
                    // A phone that has left, or a newer start, makes this
                    // one stale.
                    if (!ReferenceEquals(link, _active) || generation != _streamGeneration) return;
                    _input.Attach(shared.Id);
                    link.SendControl(new Control.Welcome(new WelcomeInfo(
                        _platform.ComputerName, shared.Width, shared.Height,
                        shared.VideoWidth, shared.VideoHeight, Identity.PublicKey,
                        shared.All, shared.Id,
                        ProtocolVersion: LorvalorConst.ProtocolVersion,
                        AgentVersion: _platform.AgentVersion,
                        Platform: _platform.PlatformName)));
                    _streamer.RequestKeyframe();
                    done?.Invoke();
                });
            }
            catch (Exception ex)
            {
                _log.Error("capture failed", ex);
                _queue.Post(() =>
                {
                    // A pairing made for a session that never got a picture
                    // is undone.
                    if (newlyPaired is not null)
                    {
                        // The device was trusted in this same Authenticate call. Forgetting it
                        // means the phone has to pair again.
                        _trust.Forget(newlyPaired);
                        PublishDevices();
                    }
                    link.Reject(Rejection.PermissionsMissing);
                });
            }
        });
    }

    private void Ended(IPhoneLink link)
    {
        _links.Remove(link);
        _log.Info($"link ended ({link.Name})");
        if (ReferenceEquals(link, _pairing))
        {
            _pairing = null;
            PairingCodeChanged?.Invoke(null);
        }
        if (ReferenceEquals(_awaitingApproval?.Link, link))
        {
            _awaitingApproval = null;
            PairingRequestChanged?.Invoke(null);
        }
        // If an internet phone leaves during an unlock, the unlock is cut to 60 seconds. That
        // doesn't happen if the mode changed, a new unlock was granted, or another internet
        // session is active by then.
        if (link is RtcPhoneSession && link.IsAuthenticated && _remoteAccess == RemoteAccess.Standby
            && _unlockedUntil is { } until)
        {
            var name = link.Name;
            _queue.PostAfter(TimeSpan.FromSeconds(60), () =>
            {
                if (_remoteAccess != RemoteAccess.Standby || _unlockedUntil != until || _active is RtcPhoneSession) return;
                _unlockedUntil = null;
                UnlockChanged?.Invoke(name, null);
            });
        }
        if (!ReferenceEquals(link, _active)) return;

        _active = null;
        _input.ReleaseAll();
        _selectedDisplay = null;
        _streamGeneration++; // a start still in the air must not attach the next phone
        _streamer.StopAsync();
        Report(new AgentStatus.Waiting(Port));
    }

    private void SendVideo(FrameKind kind, byte[] payload, bool isKeyframe)
    {
        // Only LAN links use this path; internet sessions pace their own frames.
        if (_active is not LanSession { IsAuthenticated: true } link) return;

        // Keyframes and parameter lists always pass, even with a deep backlog, and a keyframe ends
        // the wait. Other frames are dropped while waiting or once more than 6 sends are pending.
        // One keyframe request covers the whole run: the 7th and 8th pending frames give 2 drops
        // but only 1 request.
        if (isKeyframe) _waitingForKeyframe = false;
        else if (_waitingForKeyframe || _inFlight > 6)
        {
            // Either this frame stands on a picture we already threw away, or
            // the link cannot hold what is coming anyway. Drop the lot and
            // ask for a picture that stands on its own.
            _dropped++;
            if (!_waitingForKeyframe)
            {
                _waitingForKeyframe = true;
                _keyframesAsked++;
                _streamer.RequestKeyframe();
            }
            ReportDrops();
            return;
        }

        _inFlight++;
        // Throttling starts at 3 pending sends, well before the drop limit of 6. The encoder gets
        // the chance to ease off before pictures are thrown away.
        _streamer.Throttled = _inFlight >= ThrottleAt;
        link.Send(kind, payload, () => _queue.Post(() =>
        {
            // Authenticate resets _inFlight to 0 while sends for an earlier link may still
            // complete. Without the floor, those completions would drive the count negative.
            _inFlight = Math.Max(0, _inFlight - 1);
            _streamer.Throttled = _inFlight >= ThrottleAt;
        }));
    }

    private void ReportDrops()
    {
        // Logs at most once every 5 seconds, with counts since the last report.
        if ((DateTime.UtcNow - _lastDropReport).TotalSeconds < 5) return;
        _log.Info($"link backed up: dropped {_dropped} pictures, asked for {_keyframesAsked} keyframes in 5 s");
        _dropped = _keyframesAsked = 0;
        _lastDropReport = DateTime.UtcNow;
    }

    private void PublishDevices() => DevicesChanged?.Invoke(_trust.Devices);

    private void Report(AgentStatus status) => StatusChanged?.Invoke(status);

    public void Dispose()
    {
        // Teardown is posted, so it runs after work already queued, and Dispose returns before it
        // finishes.
        _queue.Post(() =>
        {
            _listener?.Stop();
            _listener = null;
            _relay?.Dispose();
            _relay = null;
            foreach (var link in _links.ToList()) link.Cancel();
        });
    }
}
