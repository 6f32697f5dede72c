using System.Collections.Concurrent;
using SIPSorcery.Net;
using Lorvalor.Protocol;

namespace Lorvalor.Core;

/// <summary>Sends the H.264 access unit (length-prefixed NALs) as RTP RFC 6184: one NAL
/// per packet, FU-A splitting for large NALs, marker bit on the access unit's last.
///
/// Two things make the stream survive a Wi‑Fi link that drops and jitters: a pacer that
/// spreads the packets of a frame out over time instead of bursting them into the
/// wireless queue at once, and a history that answers the phone's NACKs with the
/// packets it reports missing.</summary>
internal sealed class RtpVideoSender : IDisposable
{
    /// <summary>
    /// Fragments of a larger NAL carry 1148 NAL bytes each, because the FU indicator and FU header
    /// take two of these octets.
    /// </summary>
    private const int MaxPayload = 1150; // payload octets per RTP packet, headers excluded
    private const int MaxBitrate = 6_000_000; // never let the pacer outrun the encoder ceiling

    /// <summary>Bytes handed to the pacer but not yet sent.</summary>
    private int _unsentBytes;

    /// <summary>Keyframe plus a frame's headroom: a NACK can still find a keyframe's packet.</summary>
    private const int HistorySize = 2048;

    private readonly RTCPeerConnection _peer;
    private readonly ILog _log;
    private readonly BlockingCollection<Packet> _queue = new(new ConcurrentQueue<Packet>());
    private readonly Packet[] _history = new Packet[HistorySize];
    private readonly object _sendLock = new();
    private readonly Thread _pacer;
    /// <summary>
    /// The starting sequence number is random. It is a ushort, so it wraps from 65535 to 0 as
    /// packets are queued.
    /// </summary>
    private ushort _seq = (ushort)Random.Shared.Next(ushort.MaxValue);
    private uint _timestamp;
    private double _maxQueueDelayMs;
    private int _packets;
    private int _bytes;
    private int _frames;
    private int _nacked;
    private int _resent;
    private int _missing;
    private int _keyframeRequests;
    private double _lossPercent;
    private double _jitterMs;
    private int _cumulativeLost;
    private DateTime _lastLog = DateTime.UtcNow;
    private readonly TestLink? _testLink =
        int.TryParse(Environment.GetEnvironmentVariable("LORVALOR_TEST_LINK"), out var bits) && bits > 0 ? new TestLink(bits) : null;
    public TransportWideCCExtension? Sequence; // the optional header extension, null when not negotiated
    /// <summary>
    /// The pacer runs at three times the target, never below 2 Mbit/s. A 500 kbit/s target paces at
    /// 2 Mbit/s; a 1 Mbit/s target paces at 3 Mbit/s.
    /// </summary>
    private double PaceBitsPerSecond => Math.Max(2_000_000, Link.Bitrate * 3.0);

    public LinkController Link { get; } = new(MaxBitrate);

    private static double Now => (double)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency;

    /// <summary>Whether the link controller wants the next frame held back, given the pacer's backlog.</summary>
    public bool ShouldHold => Link.ShouldHold(Volatile.Read(ref _unsentBytes), Now);

    /// <summary>How long a frame waited to be sent, in wall time (screen capture loop).</summary>
    public void QueueDelay(double ms)
    {
        if (ms > _maxQueueDelayMs) _maxQueueDelayMs = ms;
    }

    public RtpVideoSender(RTCPeerConnection peer, ILog log)
    {
        _peer = peer;
        _log = log;
        _pacer = new Thread(Pace) { IsBackground = true, Name = "lorvalor rtp pacer", Priority = ThreadPriority.AboveNormal };
        _pacer.Start();
    }

    public void Send(VideoFrame frame, VideoFormat? format, uint timestamp, int payloadType, string path)
    {
        // A repeated timestamp is bumped by one, so two frames never share one.
        _timestamp = timestamp == _timestamp ? timestamp + 1 : timestamp; // never reuse one: each frame must differ

        var nals = new List<byte[]>();
        if (format != null) nals.AddRange(format.ParameterSets); // SPS/PPS first, ahead of the IDR
        var avcc = frame.Avcc;
        for (int offset = 0; offset + 4 <= avcc.Length;)
        {
            // Each NAL is prefixed by a 4-byte big-endian length. A zero, negative or overrunning
            // length stops parsing, and the rest of the unit is not sent.
            var length = (avcc[offset] << 24) | (avcc[offset + 1] << 16) | (avcc[offset + 2] << 8) | avcc[offset + 3];
            offset += 4;
            if (length <= 0 || offset + length > avcc.Length) break;
            nals.Add(avcc[offset..(offset + length)]);
            offset += length;
        }

        for (int n = 0; n < nals.Count; n++)
        {
            var nal = nals[n];
            // Only the access unit's final packet gets the marker. When the unit holds no NALs, it
            // falls on the last parameter set.
            bool last = n == nals.Count - 1;
            if (nal.Length <= MaxPayload)
            {
                Queue(nal, last, payloadType);
                continue;
            }
            // FU-A: the one standard way to fit a big NAL into RTP (RFC 6184 §5.8).
            var indicator = (byte)((nal[0] & 0xE0) | 28);
            // The FU header keeps the original NAL type. The NAL's first byte is never copied,
            // since its bits travel in these two bytes.
            var header = (byte)(nal[0] & 0x1F);
            // Example: a 3000-byte NAL leaves 2999 bytes after its header. It goes out as 1148 +
            // 1148 + 703, so three packets, with start bit 0x80 on the first and end bit 0x40 on
            // the third.
            for (int offset = 1; offset < nal.Length; offset += MaxPayload - 2)
            {
                int end = Math.Min(nal.Length, offset + MaxPayload - 2);
                var unit = new byte[2 + end - offset];
                unit[0] = indicator;
                unit[1] = (byte)(header | (offset == 1 ? 0x80 : 0) | (end == nal.Length ? 0x40 : 0));
                Array.Copy(nal, offset, unit, 2, end - offset);
                Queue(unit, last && end == nal.Length, payloadType);
            }
        }
        _frames++;
        LogIfDue(path);
    }

    private void Queue(byte[] payload, bool marker, int payloadType)
    {
        var packet = new Packet(_seq++, _timestamp, marker, payloadType, payload);
        // 65536 is a multiple of 2048, so each sequence number maps to the same slot across
        // wraparound. A newer packet overwrites an old one in its slot.
        _history[packet.Seq % HistorySize] = packet;
        // The backlog is counted before the packet becomes visible to the pacer, whose decrement
        // comes after taking it.
        Interlocked.Add(ref _unsentBytes, payload.Length);
        _queue.Add(packet);
    }

    public void Receive(RtcpFeedback feedback)
    {
        if (feedback.Reception is (var fraction, var lost, var jitter))
        {
            _lossPercent = fraction * 100;
            _cumulativeLost = lost;
            // 90 ticks per millisecond: a jitter of 900 reads as 10 ms.
            _jitterMs = jitter / 90.0; // RTP shares the 90 kHz clock with H.264 by convention
        }

        // Arrival reports drive the link controller's target bitrate.
        if (feedback.Arrivals.Count > 0) Link.Feedback(feedback.Arrivals, Now);

        if (feedback.Keyframe) Interlocked.Increment(ref _keyframeRequests);
        if (feedback.Missing.Count == 0) return;

        Interlocked.Increment(ref _nacked);
        foreach (var seq in feedback.Missing) ResendOne(seq); // straight from the socket, ahead of any paced packets
    }

    private void ResendOne(ushort seq)
    {
        var packet = _history[seq % HistorySize];
        // The slot may hold a newer packet 2048 sequence numbers on, so the stored number must
        // match exactly.
        if (packet == null || packet.Seq != seq)
        {
            Interlocked.Increment(ref _missing); // too old: no longer in the history
            return;
        }
        // A packet sent moments ago may still be in the air: resending now could only duplicate.
        if (Now - packet.SentAt < 0.08 + Link.Queue) return;
        Interlocked.Increment(ref _resent);
        Transmit(packet);
    }

    private void Pace()
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        double sentUntil = 0; // when the link will have drained what the pacing has sent
        try
        {
            foreach (var packet in _queue.GetConsumingEnumerable())
            {
                double now = clock.Elapsed.TotalSeconds;
                // The pacer sleeps only when more than 2 ms ahead; smaller leads are sent at once.
                if (sentUntil > now + 0.002) Thread.Sleep(TimeSpan.FromSeconds(sentUntil - now));
                // Idle time earns no credit, because of the Max with now. Example: 1150 + 40 bytes
                // is 9520 bits, which takes about 3.2 ms at 3 Mbit/s.
                sentUntil = Math.Max(sentUntil, clock.Elapsed.TotalSeconds) + (packet.Payload.Length + 40) * 8 / PaceBitsPerSecond;
                // Paced bytes leave the backlog even when the test knob drops them.
                Interlocked.Add(ref _unsentBytes, -packet.Payload.Length);
                if (!(TestDrop > 0) || !(Random.Shared.NextDouble() < TestDrop)) // test knob: pose as a lossy link
                    Transmit(packet);
            }
        }
        catch (ObjectDisposedException) { } // the queue was disposed: the stream is over
    }

    private void Transmit(Packet packet)
    {
        int size = packet.Payload.Length + 40; // packet plus the UDP/IP it travels inside
        packet.SentAt = Now;
        // Resends pass through here too, so each transmission gets its own transport-wide number.
        var order = Link.Send(size, Now); // the transport-wide sequence number for this packet
        if (_testLink != null) _testLink.Carry(size, () => SendNow(packet, order)); // test knob: pose as a slow link
        else SendNow(packet, order);
    }

    private void SendNow(Packet packet, ushort order)
    {
        try
        {
            lock (_sendLock) // paced sends and NACK answers come from different threads
            {
                // The extension value and the send share the lock, so a concurrent send cannot
                // take this packet's number.
                Sequence?.Set(order);
                _peer.SendRtpRaw(SDPMediaTypesEnum.video, packet.Payload, packet.Timestamp,
                    packet.Marker ? 1 : 0, packet.PayloadType, packet.Seq);
            }
            Interlocked.Increment(ref _packets);
            Interlocked.Add(ref _bytes, packet.Payload.Length);
        }
        catch (Exception ex)
        {
            _log.Info("rtp send: " + ex.Message); // transient: the packet is dropped, a NACK may bring it back
        }
    }

    private void LogIfDue(string path)
    {
        double seconds = (DateTime.UtcNow - _lastLog).TotalSeconds;
        // Rates are divided by the real elapsed time, so a window longer than 5 s still reports
        // per second.
        if (seconds < 5) return;
        var link = Link.HasFeedback
            ? $"target {Link.Bitrate / 1e6:0.0} Mbit/s, network queue {Link.Queue * 1000:0} ms"
            : "no arrival reports, fixed bitrate";
        _log.Info($"rtc video via {path}: {link}; " +
                  $"{_frames / seconds:0} fps, {Interlocked.Exchange(ref _bytes, 0) * 8 / seconds / 1e6:0.0} Mbit/s, " +
                  $"{Interlocked.Exchange(ref _packets, 0)} packets, pacer queue {_queue.Count}, " +
                  $"agent queue delay up to {_maxQueueDelayMs:0} ms; phone reports {_lossPercent:0.0}% lost " +
                  $"({_cumulativeLost} total), jitter {_jitterMs:0} ms; NACKs {Interlocked.Exchange(ref _nacked, 0)} " +
                  $"(resent {Interlocked.Exchange(ref _resent, 0)}, too old {Interlocked.Exchange(ref _missing, 0)}), " +
                  $"keyframe requests {Interlocked.Exchange(ref _keyframeRequests, 0)}");
        _frames = 0;
        _maxQueueDelayMs = 0;
        _lastLog = DateTime.UtcNow;
    }

    public void Dispose()
    {
        // Packets already queued are still paced out before the pacer thread ends.
        _queue.CompleteAdding();
    }

    private sealed record Packet(ushort Seq, uint Timestamp, bool Marker, int PayloadType, byte[] Payload)
    {
        public double SentAt; // for NACK answers: recently paced packets arrive in good time without a resend
    }

    /// <summary>
    /// This is a drop fraction from 0 to 1, read in invariant culture; it is 0 when unset or
    /// unparsable.
    /// </summary>
    private static readonly double TestDrop = double.TryParse(Environment.GetEnvironmentVariable("LORVALOR_TEST_DROP"),
        System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;

    private sealed class TestLink
    {
        private int _bitsPerSecond;
        private readonly BlockingCollection<(double At, Action Send)> _queue = new();
        private double _freeAt;
        private bool _started;

        public TestLink(int bitsPerSecond) => _bitsPerSecond = bitsPerSecond;

        public void Carry(int bytes, Action send)
        {
            lock (_queue) // paced sends and NACK answers come from different threads
            {
                // The delivery thread starts on the first packet, under the lock, so only one is
                // ever made.
                if (!_started)
                {
                    _started = true;
                    new Thread(() =>
                    {
                        foreach (var item in _queue.GetConsumingEnumerable())
                        {
                            var wait = item.At - Now;
                            // Items wait until their departure time; waits under half a
                            // millisecond are not slept.
                            if (wait > 0.0005) Thread.Sleep(TimeSpan.FromSeconds(wait)); // FIFO
                            item.Send();
                        }
                    }) { IsBackground = true, Name = "lorvalor test link" }.Start();
                }
                var now = Now;
                // With more than a second already queued, the packet is dropped and send is never
                // called.
                if (_freeAt - now > 1) return; // over a second queued: drop, like a full link buffer
                // Example: 1190 bytes at 1 Mbit/s occupy the link for 9.52 ms after the previous
                // one frees it.
                _freeAt = Math.Max(_freeAt, now) + bytes * 8.0 / _bitsPerSecond;
                _queue.Add((_freeAt, send));
            }
        }
    }
}
