/*
 * Drives the agent's LAN path end to end. Each test gets a fresh AgentCore on an OS-chosen
 * loopback port, a trust store with two identities already trusted, and the doubles. The phone is
 * played by the nested Phone class, which performs the real handshake and sealed framing over TCP.
 * Core events arrive on the core's own threads, so they are collected in concurrent queues and
 * awaited with Eventually. Dispose closes every phone, then the core, then the folder.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Lorvalor.Core;
using Lorvalor.Protocol;

namespace Lorvalor.Tests;

/// <summary>
/// The LAN jobs end to end: a real AgentCore listening on a free port, the phone played by the
/// protocol's own handshake, framing and session over TCP, the Windows parts by the doubles.
/// </summary>
public sealed class LanJobTests : IDisposable
{
    private const string NotYet = "Windows'ta dosya erişimi yakında geliyor.";
    private const string PhoneName = "Deniz'in telefonu";

    private readonly TempFolder _folder = new();
    private readonly FakePlatform _platform = new();
    private readonly FakeStreamer _streamer = new();
    private readonly FakeInput _input = new();
    private readonly TrustStore _trust;
    private readonly AgentCore _core;
    private readonly ConcurrentQueue<AgentStatus> _statuses = new();
    /// <summary>
    /// These keep every value the core raised, in order, including the null that withdraws a code
    /// or request, so tests can check the last one.
    /// </summary>
    private readonly ConcurrentQueue<string?> _codes = new(), _requests = new();
    /// <summary>
    /// Replaced whole on each DevicesChanged and marked volatile, so polling lambdas on the test
    /// thread see the latest list.
    /// </summary>
    private volatile IReadOnlyList<PairedDevice> _devices = [];
    /// <summary>
    /// Every phone a test opens is kept here, so Dispose closes it even when an assertion fails
    /// midway.
    /// </summary>
    private readonly ConcurrentBag<Phone> _phones = [];

    // Trusted before the core starts, so the test thread never writes the store while the core's
    // queue reads it.
    private readonly Identity _paired = Identity.Create(), _other = Identity.Create();

    public LanJobTests()
    {
        _trust = new TrustStore(Path.Combine(_folder.Path, "trust.json"));
        _trust.Trust(_paired.Id, _paired.PublicKey);
        _trust.Trust(_other.Id, _other.PublicKey);
        // Port 0 lets the OS pick a free port. ConnectAsync waits until the core reports the port
        // it got.
        _core = new AgentCore(Identity.Create(), _platform, _streamer, _input, _trust, new TestLog(), port: 0);
        _core.StatusChanged += _statuses.Enqueue;
        _core.PairingCodeChanged += _codes.Enqueue;
        _core.PairingRequestChanged += _requests.Enqueue;
        _core.DevicesChanged += devices => _devices = devices;
        // Started only after every handler is attached, so no early event is missed.
        _core.Start();
    }

    public void Dispose()
    {
        // Phones are closed first, then the core, and the folder holding trust.json last, once
        // nothing uses the store.
        foreach (var phone in _phones) phone.Dispose();
        _core.Dispose();
        _folder.Dispose();
    }

    [Fact]
    public async Task NewPhonePairsWithTheSharedCodeOnceApproved()
    {
        var phone = await ConnectAsync();
        // The code the core shows must equal the one the phone derived from the handshake on its
        // own side.
        await Eventually.True(() => _codes.Contains(phone.Code), "the phone's code shown");
        Assert.Matches("^[0-9]{6}$", phone.Code);

        // An unknown identity sending the shared code as its PIN raises a pairing request rather
        // than an immediate Welcome.
        await phone.SendAsync(Hello(phone, phone.Code));
        await Eventually.True(() => _requests.Contains(PhoneName), "pairing request raised");
        _core.ApprovePairing();

        var welcome = (await phone.ExpectAsync<Control.Welcome>()).Info;
        Assert.Equal(("Test-PC", 1920.0, 1080.0, 1920, 1080), (welcome.MacName, welcome.ScreenWidth,
            welcome.ScreenHeight, welcome.VideoWidth, welcome.VideoHeight));
        // The Welcome lists every display the streamer offers and reports display 1, the fallback
        // for the null first start.
        Assert.Equal(FakeStreamer.Displays, welcome.Displays!);
        Assert.Equal(1u, welcome.DisplayId);
        Assert.Equal(_core.Identity.PublicKey, welcome.AgentKey);
        Assert.Equal((2, "1.2.3", "windows"), (welcome.ProtocolVersion, welcome.AgentVersion, welcome.Platform));
        await Eventually.True(() => _statuses.Contains(new AgentStatus.Connected(PhoneName, false)), "connected");
        await Eventually.True(() => _devices.Any(d => d.Id == phone.Id && d.Name == PhoneName), "listed");
        // Once paired the code and the request are withdrawn.
        Assert.Null(_codes.Last());
        Assert.Null(_requests.Last());
    }

    [Fact]
    public async Task RejectPairingClosesTheLinkShowingTheCode()
    {
        var phone = await ConnectAsync();
        await phone.SendAsync(Hello(phone, phone.Code));
        await Eventually.True(() => _requests.Contains(PhoneName), "pairing request raised");

        _core.RejectPairing();

        await phone.ClosedAsync();
        // Exactly two code events are expected: the code when the link came up, and the null that
        // withdrew it on rejection.
        await Eventually.True(() => _codes.Count == 2 && _codes.Last() is null && _requests.Last() is null, "code withdrawn");
        Assert.DoesNotContain(_devices, d => d.Id == phone.Id);
    }

    /// <summary>Each check in Authenticate, in its order: version, permissions, id, PIN.</summary>
    [Theory]
    [InlineData(1, true, false, "code", Rejection.VersionMismatch)]
    [InlineData(2, false, false, "code", Rejection.PermissionsMissing)]
    [InlineData(2, true, true, "code", Rejection.PinRequired)]
    [InlineData(2, true, false, null, Rejection.PinRequired)]
    [InlineData(2, true, false, "wrong", Rejection.WrongPin)]
    public async Task HelloThatFailsACheckIsRejectedAndClosed(int version, bool permissions, bool otherId,
        string? pin, Rejection reason)
    {
        // Set before connecting, so the permission check during Hello sees it.
        _platform.HasPermissions = permissions;
        var phone = await ConnectAsync();
        // "code" stands for the phone's own handshake code. otherId claims the paired device's id
        // while the phone holds a fresh key. The expected results show this is refused as
        // PinRequired even with the right code.
        await phone.SendAsync(Hello(phone, pin == "code" ? phone.Code : pin, version, otherId ? _paired.Id : null));

        Assert.Equal(new Control.Rejected(reason), await phone.NextControlAsync());
        await phone.ClosedAsync();
        // No failed check gets as far as raising a pairing request.
        Assert.Empty(_requests);
    }

    [Fact]
    public async Task PairedPhoneIsWelcomedWithoutApproval()
    {
        // A trusted identity skips the PIN and the approval, so no code or request is ever raised.
        var phone = await ConnectAsync(_paired);
        await phone.SendAsync(Hello(phone));

        Assert.Equal(1u, (await phone.ExpectAsync<Control.Welcome>()).Info.DisplayId);
        await Eventually.True(() => _statuses.Contains(new AgentStatus.Connected(PhoneName, false)), "connected");
        Assert.Empty(_codes);
        Assert.Empty(_requests);
    }

    [Fact]
    public async Task ActivePhoneControlsReachTheComputer()
    {
        var phone = await WelcomedAsync();

        await phone.SendAsync(new Control.Ping(42));
        // Ping is echoed back as a Pong with the same number.
        Assert.Equal(new Control.Pong(42), await phone.NextControlAsync());

        await phone.SendAsync(new Control.ListDirectory(@"C:\Users"));
        var listing = (await phone.ExpectAsync<Control.Directory>()).Listing;
        // File browsing is not offered on this platform yet, so the listing comes back with the
        // requested path and the NotYet error.
        Assert.Equal((@"C:\Users", NotYet), (listing.Path, listing.Error));

        await phone.SendAsync(new Control.FetchFile(7, @"C:\a.txt"));
        // A fetch is answered on the File channel, with an End frame for the same request id
        // carrying the same error.
        var (kind, payload) = await phone.NextAsync();
        Assert.Equal(FrameKind.File, kind);
        Assert.Equal(new FileFrame.End(7, NotYet), FileFrame.Decode(payload));

        _core.PushClipboard("kopya");
        Assert.Equal(new Control.Clipboard("kopya"), await phone.NextControlAsync());

        await phone.SendAsync(new Control.SelectDisplay(2));
        Assert.Equal(2u, (await phone.ExpectAsync<Control.Welcome>()).Info.DisplayId);
        // The first start passes null. Selecting display 2 then restarts the stream on it and
        // attaches input to it, and a fresh Welcome reports the new display.
        Assert.Equal(new uint?[] { null, 2 }, _streamer.Starts);
        Assert.Equal(new uint[] { 1, 2 }, _input.Attached);

        Control[] input =
        [
            new Control.Move(3, -4), new Control.Button(MouseButton.Right, true, 1),
            new Control.Key(0x24, true, Modifiers.Shift), new Control.Text("ğüş"),
            new Control.Scroll(0, 12, ScrollPhase.Changed),
        ];
        foreach (var control in input) await phone.SendAsync(control);
        await phone.SendAsync(new Control.Clipboard("merhaba"));
        await phone.SendAsync(new Control.Audio(false));
        // Controls run in order on the core's queue, so once audio is off the rest have run.
        await Eventually.True(() => !_streamer.SendsAudio, "audio off");
        // Input controls reach the sink unchanged and in order. The clipboard text goes to the
        // platform, never to the input sink.
        Assert.Equal(input, _input.Handled);
        Assert.Equal(new[] { "merhaba" }, _platform.Clipboard);

        await phone.SendAsync(new Control.Audio(true));
        await Eventually.True(() => _streamer.SendsAudio, "audio on");
    }

    [Fact]
    public async Task VideoAndSoundReachThePhoneAsSent()
    {
        var phone = await WelcomedAsync();
        var format = new VideoFormat([[0x67, 0x42, 0x00, 0x1f], [0x68, 0xce]]);
        var frame = new VideoFrame(true, 123_456, [0, 0, 0, 2, 0x65, 0x88]);
        var sound = new AudioPacket(5, [0xfc, 0x01, 0x02]);

        // Raised on the test thread. The phone must receive them in this order, each as its own
        // frame kind.
        _streamer.RaiseFormat(format);
        _streamer.RaiseFrame(frame);
        _streamer.RaiseAudio(sound);

        var (kind, payload) = await phone.NextAsync();
        Assert.Equal(FrameKind.VideoFormat, kind);
        Assert.Equal(format.ParameterSets, VideoFormat.Decode(payload).ParameterSets);
        (kind, payload) = await phone.NextAsync();
        Assert.Equal(FrameKind.VideoFrame, kind);
        // A video frame arrives in the layout DecodeFrame reverses, with its keyframe flag, pts
        // and AVCC bytes intact.
        var decoded = DecodeFrame(payload);
        Assert.Equal((true, 123_456ul), (decoded.IsKeyframe, decoded.PtsMicros));
        Assert.Equal(frame.Avcc, decoded.Avcc);
        (kind, payload) = await phone.NextAsync();
        Assert.Equal(FrameKind.Audio, kind);
        // Audio is forwarded in its own encoded form, byte for byte.
        Assert.Equal(sound.Encode(), payload);
    }

    [Fact]
    public async Task BackedUpLinkDropsDependentFramesUntilAKeyframe()
    {
        var phone = await WelcomedAsync();
        // Read after the handshake, so only requests caused by the dropped frames are counted.
        var asked = Volatile.Read(ref _streamer.KeyframeRequests);

        // The phone reads nothing yet, so a picture far larger than the socket buffers holds the
        // send loop and the next six wait behind it: seven pending sends.
        _streamer.RaiseFrame(new VideoFrame(true, 0, new byte[4 << 20]));
        // Eight dependent frames queued behind the large keyframe while the phone is still not
        // reading.
        for (ulong pts = 1; pts <= 8; pts++) _streamer.RaiseFrame(new VideoFrame(false, pts, [(byte)pts]));
        // A keyframe ends the dropping, so it is sent even though the frames before it were
        // discarded.
        _streamer.RaiseFrame(new VideoFrame(true, 9, [9]));

        List<ulong> received = [];
        // Reads until eight video frames have arrived, skipping any other frame kind. The large
        // keyframe comes through first, as the socket drains.
        while (received.Count < 8)
        {
            var (kind, payload) = await phone.NextAsync();
            if (kind == FrameKind.VideoFrame) received.Add(DecodeFrame(payload).PtsMicros);
        }
        // Frames 7 and 8 found six sends pending and were dropped; the keyframe ended the wait.
        Assert.Equal(new ulong[] { 0, 1, 2, 3, 4, 5, 6, 9 }, received);
        // Dropping frames asks the streamer for exactly one keyframe, not one per dropped frame.
        Assert.Equal(asked + 1, Volatile.Read(ref _streamer.KeyframeRequests));
    }

    [Fact]
    public async Task ControlsBeforeHelloAreIgnored()
    {
        var phone = await ConnectAsync(_paired);
        // The link is not yet authenticated, so this Ping gets no Pong and the Text never reaches
        // the input sink. The first control read after the Welcome is therefore Pong(2).
        await phone.SendAsync(new Control.Ping(1));
        await phone.SendAsync(new Control.Text("erken"));
        await phone.SendAsync(Hello(phone));
        await phone.ExpectAsync<Control.Welcome>();

        await phone.SendAsync(new Control.Ping(2));
        Assert.Equal(new Control.Pong(2), await phone.NextControlAsync());
        Assert.Empty(_input.Handled);
    }

    [Fact]
    public async Task SecondPhoneTakesOverAndTheFirstIsClosed()
    {
        var first = await WelcomedAsync();
        var second = await ConnectAsync(_other);
        await second.SendAsync(Hello(second));

        await second.ExpectAsync<Control.Welcome>();
        await first.ClosedAsync();
        // The handover releases any keys or buttons the first phone was holding.
        Assert.True(Volatile.Read(ref _input.Releases) >= 1);
        await second.SendAsync(new Control.Ping(3));
        Assert.Equal(new Control.Pong(3), await second.NextControlAsync());
    }

    /// <summary>Each way the computer's side ends the active link, and what stays listed.</summary>
    [Theory]
    [InlineData("forget", false, true)]
    [InlineData("forgetAll", false, false)]
    [InlineData("disconnect", true, true)]
    public async Task EndingTheLinkFromTheComputer(string how, bool stillPaired, bool otherListed)
    {
        var phone = await WelcomedAsync();
        // Both trusted devices must be listed before acting, so the later checks compare against a
        // full list.
        await Eventually.True(() => _devices.Count == 2, "both listed");

        if (how == "forget") _core.ForgetDevice(_paired.Id);
        else if (how == "forgetAll") _core.ForgetAllDevices();
        else _core.Disconnect();

        await phone.ClosedAsync();
        // After the link ends, the status returns to Waiting for a new phone.
        await Eventually.True(() => _statuses.Last() is AgentStatus.Waiting, "waiting again");
        await Eventually.True(() => _devices.Any(d => d.Id == _paired.Id) == stillPaired
            && _devices.Any(d => d.Id == _other.Id) == otherListed, "list updated");
        // Every way of ending the link stops the stream exactly once.
        Assert.Equal(1, Volatile.Read(ref _streamer.Stops));
    }

    [Fact]
    public async Task FramesSentBeforeTheHandshakeStillSettle()
    {
        // Builds a LanSession directly over a loopback socket pair whose client never handshakes.
        // This checks that sends and a rejection made before the handshake do not hang until the
        // handshake times out.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var phone = new TcpClient();
        await phone.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var log = new TestLog();
        using var queue = new SerialQueue(log);
        var session = new LanSession(await listener.AcceptSocketAsync(), Identity.Create(), queue, log);
        var ended = false;
        session.Ended += () => ended = true;
        session.Start();

        // Nothing can be sealed yet, so these are dropped, but their callbacks still run.
        session.SendFile(new FileFrame.End(1, NotYet));
        // The dropped file frame leaves nothing queued behind it.
        Assert.Equal(0, session.FileBacklog);
        session.Reject(Rejection.VersionMismatch);
        await Eventually.True(() => ended, "closed well before the handshake timeout", 3000);
    }

    private static Control.Hello Hello(Phone phone, string? pin = null, int version = 2, string? id = null) =>
        new(new HelloInfo(version, id ?? phone.Id, PhoneName, pin, 1920, phone.Identity.PublicKey));

    private static VideoFrame DecodeFrame(byte[] payload) =>
        new(payload[0] == 1, System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(payload.AsSpan(1)), payload[9..]);

    private async Task<Phone> ConnectAsync(Identity? identity = null)
    {
        // Port stays 0 until the core is listening, so connecting earlier would target no port.
        await Eventually.True(() => _core.Port != 0, "listening");
        var phone = await Phone.ConnectAsync(_core.Port, identity ?? Identity.Create());
        _phones.Add(phone);
        return phone;
    }

    /// <summary>The paired phone, connected and past its Welcome.</summary>
    private async Task<Phone> WelcomedAsync()
    {
        var phone = await ConnectAsync(_paired);
        await phone.SendAsync(Hello(phone));
        await phone.ExpectAsync<Control.Welcome>();
        return phone;
    }

    /// <summary>The phone's side of a LAN link, with reads bounded so a missing frame fails the test.</summary>
    private sealed class Phone : IDisposable
    {
        private readonly TcpClient _tcp = new();
        /// <summary>
        /// _outer splits the TCP stream into wire frames, and _inner splits the plaintext of opened
        /// Sealed frames into the frames inside them. Each parser keeps partial bytes between
        /// calls.
        /// </summary>
        private readonly FrameParser _outer = new(), _inner = new();
        /// <summary>
        /// One socket read or one sealed payload can carry several frames. These queues hold the
        /// frames already parsed but not yet returned.
        /// </summary>
        private readonly Queue<(FrameKind Kind, byte[] Payload)> _wire = new(), _frames = new();
        private readonly byte[] _buffer = new byte[65_536];
        private NetworkStream _stream = null!;
        private SecureSession _session = null!;

        private Phone(Identity identity) => Identity = identity;

        public Identity Identity { get; }
        public string Id => Identity.Id;
        public string Code { get; private set; } = "";

        public static async Task<Phone> ConnectAsync(int port, Identity identity)
        {
            var phone = new Phone(identity);
            await phone._tcp.ConnectAsync(IPAddress.Loopback, port);
            phone._stream = phone._tcp.GetStream();
            // Three messages: the phone sends its commit, reads the agent's accept, then sends the
            // reveal. It derives the session and the code locally from Respond.
            var initiator = new SecureHandshake.Initiator(identity);
            await phone.WriteAsync(Framing.Frame(FrameKind.Handshake, initiator.Commit()));
            var (kind, accept) = await phone.ReadWireAsync() ?? throw new IOException("closed in handshake");
            Assert.Equal(FrameKind.Handshake, kind);
            var (reveal, result) = initiator.Respond(accept);
            await phone.WriteAsync(Framing.Frame(FrameKind.Handshake, reveal));
            (phone._session, phone.Code) = (result.Session, result.Code);
            return phone;
        }

        public Task SendAsync(Control control) =>
            WriteAsync(Framing.Frame(FrameKind.Sealed, _session.Seal(Framing.Frame(control))));

        public async Task<(FrameKind Kind, byte[] Payload)> NextAsync()
        {
            while (_frames.Count == 0)
            {
                var (kind, payload) = await ReadWireAsync() ?? throw new IOException("link closed");
                Assert.Equal(FrameKind.Sealed, kind);
                // After the handshake only Sealed frames may arrive. Each is opened in order, and
                // its plaintext may hold several inner frames or only part of one.
                foreach (var frame in _inner.Append(_session.Open(payload))) _frames.Enqueue(frame);
            }
            return _frames.Dequeue();
        }

        public async Task<Control> NextControlAsync()
        {
            var (kind, payload) = await NextAsync();
            Assert.Equal(FrameKind.Control, kind);
            return Control.Parse(payload);
        }

        public async Task<T> ExpectAsync<T>() where T : Control => Assert.IsType<T>(await NextControlAsync());

        /// <summary>Reads past anything still sent until the agent closes the connection.</summary>
        public async Task ClosedAsync()
        {
            // Drains frames until the end of the stream.
            try { while (await ReadWireAsync() is not null) { } }
            catch (IOException) { } // a reset is a close too
        }

        private async Task<(FrameKind, byte[])?> ReadWireAsync()
        {
            while (_wire.Count == 0)
            {
                // Each read is bounded by five seconds. A cancelled read throws, so a frame that
                // never comes fails the test instead of hanging it.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                var n = await _stream.ReadAsync(_buffer, timeout.Token);
                // Zero bytes means the agent closed the connection, and callers treat null as that
                // end.
                if (n == 0) return null;
                foreach (var frame in _outer.Append(_buffer.AsSpan(0, n))) _wire.Enqueue(frame);
            }
            return _wire.Dequeue();
        }

        private async Task WriteAsync(byte[] bytes) => await _stream.WriteAsync(bytes);

        public void Dispose() => _tcp.Dispose();
    }
}
