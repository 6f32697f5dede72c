using Lorvalor.Protocol;
using SIPSorcery.Net;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;

namespace Lorvalor.Core;

/// <summary>
/// Feedback the phone sent back over RTCP, read from raw datagrams.
/// </summary>
internal sealed class RtcpFeedback
{
    /// <summary>The phone sent a PLI or FIR: it has lost the picture.</summary>
    public bool Keyframe { get; private set; }

    /// <summary>The most recent receiver report, RFC 3550 fixed point decoded.</summary>
    public (double FractionLost, int PacketsLost, uint Jitter)? Reception { get; private set; }

    /// <summary>Sequence numbers the phone reported missing.</summary>
    public List<ushort> Missing { get; } = new();

    /// <summary>Transport-CC arrivals: sequence number and relative time in seconds, lost ones have none.</summary>
    public List<(ushort Sequence, double? Arrived)> Arrivals { get; } = new();

    public static RtcpFeedback Read(ReadOnlySpan<byte> datagram)
    {
        var result = new RtcpFeedback();
        while (datagram.Length >= 4)
        {
            // The length field counts 32-bit words minus one, so 6 means a 28-byte packet. The
            // loop walks every packet of a compound datagram.
            var bytes = (BinaryPrimitives.ReadUInt16BigEndian(datagram[2..]) + 1) * 4;
            // A version other than 2, or a length past the datagram's end, stops reading there and
            // keeps what was already parsed.
            if (datagram[0] >> 6 != 2 || bytes > datagram.Length) break;
            var packet = datagram[..bytes];
            datagram = datagram[bytes..];
            // Strip RTCP padding before reading the type.
            if ((packet[0] & 0x20) != 0)
            {
                var padding = packet[^1];
                // A padding count that would cut into the 4-byte header is ignored, and the packet
                // is read as it stands.
                if (padding <= bytes - 4) packet = packet[..^padding];
            }
            // The low five bits are the report count for SR and RR and the message type for
            // feedback packets.
            var count = packet[0] & 0x1f;
            switch (packet[1])
            {
                // Only the first report block is read. In an SR it follows the 8-byte header and
                // 20 bytes of sender info; in an RR it follows the header and sender SSRC.
                case 200 when count > 0: result.ReadReception(packet, 28); break;
                case 201 when count > 0: result.ReadReception(packet, 8); break;
                // Under RTPFB (205), type 1 is generic NACK and 15 is transport-cc. Under PSFB
                // (206), 1 is PLI and 4 is FIR.
                case 205 when count == 1: result.ReadNack(packet); break;
                case 205 when count == 15: result.ReadArrivals(packet); break;
                case 206 when count is 1 or 4: result.Keyframe = true; break;
            }
        }
        return result;
    }

    private void ReadReception(ReadOnlySpan<byte> packet, int offset)
    {
        if (packet.Length < offset + 24) return;
        var block = packet[offset..];
        var lost = (block[5] << 16) | (block[6] << 8) | block[7];
        // Cumulative loss is a signed 24-bit count and goes negative when duplicates arrive.
        // 0xFFFFFF sign-extends to -1.
        if ((lost & 0x800000) != 0) lost -= 1 << 24;
        // The fraction lost is a byte over 256, so 64 reads as 0.25.
        Reception = (block[4] / 256.0, lost,
            BinaryPrimitives.ReadUInt32BigEndian(block[12..]));
    }

    private void ReadNack(ReadOnlySpan<byte> packet)
    {
        // Items start after the 12-byte header and two SSRCs. Each is a 16-bit id and a mask
        // covering the sixteen packets after it.
        for (var offset = 12; offset + 4 <= packet.Length; offset += 4)
        {
            var id = BinaryPrimitives.ReadUInt16BigEndian(packet[offset..]);
            var mask = BinaryPrimitives.ReadUInt16BigEndian(packet[(offset + 2)..]);
            Missing.Add(id);
            // Bit n marks id + n + 1 as missing. The ushort cast wraps, so id 65535 with bit 0 set
            // names 0. Duplicates across items are kept.
            for (var bit = 0; bit < 16; bit++)
                if ((mask & (1 << bit)) != 0) Missing.Add((ushort)(id + bit + 1));
        }
    }

    // The reference time ticks in 64 ms units; deltas are 250 µs,
    // a status of zero is a packet that was not received.
    private void ReadArrivals(ReadOnlySpan<byte> packet)
    {
        if (packet.Length < 20) return;
        var sequence = BinaryPrimitives.ReadUInt16BigEndian(packet[12..]);
        var count = BinaryPrimitives.ReadUInt16BigEndian(packet[14..]);
        // The 24-bit reference time counts 64 ms units, so 3 reads as 0.192 s. Each received
        // packet's delta is added onto it.
        var time = ((packet[16] << 16) | (packet[17] << 8) | packet[18]) * 0.064;
        var at = 20;
        var statuses = new List<int>(count);
        while (statuses.Count < count)
        {
            // A truncated chunk list returns before any arrival is recorded.
            if (at + 2 > packet.Length) return;
            var chunk = BinaryPrimitives.ReadUInt16BigEndian(packet[at..]);
            at += 2;
            // With the top bit clear, the chunk is a run: one 2-bit status repeated up to 8191
            // times. Top bits 10 hold fourteen 1-bit statuses and 11 hold seven 2-bit ones.
            // Statuses beyond the packet count are dropped.
            if ((chunk & 0x8000) == 0)
            {
                for (var run = chunk & 0x1fff; run > 0 && statuses.Count < count; run--)
                    statuses.Add((chunk >> 13) & 3);
            }
            else if ((chunk & 0x4000) == 0)
                for (var bit = 13; bit >= 0 && statuses.Count < count; bit--)
                    statuses.Add((chunk >> bit) & 1);
            else
                for (var bit = 12; bit >= 0 && statuses.Count < count; bit -= 2)
                    statuses.Add((chunk >> bit) & 3);
        }
        foreach (var status in statuses)
        {
            double? delta = null;
            // Status 1 carries an unsigned one-byte delta and 2 a signed two-byte one, both in 250
            // µs units, so a byte of 4 adds 0.001 s. Statuses 0 and 3 carry none and get no
            // arrival time.
            if (status == 1)
            {
                // Running out of delta bytes returns, keeping the arrivals recorded so far.
                if (at + 1 > packet.Length) return;
                delta = packet[at++] * 0.00025;
            }
            else if (status == 2)
            {
                if (at + 2 > packet.Length) return;
                delta = BinaryPrimitives.ReadInt16BigEndian(packet[at..]) * 0.00025;
                at += 2;
            }
            if (delta is not null) time += delta.Value;
            // The sequence number wraps from 65535 to 0.
            Arrivals.Add((sequence++, delta is null ? null : time));
        }
    }
}

/// <summary>
/// WebRTC (SRTP-SDES) <see cref="IPhoneLink"/> using SIPSorcery.
/// </summary>
/// <remarks>
/// SIPSorcery runs all its event callbacks on its own threads, so every
/// event is re-posted onto the owner's <see cref="SerialQueue"/>. That is
/// what lets the agent treat RTC, relay and UDP sessions identically —
/// nothing downstream knows or cares which transport is underneath.
/// <para>
/// Packetising is the job of <see cref="RtpVideoSender"/>; this class only
/// owns the peer connection, the tap that passes RTCP to that
/// sender's congestion control, and the data channels.
/// </para>
/// </remarks>
public sealed partial class RtcPhoneSession : IPhoneLink
{
    private readonly SerialQueue _queue;
    private readonly ILog _log;
    private readonly RTCPeerConnection _peer;
    private RTCDataChannel? _control, _files;
    private bool _ended;
    private int _disconnectGeneration;
    private VideoFormat? _format;
    private bool _sentKeyframe;
    private int _payloadType = 96;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly uint _rtpBase = (uint)Random.Shared.Next();
    private readonly RtpVideoSender _video;
    private bool _tapped;
    private readonly BlockingCollection<string> _controlOut = new();
    private int _bitrate;
    private bool _hold;
    private readonly Timer _steer;
    private TimeSpan _lastKeyframe, _keyframeAsked;

    public event Action<SignalMessage>? Signal;

    public event Action<Control>? ControlReceived;

    public event Action? Ended;

    public string DeviceId { get; }

    public string Session { get; }

    public string Name { get; set; } = "";

    public bool IsAuthenticated { get; set; }

    /// <summary>Confirmed identity of this phone peer (<see cref="IPhoneLink.VerifiedId"/>).</summary>
    public string? VerifiedId => DeviceId;
    public bool WantsEncodedVideo => true;
    public int FileBacklog => (int)(_files?.bufferedAmount ?? 0);

    public event Action? KeyframeWanted;

    public RtcPhoneSession(
        string deviceId, string session, IReadOnlyList<IceServer> iceServers,
        SerialQueue queue, ILog log)
    {
        DeviceId = deviceId;
        Session = session;
        _queue = queue;
        _log = log;
        _peer = new RTCPeerConnection(new RTCConfiguration
        {
            iceServers = IceServersFor(iceServers),
            bundlePolicy = RTCBundlePolicy.max_bundle,
            // The phone offers NACK and transport-cc feedback.
            X_UseRtpFeedbackProfile = true,
            // Development lever: force the real TURN path without
            // changing anything a caller would use.
            iceTransportPolicy = Environment.GetEnvironmentVariable("LORVALOR_RELAY_ONLY") == "1"
                ? RTCIceTransportPolicy.relay
                : RTCIceTransportPolicy.all,
        });
        _video = new RtpVideoSender(_peer, log);
        _steer = new Timer(_ => SteerVideo(), null, 50, 50);
        new Thread(ControlSender) { IsBackground = true, Name = "lorvalor rtc control" }.Start();

        _peer.onicecandidate += candidate =>
        {
            if (candidate is null) return;
            // The line gets a "candidate:" prefix when it lacks one. A missing sdpMid becomes "0".
            var ice = new SignalMessage.Candidate(
                candidate.candidate.StartsWith("candidate:", StringComparison.Ordinal)
                    ? candidate.candidate : "candidate:" + candidate,
                candidate.sdpMid ?? "0",
                candidate.sdpMLineIndex);
            _queue.Post(() => Signal?.Invoke(ice));
        };
        _peer.onconnectionstatechange += state => _queue.Post(() => ConnectionChanged(state));
        _peer.ondatachannel += channel => _queue.Post(() => Opened(channel));
    }

    /// <summary>
    /// Reads the phone's RTCP feedback as it is decrypted.
    /// </summary>
    /// <remarks>
    /// Each stream's SRTCP decryption is wrapped so the decrypted bytes
    /// are read here as well; the library still receives them unchanged.
    /// </remarks>
    private void TapFeedback()
    {
        // The connected state can come back after a disconnect. Without this guard, each reconnect
        // would wrap the decryptors again and every packet would be read twice.
        if (_tapped) return;
        _tapped = true;
        foreach (var stream in _peer.VideoStreamList.Cast<MediaStream>()
                     .Concat(_peer.AudioStreamList))
        {
            var context = stream.GetSecurityContext();
            if (context is null) continue;
            var decrypt = context.UnprotectRtcpPacket;
            stream.SetSecurityContext(
                context.ProtectRtpPacket, context.UnprotectRtpPacket, context.ProtectRtcpPacket,
                (byte[] packet, int length, out int decrypted) =>
                {
                    // This runs on a SIPSorcery thread. A result of 0 is a successful decrypt, and
                    // only then are the bytes read, clamped to the buffer length.
                    var result = decrypt(packet, length, out decrypted);
                    if (result == 0)
                        Received(RtcpFeedback.Read(packet.AsSpan(
                            0, Math.Min(decrypted, packet.Length))));
                    return result;
                });
        }
    }

    private void Received(RtcpFeedback feedback)
    {
        _video.Receive(feedback);
        // Transport-CC arrivals steer the encoder as they come, not only
        // on the timer.
        if (feedback.Arrivals.Count > 0) SteerVideo();
        if (feedback.Keyframe) _queue.Post(() => KeyframeWanted?.Invoke());
    }

    private static List<RTCIceServer> IceServersFor(IReadOnlyList<IceServer> servers)
    {
        var result = new List<RTCIceServer>();
        foreach (var server in servers)
            foreach (var url in server.Urls)
                // turns: entries are left out; the plain TURN and STUN
                // entries are what carry the connection.
                if (!url.StartsWith("turns:", StringComparison.OrdinalIgnoreCase))
                    result.Add(new RTCIceServer
                    {
                        urls = url,
                        username = server.Username,
                        credential = server.Credential,
                    });
        return result;
    }

    public void Accept(string offerSdp)
    {
        try
        {
            // Any failure, including a refused offer, is logged and cancels the session, which
            // raises Ended.
            var choice = PickH264(offerSdp) ?? throw new InvalidOperationException(
                "the phone offered no H.264 the agent can send");
            _payloadType = choice.ID;
            var extensions = new Dictionary<int, RTPHeaderExtension>();
            if (PickTransportSequence(offerSdp) is { } id)
                extensions[id] = _video.Sequence = new TransportWideCCExtension(id);
            // The send-only track with the single chosen format must exist before the offer is
            // applied, so the answer's video section is built against it.
            _peer.addTrack(new MediaStreamTrack(
                SDPMediaTypesEnum.video, false, new() { choice },
                MediaStreamStatusEnum.SendOnly, headerExtensions: extensions));
            var set = _peer.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = offerSdp });
            if (set != SetDescriptionResultEnum.OK)
                throw new InvalidOperationException($"offer refused: {set}");

            var answer = _peer.createAnswer();
            _peer.setLocalDescription(answer);
            _log.Info($"rtc {Session[..Math.Min(8, Session.Length)]}: " +
                      $"answering with H.264 {choice.Rtpmap} {choice.Fmtp}");
            // Declare the video feedback the phone should send.
            var sdp = WithVideoFeedback(answer.sdp, _payloadType);
            Signal?.Invoke(new SignalMessage.Answer(sdp));
        }
        catch (Exception ex)
        {
            _log.Error("rtc offer failed", ex);
            Cancel();
        }
    }

    public void Add(SignalMessage.Candidate candidate)
    {
        try
        {
            _peer.addIceCandidate(new RTCIceCandidateInit
            {
                candidate = candidate.Sdp,
                sdpMid = candidate.SdpMid ?? "0",
                sdpMLineIndex = (ushort)candidate.SdpMLineIndex,
            });
        }
        catch (Exception ex)
        {
            _log.Info("rtc candidate ignored: " + ex.Message);
        }
    }

    /// <summary>
    /// Declares the per-packet feedback the source reads, next to the
    /// payload type's rtpmap line.
    /// </summary>
    internal static string WithVideoFeedback(string sdp, int payloadType)
    {
        var newline = sdp.Contains("\r\n") ? "\r\n" : "\n";
        var lines = sdp.Split(newline).ToList();
        var rtpmap = lines.FindIndex(l => l.StartsWith($"a=rtpmap:{payloadType} ", StringComparison.Ordinal));
        if (rtpmap < 0) return sdp;
        // Only absent feedback lines are added, right after the rtpmap line. For type 102, the
        // first is "a=rtcp-fb:102 nack".
        var added = new[] { "nack", "nack pli", "ccm fir", "transport-cc" }
            .Where(kind => !lines.Contains($"a=rtcp-fb:{payloadType} {kind}"))
            .Select(kind => $"a=rtcp-fb:{payloadType} {kind}");
        lines.InsertRange(rtpmap + 1, added);
        return string.Join(newline, lines);
    }

    /// <summary>
    /// The header-extension id the offer's video section binds to
    /// transport-cc, if it fits the one-byte form (1–14).
    /// </summary>
    internal static int? PickTransportSequence(string sdp)
    {
        var video = sdp.IndexOf("m=video", StringComparison.Ordinal);
        if (video < 0) return null;
        // The section ends at the next m= line, so an extmap from another section is never picked
        // up.
        var next = sdp.IndexOf("\nm=", video, StringComparison.Ordinal);
        var section = next < 0 ? sdp[video..] : sdp[video..next];
        var match = TransportSequence().Match(section);
        // Ids outside 1–14 do not fit the one-byte header form and yield null.
        return match.Success && int.Parse(match.Groups[1].Value) is >= 1 and <= 14
            ? int.Parse(match.Groups[1].Value) : null;
    }

    [System.Text.RegularExpressions.GeneratedRegex(
        @"a=extmap:(\d+)(?:/\w+)? \S*transport-wide-cc-extensions-01")]
    private static partial System.Text.RegularExpressions.Regex TransportSequence();

    [System.Text.RegularExpressions.GeneratedRegex(
        @"a=rtpmap:(\d+) H264/90000", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex H264Rtpmap();

    /// <summary>
    /// The offered H.264 payload type with packetization mode 1 and the
    /// highest-ranked profile: High, then Main, then anything else.
    /// </summary>
    internal static SDPAudioVideoMediaFormat? PickH264(string sdp)
    {
        var lines = sdp.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        (int Id, string Fmtp, int Rank)? best = null;
        foreach (System.Text.RegularExpressions.Match match in H264Rtpmap().Matches(sdp))
        {
            var id = int.Parse(match.Groups[1].Value);
            var fmtp = lines.FirstOrDefault(l => l.StartsWith($"a=fmtp:{id} ", StringComparison.Ordinal))
                           ?.Substring($"a=fmtp:{id} ".Length) ?? "";
            // Mode 1 allows the fragmented NAL units that mode 0 forbids.
            if (!fmtp.Contains("packetization-mode=1")) continue;
            var profile = System.Text.RegularExpressions.Regex.Match(
                fmtp, "profile-level-id=([0-9a-fA-F]{6})").Groups[1].Value.ToLowerInvariant();
            // Profile byte 64 is High and 4d is Main. A missing or other profile ranks 1.
            var rank = profile.StartsWith("64") ? 3 : profile.StartsWith("4d") ? 2 : 1;
            // The strict comparison keeps the earliest offered type among equal ranks.
            if (best is null || rank > best.Value.Rank) best = (id, fmtp, rank);
        }
        return best is { } found
            ? new SDPAudioVideoMediaFormat(SDPMediaTypesEnum.video, found.Id, "H264/90000", found.Fmtp)
            : null;
    }

    public void SetFormat(VideoFormat format)
    {
        // The parameter sets go out with the next keyframe.
        _format = format;
    }

    public void SendFrame(VideoFrame frame, long postedAt = 0)
    {
        if (_ended || !IsAuthenticated) return;
        // A decoder cannot start from a delta frame, so deltas are dropped until a keyframe has
        // gone out. A keyframe held back for lack of a format does not count.
        if (!_sentKeyframe && !frame.IsKeyframe) return;
        // A keyframe needs the parameter sets to go ahead of it.
        if (frame.IsKeyframe && _format is null) return;
        _sentKeyframe = true;
        if (postedAt != 0) _video.QueueDelay(Stopwatch.GetElapsedTime(postedAt).TotalMilliseconds);
        var at = _clock.Elapsed;
        if (frame.IsKeyframe) _lastKeyframe = at;
        // Ask for a keyframe when none has gone out for ten seconds,
        // at most once a second.
        else if (at - _lastKeyframe > TimeSpan.FromSeconds(10)
                 && at - _keyframeAsked > TimeSpan.FromSeconds(1))
        {
            _keyframeAsked = at;
            KeyframeWanted?.Invoke();
        }
        // The RTP timestamp runs on the 90 kHz clock from a random base, so 1.5 s in adds 135,000.
        // Parameter sets go only with keyframes.
        _video.Send(frame, frame.IsKeyframe ? _format : null,
            _rtpBase + (uint)(at.TotalSeconds * 90000), _payloadType, PathDescription);
    }

    public event Action<int, bool>? LinkChanged;

    /// <summary>
    /// Tells the owner when the link's target bitrate moves by more than
    /// 8% or the hold state changes.
    /// </summary>
    private void SteerVideo()
    {
        var hold = _video.ShouldHold;
        var target = _video.Link.Bitrate;
        // Both the 50 ms timer thread and the SRTCP decryption thread call this.
        lock (_steer)
        {
            // A move is measured against the last reported rate. From 2,000,000, a target must go
            // above 2,160,000 or below 1,840,000. While the reported rate is 0, any nonzero target
            // counts as a move.
            var moved = Math.Abs(target - _bitrate) > _bitrate * 0.08;
            if (!moved && hold == _hold) return;
            if (moved) _bitrate = target;
            _hold = hold;
            // Read inside the lock so the posted event carries the value recorded here, not a
            // newer target.
            target = _bitrate;
        }
        // Cancel may run before this action does, and after it no change is reported.
        _queue.Post(() => { if (!_ended) LinkChanged?.Invoke(target, hold); });
    }

    private string PathDescription
    {
        get
        {
            // Local and remote candidate types of the nominated pair.
            try
            {
                var nominated = _peer.GetRtpChannel()?.NominatedEntry;
                return nominated is null
                    ? "?" : $"{nominated.LocalCandidate?.type}→{nominated.RemoteCandidate?.type}";
            }
            catch { return "?"; }
        }
    }

    /// <summary>
    /// Re-frames a frame in Annex B: a keyframe leads with its SPS/PPS.
    /// </summary>
    /// <remarks>
    /// Every NAL unit is preceded by the 4-byte start code.
    /// </remarks>
    internal static byte[] ToAnnexB(VideoFrame frame, VideoFormat? format)
    {
        using var buffer = new MemoryStream(frame.Avcc.Length + 64);
        if (format is not null)
            foreach (var set in format.ParameterSets)
            {
                buffer.Write(StartCode);
                buffer.Write(set);
            }
        var avcc = frame.Avcc;
        for (var at = 0; at + 4 <= avcc.Length;)
        {
            // Each AVCC unit has a 4-byte big-endian length. A value above int.MaxValue casts
            // negative and, like zero or an overrun, ends the walk while keeping the units already
            // copied. 00 00 00 05 plus 5 bytes comes out as 00 00 00 01 plus the same 5 bytes.
            var length = (int)BinaryPrimitives.ReadUInt32BigEndian(avcc.AsSpan(at));
            at += 4;
            if (length <= 0 || at + length > avcc.Length) break;
            buffer.Write(StartCode);
            buffer.Write(avcc, at, length);
            at += length;
        }
        return buffer.ToArray();
    }

    private static readonly byte[] StartCode = [0, 0, 0, 1];

    private void Opened(RTCDataChannel channel)
    {
        switch (channel.label)
        {
            case "files":
                _files = channel;
                break;
            case "audio":
                break;
            case "control":
                _control = channel;
                channel.onmessage += (_, _, data) =>
                {
                    Control control;
                    try { control = Control.Parse(data); }
                    catch (Exception ex) when
                        (ex is JsonException or FormatException
                              or KeyNotFoundException or InvalidOperationException)
                    {
                        // One malformed message must not end a session
                        // that has already connected.
                        return;
                    }
                    _queue.Post(() => ControlReceived?.Invoke(control));
                };
                // Closing the control channel ends the whole session.
                channel.onclose += () => _queue.Post(Cancel);
                break;
        }
    }

    public void SendControl(Control control)
    {
        // Queued rather than sent inline: the caller may be the display
        // thread, and SCTP's send can take a moment.
        if (_control?.readyState != RTCDataChannelState.open) return;
        // Add throws once Cancel has completed the queue, and the message is then dropped.
        try { _controlOut.Add(System.Text.Encoding.UTF8.GetString(control.ToJson())); }
        catch (InvalidOperationException) { }
    }

    private void ControlSender()
    {
        // One thread drains the queue, so messages leave in the order queued. The loop ends once
        // Cancel completes adding and the queue is empty.
        foreach (var text in _controlOut.GetConsumingEnumerable())
        {
            var start = Stopwatch.GetTimestamp();
            try { _control?.send(text); }
            catch (Exception ex) { _log.Info("rtc control: " + ex.Message); }
            var took = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
            if (took > 100) _log.Info($"rtc control send took {took:0} ms");
        }
    }

    public void SendAudio(AudioPacket packet)
    {
    }

    public void SendFile(FileFrame frame, Action? done = null)
    {
        var channel = _files;
        if (channel?.readyState == RTCDataChannelState.open)
        {
            var bytes = frame.Encode();
            try { channel.send(bytes, 0, bytes.Length); } catch { }
        }
        // Always settle: the caller's window credit must come back even
        // when the channel is down, or sending deadlocks permanently.
        done?.Invoke();
    }

    public void Reject(Rejection reason)
    {
        SendControl(new Control.Rejected(reason));
        // The delay gives the queued rejection time to go out before the peer connection closes.
        _queue.PostAfter(TimeSpan.FromMilliseconds(500), Cancel);
    }

    private void ConnectionChanged(RTCPeerConnectionState state)
    {
        _log.Info($"rtc {Session[..Math.Min(8, Session.Length)]}: {state}");
        switch (state)
        {
            case RTCPeerConnectionState.failed:
            case RTCPeerConnectionState.closed:
                Cancel();
                break;
            case RTCPeerConnectionState.disconnected:
                // ICE flaps. Only end if it stays down.
                var generation = ++_disconnectGeneration;
                // Each disconnect takes a new generation, and a later disconnect or a reconnect
                // bumps it, so this timer then does nothing. Disconnect makes 1, reconnect makes
                // 2, and the timer holding 1 sees 1 ≠ 2.
                _queue.PostAfter(TimeSpan.FromSeconds(10),
                    () => { if (generation == _disconnectGeneration) Cancel(); });
                break;
            case RTCPeerConnectionState.connected:
                // Connected again: a pending disconnect no longer applies.
                TapFeedback();
                ++_disconnectGeneration;
                break;
        }
    }

    public void Cancel()
    {
        // Repeat calls do nothing, so every path that ends the session may call this.
        if (_ended) return;
        _ended = true;
        _steer.Dispose();
        _video.Dispose();
        _controlOut.CompleteAdding();
        // Close errors are ignored so Ended is still raised.
        try { _peer.close(); } catch { }
        Ended?.Invoke();
    }
}
