namespace Lorvalor.Core;

/// <summary>
/// One link's send rate, driven by the feedback the receiver sends back.
///
/// The link already has a rate limit, so the job is to find where it
/// ends without crossing it. Feedback arrives every few hundred milliseconds
/// (<see cref="ReportDelay"/>):
///
///   a standing queue means bytes are waiting, which means the link is full
///   NOW, not eventually -- cut at once, by what was delivered, not by percentages;
///   losses are steered against in proportion to how many there are.
///
/// Once the link has been full once, a higher rate is known to be unsustainable,
/// so it only returns by being probed for: a gentle climb while the queue stays
/// clear, which is what finds capacity as it recovers.
///
/// Only a queue standing for about a quarter of a second cuts.
/// </summary>
internal sealed class LinkController
{
    /// <summary>The floor the cut won't go under.</summary>
    public const int MinBitrate = 350_000;

    /// <summary>
    /// Where the rate starts before any feedback; the constructor lowers it to the maximum if that
    /// is smaller.
    /// </summary>
    public const int StartBitrate = 1_500_000;

    /// <summary>
    /// Seconds of queuing delay, 50 ms, that every arrival in the window must show before the queue
    /// counts as standing.
    /// </summary>
    private const double StandingQueue = 0.05;

    private const double HoldQueue = 0.15;

    /// <summary>
    /// Seconds between feedback reports. Twice this caps one climb's ramp, and eight times it (2 s)
    /// ends holding when no feedback ever comes.
    /// </summary>
    private const double ReportDelay = 0.25;

    /// <summary>
    /// Seconds of arrivals kept for the queue and delivery measurements. It is also the shortest
    /// gap between two queue cuts and the in-flight budget in ShouldHold.
    /// </summary>
    private const double Window = 0.4;

    /// <summary>After this, a packet still unreported no longer counts as in flight.</summary>
    private const double GiveUp = 1.5;

    /// <summary>Spans the baseline is a rolling floor over.</summary>
    private const double BaselineSpan = 15;

    private readonly object _lock = new();

    private readonly int _max;

    /// <summary>Send time by sequence: all that's kept of a packet awaiting its feedback.</summary>
    private readonly Sent[] _sent = new Sent[8192];

    private readonly List<Arrival> _arrivals = [];

    private readonly List<(double At, bool Lost)> _outcomes = [];

    private ushort _next, _oldest;

    private bool _any;

    /// <summary>
    /// Least one-way time seen, and the one before it. A delay's floor drifts
    /// (clocks, routes), so the older floor stands in alongside the new one,
    /// and the smaller of the two is used.
    /// Every BaselineSpan a new one starts.
    /// </summary>
    private double _baseline = double.MaxValue,
                   _previousBaseline = double.MaxValue;

    private double _baselineSince;

    private double _firstSend;

    /// <summary>When the last cut was taken, and from a loss rather than the queue.</summary>
    private double _lastDecrease = -10, _lastLossDecrease = -10;

    /// <summary>The queue measured across the window, and the share of packets lost in the last second.</summary>
    public double Queue { get; private set; }

    public double Loss { get; private set; }

    private double _rate;

    /// <summary>Whether the link has ever overfilled under this controller.</summary>
    private bool _foundLimit;

    /// <summary>
    /// When it last climbed: the ramp measures from here, not from the last
    /// cut, which under a steady loss is only a moment behind.
    /// </summary>
    private double _lastIncrease = -1;

    private double _lastFeedback = -1;

    public LinkController(int maxBitrate)
    {
        _max = maxBitrate;
        // Never starts above the caller's maximum.
        _rate = Math.Min(StartBitrate, maxBitrate);
    }

    public int Bitrate
    {
        get
        {
            lock (_lock) return (int)_rate;
        }
    }

    /// <summary>Whether any feedback has come back yet.</summary>
    public bool HasFeedback
    {
        get
        {
            lock (_lock) return _lastFeedback >= 0;
        }
    }

    /// <summary>Stamps the outgoing packet and records when it left.</summary>
    public ushort Send(int bytes, double now)
    {
        lock (_lock)
        {
            var seq = _next++;
            // 65536 is a multiple of 8192, so a sequence keeps the same slot across the ushort
            // wrap. After 8192 more sends the slot is reused, and Feedback tells them apart by
            // Seq.
            _sent[seq % _sent.Length] = new(seq, now, bytes, false);
            // The first send anchors the in-flight range and the clock for ShouldHold's
            // no-feedback escape.
            if (!_any) { _oldest = seq; _firstSend = now; }
            _any = true;
            return seq;
        }
    }

    /// <summary>
    /// Takes the feedback a report carries over: each packet's fate and, for
    /// the ones that arrived, when.
    ///
    /// Packets no report ever covers age out once GiveUp has passed.
    /// </summary>
    public void Feedback(
        IEnumerable<(ushort Seq, double? Arrived)> packets, double now)
    {
        lock (_lock)
        {
            _lastFeedback = now;
            foreach (var (seq, arrived) in packets)
            {
                var index = seq % _sent.Length;
                var sent = _sent[index];
                // The slot can hold another packet's send time, or a dead link's
                // long-forgotten one: only a send we actually have lines up.
                if (sent.Seq != seq || sent.Done || sent.Bytes == 0 || now - sent.At > 10)
                    continue;
                switch (arrived)
                {
                    case null:
                        // Marking it done makes a repeated report for the same sequence fall out
                        // at the check above.
                        _sent[index] = sent with { Done = true };
                        _outcomes.Add((now, true));
                        break;

                    case var at:
                    {
                        _sent[index] = sent with { Done = true };
                        _outcomes.Add((now, false));
                        // One-way delay against the least seen, from each
                        // packet's own clock: the queue is how much later each
                        // one arrived than the fastest one did.
                        var delay = (double)at - sent.At;
                        // The floor rolls over only when an arrival comes in. Because the previous
                        // floor is still consulted, an old minimum lasts between 15 and 30
                        // seconds.
                        if (now - _baselineSince > BaselineSpan)
                        {
                            _previousBaseline = _baseline;
                            _baseline = double.MaxValue;
                            _baselineSince = now;
                        }
                        _baseline = Math.Min(_baseline, delay);
                        _arrivals.Add(new(
                            (double)at,
                            delay - Math.Min(_baseline, _previousBaseline),
                            sent.Bytes));
                        break;
                    }
                }
            }

            // Only packets between _oldest and _next count as in flight. Finished or aged-out ones
            // at the front are dropped so the scan stays short.
            while (_oldest != _next
                   && (_sent[_oldest % _sent.Length].Done
                       || now - _sent[_oldest % _sent.Length].At > GiveUp))
                _oldest++;

            Steer(now);
        }
    }

    /// <summary>
    /// The whole controller: the measurements in, the new rate written.
    ///
    /// Three steering decisions drive the rate: an overfull queue that stands,
    /// a loss rate above a tenth, and a clear link to probe.
    ///
    /// A cut's amount is capped by the bytes delivered over the window:
    /// the link's capacity while it overfilled.
    /// </summary>
    private void Steer(double now)
    {
        if (_arrivals.Count == 0)
            return;

        var latest = _arrivals[^1].At;
        _arrivals.RemoveAll(a => a.At < latest - Window);
        // Loss is judged by when reports came in over the last second, not by when the packets
        // were sent.
        _outcomes.RemoveAll(o => o.At < now - 1);

        // Taking the smallest queue means a single late packet can't trigger a cut. Every arrival
        // in the window has to be delayed.
        Queue = _arrivals.Min(a => a.Queue);
        // Under 20 outcomes in the second, the share is too noisy, so it counts as no loss.
        Loss = _outcomes.Count < 20
            ? 0
            : (double)_outcomes.Count(o => o.Lost) / _outcomes.Count;

        // Needs two or there's no span to measure against.
        var span = latest - _arrivals[0].At;

        if (Queue > StandingQueue && span > 0.24)
        {
            // A queue measured within a window of the last cut still reflects the old rate, so a
            // second cut waits.
            if (now - _lastDecrease < Window)
                return;

            // The first arrival only marks the start of the span, so its bytes arrived before it.
            // Example: 45,000 bytes over 0.3 s gives 1.2 Mbit/s.
            var bytes = _arrivals.Skip(1).Sum(a => a.Bytes);

            // Cut to 80% of what was delivered, but never below two thirds of the rate.
            var measured = bytes * 8 / span;
            // Example at 2 Mbit/s: 80% of 1.2 Mbit/s is 960 kbit/s, but two thirds of the rate is
            // 1.34 Mbit/s. So the rate goes to 1.34 Mbit/s, and it never rises here.
            _rate = Math.Max(MinBitrate,
                        Math.Min(_rate, Math.Max(measured * 0.8, _rate * 0.67)));

            // Resetting _lastIncrease makes the next climb's ramp start from the cut.
            _lastDecrease = _lastIncrease = now;
            _foundLimit = true;

            return;
        }

        // Sustained loss that the queue didn't show: cut by half the share lost,
        // at most once a second.
        if (Loss > 0.1)
        {
            if (now - _lastLossDecrease < 1)
                return;

            _rate = Math.Max(MinBitrate, _rate * (1 - 0.5 * Loss));
            _lastLossDecrease = _lastIncrease = now;
            _foundLimit = true;
            return;
        }

        // Hold while some queue is still there, or while a cut is less than
        // a second old; a probe then just recreates the queue it saw.
        if (Queue > StandingQueue / 2 || now - _lastDecrease < 1)
        {
            _lastIncrease = now;
            return;
        }

        // No climb yet means there's no ramp time to measure: the first
        // report only starts the clock.
        var ramp = _lastIncrease < 0 ? 0 : Math.Min(ReportDelay * 2, now - _lastIncrease);
        _lastIncrease = now;

        // Once the link has overfilled, a higher rate is unconfirmed -- probe
        // gently, faster the longer ago the last cut was. Before that, climb
        // quickly.
        _rate = Math.Min(_max, _rate
            * (1 + (_foundLimit
                ? Math.Clamp(0.04 * (now - Math.Max(_lastDecrease, _lastLossDecrease)), 0.06, 0.3)
                : 0.5) * ramp));
    }

    /// <summary>
    /// Whether sending <paramref name="unsentBytes"/> now would put more than
    /// a window's worth of bytes in flight at the current rate.
    /// </summary>
    public bool ShouldHold(int unsentBytes, double now)
    {
        lock (_lock)
        {
            // No feedback has come back long after the first send: holding
            // would wait for something that isn't coming.
            if (_lastFeedback < 0 && now - _firstSend > ReportDelay * 8)
                return false;

            while (_oldest != _next
                   && (_sent[_oldest % _sent.Length].Done
                       || now - _sent[_oldest % _sent.Length].At > GiveUp))
                _oldest++;

            // What would be in flight once the packet is out, at the rate
            // we're sending at.
            var bytes = unsentBytes;
            for (var seq = _oldest; seq != _next; seq++)
            {
                var sent = _sent[seq % _sent.Length];
                if (!sent.Done)
                    bytes += sent.Bytes;
            }

            // Example: at 1.5 Mbit/s, the 0.4 s window allows 75,000 bytes in flight.
            return (bytes * 8 / _rate) > Window;
        }
    }

    private readonly record struct Sent(ushort Seq, double At, int Bytes, bool Done);

    private readonly record struct Arrival(double At, double Queue, int Bytes);
}
