// Plain stand-in for SIPSorcery (not served here): the types Lorvalor.Core names, written from its
// callers. No WebRTC stack stands behind them.
namespace SIPSorcery.Net;

public enum SDPMediaTypesEnum { audio, video, application }
public enum MediaStreamStatusEnum { SendRecv, SendOnly, RecvOnly, Inactive }
public enum RTCSdpType { offer, answer }
public enum SetDescriptionResultEnum { OK, NoMatchingMediaType, Error }
public enum RTCBundlePolicy { balanced, max_compat, max_bundle }
public enum RTCIceTransportPolicy { relay, all }
public enum RTCPeerConnectionState { @new, connecting, connected, disconnected, failed, closed }
public enum RTCDataChannelState { connecting, open, closing, closed }
public enum RTCIceCandidateType { host, srflx, prflx, relay }

public sealed class RTCIceServer
{
    public string urls = "";
    public string? username;
    public string? credential;
}

public sealed class RTCConfiguration
{
    public List<RTCIceServer> iceServers = [];
    public RTCBundlePolicy bundlePolicy;
    public bool X_UseRtpFeedbackProfile;
    public RTCIceTransportPolicy iceTransportPolicy;
}

public sealed class RTCSessionDescriptionInit
{
    public RTCSdpType type;
    public string sdp = "";
}

public sealed class RTCIceCandidateInit
{
    public string candidate = "";
    public string? sdpMid;
    public ushort sdpMLineIndex;
}

public sealed class RTCIceCandidate
{
    public string candidate = "";
    public string? sdpMid;
    public ushort sdpMLineIndex;
    public RTCIceCandidateType type;
}

public sealed class ChecklistEntry
{
    public RTCIceCandidate? LocalCandidate;
    public RTCIceCandidate? RemoteCandidate;
}

/// <summary>The ICE channel: this stand-in never nominates a pair.</summary>
public sealed class RTPChannel
{
    public ChecklistEntry? NominatedEntry => null;
}

/// <summary>One format of a media section, as its rtpmap and fmtp lines give it.</summary>
public readonly struct SDPAudioVideoMediaFormat(SDPMediaTypesEnum kind, int id, string rtpmap, string fmtp)
{
    public SDPMediaTypesEnum Kind { get; } = kind;
    public int ID { get; } = id;
    public string Rtpmap { get; } = rtpmap;
    public string Fmtp { get; } = fmtp;
}

public class RTPHeaderExtension(int id, string uri)
{
    public int Id { get; } = id;
    public string Uri { get; } = uri;
}

/// <summary>The transport-wide sequence number header extension; Set gives the next packet's.</summary>
public sealed class TransportWideCCExtension(int id)
    : RTPHeaderExtension(id, "http://www.ietf.org/id/draft-holmer-rmcat-transport-wide-cc-extensions-01")
{
    public ushort Value { get; private set; }

    public void Set(ushort value) => Value = value;
}

public sealed class MediaStreamTrack(SDPMediaTypesEnum kind, bool isRemote,
    List<SDPAudioVideoMediaFormat> capabilities, MediaStreamStatusEnum streamStatus,
    Dictionary<int, RTPHeaderExtension>? headerExtensions = null)
{
    public SDPMediaTypesEnum Kind { get; } = kind;
    public bool IsRemote { get; } = isRemote;
    public List<SDPAudioVideoMediaFormat> Capabilities { get; } = capabilities;
    public MediaStreamStatusEnum StreamStatus { get; } = streamStatus;
    public Dictionary<int, RTPHeaderExtension> HeaderExtensions { get; } = headerExtensions ?? [];
}

public delegate int ProtectRtpPacket(byte[] payload, int length, out int outputBufferLength);

public sealed class SecureContext(ProtectRtpPacket protectRtp, ProtectRtpPacket unprotectRtp,
    ProtectRtpPacket protectRtcp, ProtectRtpPacket unprotectRtcp)
{
    public ProtectRtpPacket ProtectRtpPacket { get; } = protectRtp;
    public ProtectRtpPacket UnprotectRtpPacket { get; } = unprotectRtp;
    public ProtectRtpPacket ProtectRtcpPacket { get; } = protectRtcp;
    public ProtectRtpPacket UnprotectRtcpPacket { get; } = unprotectRtcp;
}

/// <summary>A media stream; its security context is what DTLS-SRTP would set, so here it stays null.</summary>
public class MediaStream
{
    private SecureContext? _context;

    public SecureContext? GetSecurityContext() => _context;

    public void SetSecurityContext(ProtectRtpPacket protectRtp, ProtectRtpPacket unprotectRtp,
        ProtectRtpPacket protectRtcp, ProtectRtpPacket unprotectRtcp)
        => _context = new SecureContext(protectRtp, unprotectRtp, protectRtcp, unprotectRtcp);
}

public sealed class VideoStream : MediaStream;
public sealed class AudioStream : MediaStream;

/// <summary>A data channel. Without SCTP none is ever opened here, so no event is raised.</summary>
public sealed class RTCDataChannel
{
    public string label = "";
    public RTCDataChannelState readyState = RTCDataChannelState.closed;
    public ulong bufferedAmount;
#pragma warning disable CS0067 // nothing in the stand-in raises them
    public event Action<RTCDataChannel, int, byte[]>? onmessage;
    public event Action? onclose;
#pragma warning restore CS0067

    /// <summary>
    /// Both send overloads throw every time, whatever readyState holds, whereas SIPSorcery's data
    /// channel sends the message over SCTP once the channel is open.
    /// </summary>
    public void send(string message) => throw new InvalidOperationException("data channel is not open");

    public void send(byte[] data, int offset, int count) => throw new InvalidOperationException("data channel is not open");
}
