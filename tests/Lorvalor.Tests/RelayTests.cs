/*
 * Drives the agent's remote path end to end through a local relay. A shared fixture starts one
 * relay and points the process-wide relay URL at it. Each test then builds a RemotePhone, which
 * joins the agent the way the app does and acts as a paired phone on the agent's topic, sealing
 * messages to the agent's key and opening replies with its own. Every agent event and reply is
 * queued so that tests can poll for it with Eventually. The tests cover probes, standby unlocks,
 * turning access off, forgetting, offer and answer, reconnecting, and how the relay URL override
 * reshapes the cloud config.
 */
using System.Collections.Concurrent;
using Lorvalor.Core;
using Lorvalor.Protocol;
using Lorvalor.Relay;

namespace Lorvalor.Tests;

/// <summary>
/// LORVALOR_RELAY_URL is process-wide, so the tests that set it run alone, after the parallel ones,
/// and put it back when done.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class RelayCollection : ICollectionFixture<RelayFixture>
{
    /// <summary>
    /// The definition and RelayTests' Collection attribute share this name, and it must match for
    /// the fixture and the serial run to apply.
    /// </summary>
    public const string Name = "relay";
}

/// <summary>The local relay, and the agent pointed at it the way the README says.</summary>
public sealed class RelayFixture : IDisposable
{
    public LocalRelay Relay { get; } = new();
    public string Url { get; }

    public RelayFixture()
    {
        // A constructor cannot await, so StartAsync is blocked on here. Setting the variable only
        // after the relay is up means every agent built in these tests reaches this relay.
        Url = Relay.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("LORVALOR_RELAY_URL", Url);
    }

    public void Dispose()
    {
        // Clearing the variable returns LorvalorCloud to its cloud defaults for tests outside this
        // collection.
        Environment.SetEnvironmentVariable("LORVALOR_RELAY_URL", null);
        Relay.Dispose();
    }
}

/// <summary>
/// The agent joined as TrayApp joins it, and a trusted phone that seals and opens envelopes
/// itself over its own channel on the agent's topic.
/// </summary>
internal sealed class RemotePhone : IDisposable
{
    public readonly TempFolder Folder = new();
    public readonly TestLog Log = new();
    public readonly TrustStore Trust;
    public readonly Identity Phone = Identity.Create();
    public readonly AgentCore Agent;
    /// <summary>
    /// Each RelayChanged value is kept in order, so [true, false, true] reads as joined, dropped,
    /// rejoined.
    /// </summary>
    public readonly ConcurrentQueue<bool> Relay = new();
    public readonly ConcurrentQueue<(string Name, DateTimeOffset? Until)> Unlocks = new();
    public readonly ConcurrentQueue<IReadOnlyList<PairedDevice>> Devices = new();
    public readonly ConcurrentQueue<SignalMessage> Heard = new();
    private readonly RealtimeChannel _channel;
    /// <summary>
    /// Joined fires on the channel's side while Connect polls this flag, so volatile keeps the poll
    /// from reading a stale value.
    /// </summary>
    private volatile bool _joined;
    private const string Session = "3f0c1d52-session";

    public RemotePhone(string mode = "on")
    {
        Trust = new TrustStore(Path.Combine(Folder.Path, "trust.json"));
        // The phone is trusted and named before the agent starts, so the agent accepts its
        // envelopes and reports "Pixel" as the unlocking device.
        Trust.Trust(Phone.Id, Phone.PublicKey);
        Trust.Seen(Phone.Id, "Pixel");
        // The mode is stored as the raw string: "on" answers a probe with Here and "standby" with
        // Standby, as the tests below assert.
        Trust.RemoteAccess = mode;
        var agent = Identity.Create();
        var ice = new IceServerProvider(new AnonymousAuth(new MemorySecretStore(), Log), Log);
        // The factory builds the agent's channel from the same LorvalorCloud.Relay config that the
        // phone's channel below uses.
        Agent = new AgentCore(agent, new FakePlatform(), new FakeStreamer(), new FakeInput(), Trust, Log, 0,
            topic => new RealtimeChannel(LorvalorCloud.Relay, topic, Log), ice);
        // Handlers are attached before Start, so the first join event is recorded.
        Agent.RelayChanged += Relay.Enqueue;
        Agent.UnlockChanged += (name, until) => Unlocks.Enqueue((name, until));
        Agent.DevicesChanged += Devices.Enqueue;

        _channel = new RealtimeChannel(LorvalorCloud.Relay, LorvalorCloud.TopicFor(agent.Id), Log);
        _channel.Joined += joined => _joined = joined;
        // Replies are opened with the phone's identity, and only the agent's id resolves to a key;
        // any other sender id gets null.
        _channel.Broadcast += data => Heard.Enqueue(SignalEnvelope.Parse(data)
            .Open(Phone, id => id == agent.Id ? agent.PublicKey : null));
        // Start comes last, once every handler and the phone's channel exist.
        Agent.Start();
    }

    /// <summary>
    /// Checking Contains(true) rather than the count keeps this true even after later drops are
    /// queued.
    /// </summary>
    public Task AgentJoined() => Eventually.True(() => Relay.Contains(true), "agent joined the relay");

    public Task Connect()
    {
        _channel.Connect();
        return Eventually.True(() => _joined, "phone joined the relay");
    }

    /// <summary>
    /// Each message is sealed with the phone's identity to the agent's public key under the fixed
    /// session id, then sent as JSON.
    /// </summary>
    public void Send(SignalMessage message) =>
        _channel.Send(SignalEnvelope.Seal(message, Phone, Agent.Identity.PublicKey, Session).ToJson());

    /// <summary>Sends and waits for the one reply.</summary>
    public async Task<SignalMessage> Ask(SignalMessage message)
    {
        // The count taken before sending marks where the reply will land, and ElementAt(before)
        // returns the first message heard after the send, whatever it is.
        var before = Heard.Count;
        Send(message);
        await Eventually.True(() => Heard.Count > before, $"a reply to {message}");
        return Heard.ElementAt(before);
    }

    public void Dispose()
    {
        // The phone's channel closes first, then the agent, then the folder holding trust.json.
        _channel.Dispose();
        Agent.Dispose();
        Folder.Dispose();
    }
}

[Collection(RelayCollection.Name)]
public class RelayTests(RelayFixture fixture)
{
    /// <summary>
    /// The reply that online tests expect to a probe.
    /// </summary>
    private static readonly SignalMessage.Here Here = new("Test-PC", false);

    [Fact]
    public async Task OnlineAgentGetsWhatThePhoneSentBeforeItJoined()
    {
        using var remote = new RemotePhone();
        await remote.AgentJoined();

        // The phone's channel isn't joined yet: the probe waits for the join.
        remote.Send(new SignalMessage.Probe());
        await remote.Connect();

        await Eventually.True(() => remote.Heard.Count == 1, "Here");
        Assert.Equal(Here, remote.Heard.Single());
        // A single true means the agent joined once and never dropped.
        Assert.Equal([true], remote.Relay);
        // Pointed at a local relay, no sign-in or TURN fetch is tried.
        await Eventually.True(() => remote.Log.Lines.Contains("ice servers: 1 (STUN only)"), "ice servers");
    }

    [Fact]
    public async Task StandbyAnswersStandbyUntilThePhoneUnlocksItForTheHour()
    {
        using var remote = new RemotePhone("standby");
        await remote.AgentJoined();
        await remote.Connect();

        Assert.Equal(new SignalMessage.Standby("Test-PC"), await remote.Ask(new SignalMessage.Probe()));

        var unlocked = Assert.IsType<SignalMessage.Unlocked>(await remote.Ask(new SignalMessage.Unlock()));
        var hour = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
        // Until is in Unix seconds, and the window of five seconds below to one above the expected
        // hour allows for the time between unlocking and reading the clock.
        Assert.InRange(unlocked.Until, hour - 5, hour + 1);
        var (name, until) = Assert.Single(remote.Unlocks);
        Assert.Equal("Pixel", name);
        // The event carries a DateTimeOffset, and its milliseconds rounded to seconds must equal
        // the message's Until; for example, 3600400 ms becomes 3600.4, which rounds to 3600.
        Assert.Equal(unlocked.Until, Math.Round(until!.Value.ToUnixTimeMilliseconds() / 1000.0));

        // After the unlock, the same probe gets Here instead of Standby.
        Assert.Equal(Here, await remote.Ask(new SignalMessage.Probe()));
    }

    [Fact]
    public async Task OffLeavesTheRelayAndNothingAnswers()
    {
        using var remote = new RemotePhone();
        await remote.AgentJoined();
        await remote.Connect();

        // One call both drops the relay and saves "off" to the trust store, and both effects are
        // asserted below.
        remote.Agent.SetRemoteAccess(RemoteAccess.Off);
        await Eventually.True(() => remote.Relay.Contains(false), "relay dropped");
        remote.Send(new SignalMessage.Probe());
        // An absence of replies can't be polled for, so a fixed wait stands in; a reply that
        // arrived later than this would go unseen.
        await Task.Delay(300);

        Assert.Empty(remote.Heard);
        Assert.Equal([true, false], remote.Relay);
        Assert.Equal("off", remote.Trust.RemoteAccess);
    }

    [Fact]
    public async Task OffWhileAnOfferWaitsForItsIceServersStartsNoSession()
    {
        using var remote = new RemotePhone();
        await remote.AgentJoined();
        await remote.Connect();

        // Logged on the core's queue as the offer is taken, before its ICE servers are asked for.
        remote.Log.Logged = line =>
        {
            // Switching off inside the log callback lands the change right as the offer is taken.
            // The missing "rtc " lines and the empty Heard queue then show that no session began.
            if (line.StartsWith("internet session")) remote.Agent.SetRemoteAccess(RemoteAccess.Off);
        };
        remote.Send(new SignalMessage.Offer(RtcRuleTests.Offer));
        await Eventually.True(() => remote.Relay.Contains(false), "relay dropped");
        await Task.Delay(300);

        Assert.DoesNotContain(remote.Log.Lines, l => l.StartsWith("rtc "));
        Assert.Empty(remote.Heard);
    }

    [Fact]
    public async Task ForgetFromThePhoneDropsTheDevice()
    {
        using var remote = new RemotePhone();
        await remote.AgentJoined();
        await remote.Connect();

        remote.Send(new SignalMessage.Forget());

        // Two publishes are expected: one at start listing the phone, and one after Forget with an
        // empty list.
        await Eventually.True(() => remote.Devices.Count == 2, "devices published again");
        Assert.Equal([remote.Phone.Id], remote.Devices.First().Select(d => d.Id));
        Assert.Empty(remote.Devices.Last());
        Assert.False(remote.Trust.IsTrusted(remote.Phone.Id));
    }

    [Fact]
    public async Task OfferIsAnsweredWithTheChosenH264AndItsFeedback()
    {
        using var remote = new RemotePhone();
        await remote.AgentJoined();
        await remote.Connect();

        remote.Send(new SignalMessage.Offer(RtcRuleTests.Offer));
        // One candidate goes before the answer and one after, and the log check at the end
        // requires that neither is ignored.
        remote.Send(new SignalMessage.Candidate("candidate:1 1 udp 2122260223 127.0.0.1 50000 typ host", "0", 0));
        await Eventually.True(() => remote.Heard.Count == 1, "answer");
        remote.Send(new SignalMessage.Candidate("candidate:2 1 udp 1686052607 127.0.0.1 50002 typ srflx", "0", 0));
        // Bye ends the session once both candidates have gone through it.
        remote.Send(new SignalMessage.Bye());
        await Eventually.True(() => remote.Log.Lines.Any(l => l.StartsWith("link ended")), "session ended");

        var sdp = Assert.IsType<SignalMessage.Answer>(remote.Heard.Single()).Sdp;
        // The answer must choose payload type 102 for H264 and carry its nack, pli, fir and
        // transport-cc feedback lines, in this order and with CRLF endings.
        Assert.Contains("a=rtpmap:102 H264/90000\r\na=rtcp-fb:102 nack\r\na=rtcp-fb:102 nack pli\r\n" +
                        "a=rtcp-fb:102 ccm fir\r\na=rtcp-fb:102 transport-cc\r\n", sdp);
        Assert.Contains("a=extmap:3 ", sdp);
        Assert.DoesNotContain(remote.Log.Lines, l => l.StartsWith("rtc candidate ignored") || l.StartsWith("rtc offer failed"));
    }

    [Fact]
    public async Task AgentRejoinsWhenTheRelayComesBack()
    {
        // This test uses its own relay rather than the fixture's, so it can stop it and restart
        // it.
        using var relay = new LocalRelay();
        var url = await relay.StartAsync();
        Environment.SetEnvironmentVariable("LORVALOR_RELAY_URL", url);
        // The fixture's URL is restored in finally even when an assertion fails.
        try
        {
            using var remote = new RemotePhone();
            await remote.AgentJoined();

            relay.Dispose();
            await Eventually.True(() => remote.Relay.Contains(false), "relay dropped");
            using var again = new LocalRelay();
            // Restarting on the original port lets the agent reconnect to its unchanged URL.
            await again.StartAsync(new Uri(url).Port);

            await Eventually.True(() => remote.Relay.Count == 3, "rejoined");
            Assert.Equal([true, false, true], remote.Relay);
            Assert.Contains("relay: connection dropped, reconnecting", remote.Log.Lines);
            await remote.Connect();
            Assert.Equal(Here, await remote.Ask(new SignalMessage.Probe()));
        }
        finally { Environment.SetEnvironmentVariable("LORVALOR_RELAY_URL", fixture.Url); }
    }

    /// <summary>
    /// An empty URL counts as no override and yields the cloud URL and key, while a missing key
    /// with a URL falls back to "local".
    /// </summary>
    [Theory]
    [InlineData("ws://127.0.0.1:4000/socket", "k1", "ws://127.0.0.1:4000/socket", "k1")]
    [InlineData("ws://127.0.0.1:4000/socket", null, "ws://127.0.0.1:4000/socket", "local")]
    [InlineData("", "k1", "wss://relay-project.example/realtime/v1/websocket", LorvalorCloud.SupabaseAnonKey)]
    public void RelayUrlOverridesTheCloudAndSilencesAuth(string url, string? key, string relay, string apiKey)
    {
        Environment.SetEnvironmentVariable("LORVALOR_RELAY_URL", url);
        Environment.SetEnvironmentVariable("LORVALOR_RELAY_KEY", key);
        try
        {
            // The config is read from the environment each time, so every case sees the variables
            // it just set.
            Assert.Equal(new RelayConfig(new Uri(relay), apiKey), LorvalorCloud.Relay);
            // Auth and TURN go with the cloud: an empty override counts as none.
            Assert.Equal(url.Length == 0, LorvalorCloud.Auth is not null);
            Assert.Equal(url.Length == 0, LorvalorCloud.TurnEndpoint is not null);
        }
        finally
        {
            // The fixture's URL is restored rather than cleared, because later tests in the
            // collection still need the local relay.
            Environment.SetEnvironmentVariable("LORVALOR_RELAY_URL", fixture.Url);
            Environment.SetEnvironmentVariable("LORVALOR_RELAY_KEY", null);
        }
    }
}
