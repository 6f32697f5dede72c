// Plain stand-in for SIPSorcery's RTCPeerConnection (SIPSorcery is not served here, and a WebRTC
// stack would outgrow all its callers). It keeps the offer, answers it with the added track's one
// format, and accepts candidates; there is no ICE, DTLS or SCTP, so it raises no candidate, state
// or channel event and sends no packet. Written from Lorvalor.Core's calls.
using System.Text;

namespace SIPSorcery.Net;

public sealed class RTCPeerConnection
{
    private readonly List<MediaStreamTrack> _tracks = [];
    private RTCSessionDescriptionInit? _remote;

    /// <summary>The ICE servers and policies have nothing to steer without ICE.</summary>
    public RTCPeerConnection(RTCConfiguration configuration)
    {
    }

    public List<VideoStream> VideoStreamList { get; } = [];
    public List<AudioStream> AudioStreamList { get; } = [];

#pragma warning disable CS0067 // without ICE, DTLS and SCTP nothing raises them
    public event Action<RTCIceCandidate?>? onicecandidate;
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;
    public event Action<RTCDataChannel>? ondatachannel;
#pragma warning restore CS0067

    public void addTrack(MediaStreamTrack track) => _tracks.Add(track);

    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit description)
    {
        if (VideoSection(description.sdp) is null) return SetDescriptionResultEnum.NoMatchingMediaType;
        _remote = description;
        return SetDescriptionResultEnum.OK;
    }

    /// <summary>
    /// The answer keeps the offer's session lines and video section header, with the local video
    /// track's format in place of the offered ones, send-only.
    /// </summary>
    public RTCSessionDescriptionInit createAnswer()
    {
        var offer = _remote?.sdp ?? throw new InvalidOperationException("no remote offer");
        var track = _tracks.FirstOrDefault(t => t.Kind == SDPMediaTypesEnum.video)
            ?? throw new InvalidOperationException("no video track");
        var lines = offer.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        var video = lines.FindIndex(l => l.StartsWith("m=video", StringComparison.Ordinal));
        var end = lines.FindIndex(video + 1, l => l.StartsWith("m=", StringComparison.Ordinal));
        var section = lines.GetRange(video, (end < 0 ? lines.Count : end) - video);

        var answer = new StringBuilder();
        foreach (var line in lines.TakeWhile(l => !l.StartsWith("m=", StringComparison.Ordinal)))
            answer.Append(line).Append("\r\n");
        var header = section[0].Split(' ');
        answer.Append($"m=video {header[1]} {header[2]} {string.Join(' ', track.Capabilities.Select(f => f.ID))}\r\n");
        foreach (var line in section.Skip(1).Where(KeptInAnswer))
            answer.Append(line).Append("\r\n");
        foreach (var format in track.Capabilities)
        {
            answer.Append($"a=rtpmap:{format.ID} {format.Rtpmap}\r\n");
            if (format.Fmtp.Length > 0) answer.Append($"a=fmtp:{format.ID} {format.Fmtp}\r\n");
        }
        foreach (var extension in track.HeaderExtensions)
            answer.Append($"a=extmap:{extension.Key} {extension.Value.Uri}\r\n");
        answer.Append("a=sendonly\r\n");
        return new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = answer.ToString() };
    }

    /// <summary>Formats, directions and extensions are the answer's own; the rest is carried over.</summary>
    private static bool KeptInAnswer(string line) =>
        line.Length > 0
        && !line.StartsWith("a=rtpmap:", StringComparison.Ordinal)
        && !line.StartsWith("a=fmtp:", StringComparison.Ordinal)
        && !line.StartsWith("a=rtcp-fb:", StringComparison.Ordinal)
        && !line.StartsWith("a=extmap:", StringComparison.Ordinal)
        && line is not ("a=sendrecv" or "a=recvonly" or "a=sendonly" or "a=inactive");

    public void setLocalDescription(RTCSessionDescriptionInit description)
    {
    }

    public void addIceCandidate(RTCIceCandidateInit candidate)
    {
    }

    public RTPChannel? GetRtpChannel() => null;

    public void SendRtpRaw(SDPMediaTypesEnum mediaType, byte[] payload, uint timestamp, int markerBit,
        int payloadTypeID, ushort seqNum)
    {
    }

    public void close()
    {
    }

    private static string? VideoSection(string sdp)
    {
        var at = sdp.IndexOf("m=video", StringComparison.Ordinal);
        return at < 0 ? null : sdp[at..];
    }
}
