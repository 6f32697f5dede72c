/*
 * Tests the protocol layer without a network. The cases cover control JSON round trips and wire
 * names, the length-prefixed frame parser, and the binary layouts of file, video and audio
 * payloads. They also cover Annex B to AVCC conversion, the secure handshake and its session,
 * signal envelopes, and the key translator's mapping of phone shortcuts to host key actions. Most
 * tests encode, decode and compare, or feed malformed input and expect a specific exception.
 */
using System.Security.Cryptography;
using System.Text;
using Lorvalor.Protocol;

namespace Lorvalor.Tests;

public class ControlJsonTests
{
    /// <summary>
    /// Serializes to JSON and parses it back, so equality shows that nothing was lost.
    /// </summary>
    private static Control RoundTrip(Control control) => Control.Parse(control.ToJson());

    [Fact]
    public void HelloWithoutPinOrKeyLeavesThemOut()
    {
        var hello = new Control.Hello(new HelloInfo(2, "phone-id", "Ayşe'nin telefonu", null, 1920, null));
        var json = Encoding.UTF8.GetString(hello.ToJson());

        // A null PIN and a null key are left out of the JSON entirely rather than written as null.
        Assert.DoesNotContain("pin", json);
        Assert.DoesNotContain("publicKey", json);
        Assert.Contains("\"deviceID\":\"phone-id\"", json);
        Assert.Equal(hello, RoundTrip(hello));
    }

    [Fact]
    public void WelcomeCarriesDisplaysKeyAndVersions()
    {
        var info = new WelcomeInfo("PC", 1920, 1080, 1600, 900, [1, 2, 3],
            [new DisplayInfo(7, "Ana ekran", 1920, 1080)], 7, 2, "1.0.0", "windows");

        var back = Assert.IsType<Control.Welcome>(RoundTrip(new Control.Welcome(info))).Info;

        // Record equality compares the AgentKey array and the Displays list by reference. The copy
        // therefore takes both from back so the other fields compare by value, and the next two
        // lines compare those two by content.
        Assert.Equal(info with { AgentKey = back.AgentKey, Displays = back.Displays }, back);
        Assert.Equal(info.AgentKey, back.AgentKey);
        Assert.Equal(info.Displays, back.Displays);
    }

    [Fact]
    public void DirectoryListingKeepsEntriesDatesAndError()
    {
        // The timestamp carries milliseconds, so comparing the entries shows the date keeps that
        // precision.
        var modified = DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_000_123);
        var listing = new DirectoryListing("C:\\Users", "C:\\",
            [new FileEntry("a.txt", false, 42, modified), new FileEntry("Belgeler", true, 0, null)], "hata");

        var back = Assert.IsType<Control.Directory>(RoundTrip(new Control.Directory(listing))).Listing;

        Assert.Equal(listing.Entries, back.Entries);
        Assert.Equal((listing.Path, listing.Parent, listing.Error), (back.Path, back.Parent, back.Error));
        // A null path survives the round trip as null.
        Assert.Null(Assert.IsType<Control.ListDirectory>(RoundTrip(new Control.ListDirectory(null))).Path);
    }

    [Theory]
    [InlineData(ScrollPhase.Began, "began")]
    [InlineData(ScrollPhase.MomentumEnded, "momentumEnded")]
    public void ScrollPhasesUseTheirWireNames(ScrollPhase phase, string name)
    {
        var scroll = new Control.Scroll(1.5, -2, phase);
        Assert.Contains($"\"phase\":\"{name}\"", Encoding.UTF8.GetString(scroll.ToJson()));
        Assert.Equal(scroll, RoundTrip(scroll));
        // A name the reader does not know is read as Changed.
        Assert.Equal(ScrollPhase.Changed, ((Control.Scroll)Control.Parse(
            """{"scroll":{"dx":0,"dy":0,"phase":"wobble"}}"""u8)).Phase);
    }

    [Theory]
    [InlineData(Rejection.PinRequired, "pinRequired")]
    [InlineData(Rejection.WrongPin, "wrongPin")]
    [InlineData(Rejection.VersionMismatch, "versionMismatch")]
    [InlineData(Rejection.PermissionsMissing, "permissionsMissing")]
    public void RejectionsUseTheirWireNames(Rejection reason, string name)
    {
        var rejected = new Control.Rejected(reason);
        // A rejection is written as an object with a single _0 field holding its name.
        Assert.Equal("{\"rejected\":{\"_0\":\"" + name + "\"}}", Encoding.UTF8.GetString(rejected.ToJson()));
        Assert.Equal(rejected, RoundTrip(rejected));
    }

    [Fact]
    public void UnknownKindIsKeptByNameAndMalformedFails()
    {
        // An unknown kind is kept under its key, and its body is ignored.
        Assert.Equal(new Control.Unknown("shake"), Control.Parse("""{"shake":{"hard":true}}"""u8));
        // A top-level array is not a control and throws FormatException. A known kind missing a
        // field throws KeyNotFoundException.
        Assert.Throws<FormatException>(() => Control.Parse("[]"u8));
        Assert.Throws<KeyNotFoundException>(() => Control.Parse("""{"move":{"dx":1}}"""u8));
    }
}

public class FramingTests
{
    [Fact]
    public void HeaderSplitAcrossReadsWaitsForTheRest()
    {
        var frame = Framing.Frame(new Control.Ping(9));
        var parser = new FrameParser();

        // Three bytes are fewer than a header, so nothing comes out and the parser holds them for
        // the next Append.
        Assert.Empty(parser.Append(frame.AsSpan(0, 3)));
        var frames = parser.Append(frame.AsSpan(3));

        var (kind, payload) = Assert.Single(frames);
        Assert.Equal(FrameKind.Control, kind);
        Assert.Equal(new Control.Ping(9), Control.Parse(payload));
    }

    [Fact]
    public void SeveralFramesInOneReadComeOutInOrder()
    {
        // The third frame is cut to six bytes: its five-byte header plus one of its three payload
        // bytes. It stays pending, so only two frames come out.
        byte[] bytes = [.. Framing.Frame(FrameKind.VideoFrame, [1, 2]), .. Framing.Frame(FrameKind.Audio, [3]),
            .. Framing.Frame(FrameKind.File, [4, 5, 6])[..6]];

        var frames = new FrameParser().Append(bytes);

        Assert.Equal([FrameKind.VideoFrame, FrameKind.Audio], frames.Select(f => f.Kind));
        Assert.Equal([3], frames[1].Payload);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(8)]
    public void UnknownKindIsRefused(byte kind)
    {
        // A five-byte header holding only a kind byte and a zero length. Kinds 0 and 8 fall
        // outside the known kinds and are refused at once.
        Assert.Throws<FramingException>(() => new FrameParser().Append([kind, 0, 0, 0, 0]));
    }

    [Fact]
    public void OversizeLengthIsRefusedBeforeItIsRead()
    {
        var header = new byte[5];
        header[0] = (byte)FrameKind.VideoFrame;
        // Only the header is supplied. A length one past MaxPayload is refused from the header
        // alone, before any payload byte arrives.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(1), Framing.MaxPayload + 1);
        Assert.Throws<FramingException>(() => new FrameParser().Append(header));
    }
}

public class PayloadLayoutTests
{
    [Fact]
    public void FileFramesRoundTripWithTheirHeader()
    {
        var data = new FileFrame.Data(5, [9, 8]).Encode();
        // The layout is tag 2, then the id 5 as four big-endian bytes, then the data bytes
        // unchanged.
        Assert.Equal([2, 0, 0, 0, 5, 9, 8], data);
        Assert.Equal(new FileFrame.Start(1, "rapor.pdf", 1234),
            FileFrame.Decode(new FileFrame.Start(1, "rapor.pdf", 1234).Encode()));
        Assert.Equal(new FileFrame.End(3, null), FileFrame.Decode(new FileFrame.End(3, null).Encode()));
        Assert.Equal(new FileFrame.End(3, "yok"), FileFrame.Decode(new FileFrame.End(3, "yok").Encode()));
        // Tag 9 is no file frame kind, so decoding it fails.
        Assert.Throws<FramingException>(() => FileFrame.Decode([9, 0, 0, 0, 1]));
    }

    [Fact]
    public void VideoAndAudioLayouts()
    {
        var format = new VideoFormat([[0x67, 1, 2], [0x68, 3]]);
        // One count byte (2), then each set as a two-byte big-endian length and its bytes: 0,3 and
        // three bytes, then 0,2 and two bytes.
        Assert.Equal([2, 0, 3, 0x67, 1, 2, 0, 2, 0x68, 3], format.Encode());
        Assert.Equal(format.ParameterSets, VideoFormat.Decode(format.Encode()).ParameterSets);

        // Flag 1 for a keyframe, then pts 256 as eight big-endian bytes ending 1,0, then the data.
        Assert.Equal([1, 0, 0, 0, 0, 0, 0, 1, 0, 0xAA], new VideoFrame(true, 256, [0xAA]).Encode());
        // The first value, 258, is written as four big-endian bytes 0,0,1,2, followed by the data.
        Assert.Equal([0, 0, 1, 2, 7, 7], new AudioPacket(258, [7, 7]).Encode());
    }

    [Theory]
    [InlineData(new byte[0])]
    [InlineData(new byte[] { 1, 0 })]
    [InlineData(new byte[] { 1, 0, 3, 0x67 })]
    public void MalformedVideoFormatIsRefused(byte[] payload)
    {
        // The cases are an empty payload, a count of 1 with its length cut short, and a length of
        // 3 with only one byte after it. Each must be refused rather than read past the end.
        Assert.Throws<FramingException>(() => VideoFormat.Decode(payload));
    }

    [Fact]
    public void AnnexBSplitsOnBothStartCodesAndTrimsTrailingZeros()
    {
        // Mixes four-byte and three-byte start codes, and puts an extra zero before the last start
        // code, after the 0x68 unit.
        byte[] stream = [0, 0, 0, 1, 0x67, 1, 0, 0, 1, 0x68, 2, 0, 0, 0, 0, 1, 0x65, 3, 4];

        var nals = AnnexB.Split(stream).Select(n => n.ToArray()).ToList();

        // Start codes are removed and the extra zero is trimmed, leaving three units.
        Assert.Equal([[0x67, 1], [0x68, 2], [0x65, 3, 4]], nals);
    }

    [Fact]
    public void ToAvccSeparatesParameterSetsAndDropsDelimiters()
    {
        byte[] stream = [0, 0, 0, 1, 0x09, 0xF0, 0, 0, 0, 1, 0x68, 2, 0, 0, 0, 1, 0x67, 1, 0, 0, 0, 1, 0x65, 3];

        // The stream holds four units, and the first one reaches neither output.
        var (samples, sets, idr) = AnnexB.ToAvcc(stream);

        Assert.True(idr);
        // The sets come back with the 0x67 unit first, although the stream carried the 0x68 unit
        // first.
        Assert.Equal([[0x67, 1], [0x68, 2]], sets);
        // Only the remaining unit becomes sample data, prefixed with its length 2 as four
        // big-endian bytes.
        Assert.Equal([0, 0, 0, 2, 0x65, 3], samples);
        // A stream with a three-byte start code and a single unit starting 0x41 reports no IDR.
        Assert.False(AnnexB.ToAvcc(new byte[] { 0, 0, 1, 0x41, 9 }).HasIdr);
    }
}

public class SecureLinkTests
{
    private static (HandshakeResult Phone, HandshakeResult Agent) Handshake(Identity phone, Identity agent)
    {
        var initiator = new SecureHandshake.Initiator(phone);
        var responder = new SecureHandshake.Responder(agent);
        var (reveal, phoneResult) = initiator.Respond(responder.Accept(initiator.Commit()));
        return (phoneResult, responder.Finish(reveal));
    }

    [Fact]
    public void BothSidesAgreeOnCodeKeysAndIdentities()
    {
        var phone = Identity.Create();
        var agent = Identity.Create();

        var (p, a) = Handshake(phone, agent);

        // Both sides derive the same six-digit code and each learns the other's id. Each session
        // opens what the other sealed.
        Assert.Matches("^[0-9]{6}$", p.Code);
        Assert.Equal(p.Code, a.Code);
        Assert.Equal(agent.Id, p.PeerId);
        Assert.Equal(phone.Id, a.PeerId);
        Assert.Equal("hi"u8.ToArray(), a.Session.Open(p.Session.Seal("hi"u8)));
        Assert.Equal("yo"u8.ToArray(), p.Session.Open(a.Session.Seal("yo"u8)));
    }

    [Fact]
    public void CommitMismatchAndMalformedMessagesAreRefused()
    {
        var responder = new SecureHandshake.Responder(Identity.Create());
        // This responder has accepted one initiator's commit. A reveal produced by a different
        // handshake must then fail to match it.
        responder.Accept(new SecureHandshake.Initiator(Identity.Create()).Commit());
        // A reveal of other keys than the ones committed to.
        var other = new SecureHandshake.Initiator(Identity.Create());
        var (otherReveal, _) = other.Respond(new SecureHandshake.Responder(Identity.Create()).Accept(other.Commit()));

        Assert.Equal("commit mismatch", Assert.Throws<HandshakeException>(() => responder.Finish(otherReveal)).Message);
        // Messages of the wrong size are refused at every step of the handshake.
        Assert.Throws<HandshakeException>(() => new SecureHandshake.Responder(Identity.Create()).Accept(new byte[33]));
        Assert.Throws<HandshakeException>(() => new SecureHandshake.Responder(Identity.Create()).Finish(new byte[64]));
        Assert.Throws<HandshakeException>(() => new SecureHandshake.Initiator(Identity.Create()).Respond(new byte[10]));
    }

    [Fact]
    public void SessionOpensInOrderOnlyAndOnce()
    {
        var (p, a) = Handshake(Identity.Create(), Identity.Create());
        var first = p.Session.Seal("1"u8);
        var second = p.Session.Seal("2"u8);

        // The session counts messages. Opening the second message first fails, the first then
        // opens, a replay of the first fails, and the second finally opens, so a failed open does
        // not advance the count.
        Assert.ThrowsAny<CryptographicException>(() => a.Session.Open(second));
        Assert.Equal("1"u8.ToArray(), a.Session.Open(first));
        Assert.ThrowsAny<CryptographicException>(() => a.Session.Open(first));
        Assert.Equal("2"u8.ToArray(), a.Session.Open(second));
    }
}

public class SignalEnvelopeTests
{
    private readonly Identity _phone = Identity.Create();
    private readonly Identity _agent = Identity.Create();

    /// <summary>
    /// Resolves only the phone's id to its key, standing in for the agent's list of known senders.
    /// </summary>
    private byte[]? Known(string id) => id == _phone.Id ? _phone.PublicKey : null;

    [Fact]
    public void OpensForUsAfterTheWire()
    {
        // Sealed by the phone for the agent's key under session s1.
        var sealedEnvelope = SignalEnvelope.Seal(new SignalMessage.Offer("v=0"), _phone, _agent.PublicKey, "s1");

        // Goes through JSON and back, as it would on the wire.
        var parsed = SignalEnvelope.Parse(sealedEnvelope.ToJson());

        Assert.Equal(_agent.Id, parsed.To);
        Assert.Equal(new SignalMessage.Offer("v=0"), parsed.Open(_agent, Known));
    }

    [Fact]
    public void RefusesWhatIsNotOursUnknownStaleOrTampered()
    {
        var envelope = SignalEnvelope.Seal(new SignalMessage.Probe(), _phone, _agent.PublicKey, "s1");
        string Refusal(Action open) => Assert.Throws<SignalException>(open).Message;

        // Opening with the sender's own identity rather than the addressee's is refused.
        Assert.Equal("not for us", Refusal(() => envelope.Open(_phone, Known)));
        Assert.Equal("unknown sender", Refusal(() => envelope.Open(_agent, _ => null)));
        // A resolver that returns a key other than the sender's is refused in the same way as an
        // unknown sender.
        Assert.Equal("unknown sender", Refusal(() => envelope.Open(_agent, _ => _agent.PublicKey)));
        // Opens as if three minutes had passed since sealing.
        Assert.Equal("stale", Refusal(() => envelope.Open(_agent, Known, DateTimeOffset.UtcNow.AddMinutes(3))));
        // The session id is bound into the seal, so changing it breaks decryption. Flipping one
        // bit of the box does the same.
        Assert.Equal("undecryptable", Refusal(() => (envelope with { Session = "s2" }).Open(_agent, Known)));
        var box = envelope.Box.ToArray();
        box[^1] ^= 1;
        Assert.Equal("undecryptable", Refusal(() => (envelope with { Box = box }).Open(_agent, Known)));
    }
}

public class KeyTranslatorTests
{
    /// <summary>
    /// Each action is a key code, a flag and whether the key goes down, as the Down used in a with
    /// expression below shows.
    /// </summary>
    private static readonly KeyAction CtrlDown = new(0x1D, false, true), CtrlUp = new(0x1D, false, false);
    private static readonly KeyAction AltDown = new(0x38, false, true), AltUp = new(0x38, false, false);

    [Fact]
    public void PlainKeyGoesDownAndUp()
    {
        var keys = new KeyTranslator();
        Assert.Equal([new KeyAction(0x1E, false, true)], keys.Translate(KeyTranslator.Kvk.A, true, Modifiers.None));
        Assert.Equal([new KeyAction(0x1E, false, false)], keys.Translate(KeyTranslator.Kvk.A, false, Modifiers.None));
    }

    [Fact]
    public void OptionAndCommandShortcutsAreRewritten()
    {
        var keys = new KeyTranslator();
        // Option-Left moves by word: Ctrl+Left, released key first.
        Assert.Equal([CtrlDown, new KeyAction(0x4B, true, true)],
            keys.Translate(KeyTranslator.Kvk.Left, true, Modifiers.Option));
        // On release the key goes up before the added Ctrl, the reverse of the press order.
        Assert.Equal([new KeyAction(0x4B, true, false), CtrlUp],
            keys.Translate(KeyTranslator.Kvk.Left, false, Modifiers.Option));
        // Command-Q closes the window: Alt+F4.
        Assert.Equal([AltDown, new KeyAction(0x3E, false, true)],
            keys.Translate(KeyTranslator.Kvk.Q, true, Modifiers.Command));
    }

    [Fact]
    public void CommandSpaceHoldsOnlyTheWindowsKey()
    {
        var keys = new KeyTranslator();
        var win = new KeyAction(0x5B, true, true);
        // Press and release each produce only the one key action, with no modifier added.
        Assert.Equal([win], keys.Translate(KeyTranslator.Kvk.Space, true, Modifiers.Command));
        Assert.Equal([win with { Down = false }], keys.Translate(KeyTranslator.Kvk.Space, false, Modifiers.Command));
    }

    [Fact]
    public void ControlOptionForwardDeleteOpensTaskManager()
    {
        // With Control and Option held, forward delete becomes Ctrl plus two further key presses.
        Assert.Equal([CtrlDown, new KeyAction(0x2A, false, true), new KeyAction(0x01, false, true)],
            new KeyTranslator().Translate(KeyTranslator.Kvk.ForwardDelete, true, Modifiers.Control | Modifiers.Option));
    }

    [Fact]
    public void NativePressBypassesTheRewrite()
    {
        // With Native set, Command maps straight to Ctrl and Q to its plain key, instead of being
        // rewritten as Alt+F4.
        Assert.Equal([CtrlDown, new KeyAction(0x10, false, true)],
            new KeyTranslator().Translate(KeyTranslator.Kvk.Q, true, Modifiers.Command | Modifiers.Native));
    }

    [Fact]
    public void ReleaseAllLetsGoOfKeysThenModifiers()
    {
        var keys = new KeyTranslator();
        // Leaves the rewritten Left and its added Ctrl held.
        keys.Translate(KeyTranslator.Kvk.Left, true, Modifiers.Option);

        // Releases the held key before the modifier, then clears what is held, so a second call
        // has nothing left to release.
        Assert.Equal([new KeyAction(0x4B, true, false), CtrlUp], keys.ReleaseAll());
        Assert.Empty(keys.ReleaseAll());
    }
}
