using System.Text;
using System.Text.Json;

namespace Lorvalor.Protocol;

/// <summary>One message of the signaling protocol, exchanged as JSON.</summary>
public abstract record SignalMessage
{
    /// <summary>Serializes this message as a compact JSON object.</summary>
    public byte[] ToJson()
    {
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream))
        {
            // Each message is an object with one key naming its kind, whose value holds the
            // fields, e.g. Here("A", true) gives {"here":{"macName":"A","busy":true}}.
            w.WriteStartObject();
            switch (this)
            {
                case Probe: w.WriteStartObject("probe"); break;
                case Here h:
                    w.WriteStartObject("here");
                    w.WriteString("macName", h.MacName);
                    w.WriteBoolean("busy", h.Busy);
                    break;
                case Standby s:
                    w.WriteStartObject("standby");
                    w.WriteString("macName", s.MacName);
                    break;
                case Unlock: w.WriteStartObject("unlock"); break;
                case Unlocked u:
                    w.WriteStartObject("unlocked");
                    w.WriteNumber("until", u.Until);
                    break;
                case Offer o:
                    w.WriteStartObject("offer");
                    w.WriteString("sdp", o.Sdp);
                    break;
                case Answer a:
                    w.WriteStartObject("answer");
                    w.WriteString("sdp", a.Sdp);
                    break;
                case Candidate c:
                    w.WriteStartObject("candidate");
                    // Candidate fields sit one level deeper, under "_0", which is the key
                    // ReadCandidate reads.
                    w.WriteStartObject("_0");
                    w.WriteString("sdp", c.Sdp);
                    // sdpMid is omitted when null, and ReadCandidate turns an absent or non-string
                    // sdpMid back into null.
                    if (c.SdpMid is { } mid) w.WriteString("sdpMid", mid);
                    w.WriteNumber("sdpMLineIndex", c.SdpMLineIndex);
                    w.WriteEndObject();
                    break;
                case Bye: w.WriteStartObject("bye"); break;
                case Forget: w.WriteStartObject("forget"); break;
                // An unknown kind is written back with an empty body, so any fields it arrived
                // with are lost.
                case Unknown u: w.WriteStartObject(u.Name); break;
            }
            w.WriteEndObject();
            w.WriteEndObject();
        }

        // Read the bytes only after the writer's using block ends, because disposing the writer
        // flushes its buffered output into the stream.
        return stream.ToArray();
    }

    /// <summary>Parses one message from a JSON object.</summary>
    public static SignalMessage Parse(ReadOnlySpan<byte> json)
    {
        // JsonDocument.Parse accepts memory but not a span, so the bytes are copied first.
        using var doc = JsonDocument.Parse(json.ToArray());
        // Only the first property decides the kind and later ones are ignored. A root that is not
        // an object throws InvalidOperationException.
        using var e = doc.RootElement.EnumerateObject();
        if (!e.MoveNext())
            throw new FormatException("empty signal");
        var p = e.Current;
        var v = p.Value;
        // A missing field throws KeyNotFoundException, and a JSON null string becomes "".
        return p.Name switch
        {
            "probe" => new Probe(),
            "here" => new Here(v.GetProperty("macName").GetString() ?? "", v.GetProperty("busy").GetBoolean()),
            "standby" => new Standby(v.GetProperty("macName").GetString() ?? ""),
            "unlock" => new Unlock(),
            "unlocked" => new Unlocked(v.GetProperty("until").GetDouble()),
            "offer" => new Offer(v.GetProperty("sdp").GetString() ?? ""),
            "answer" => new Answer(v.GetProperty("sdp").GetString() ?? ""),
            "candidate" => ReadCandidate(v.GetProperty("_0")),
            "bye" => new Bye(),
            "forget" => new Forget(),
            var name => new Unknown(name),
        };
    }

    private static Candidate ReadCandidate(JsonElement e)
    {
        return new Candidate(
            e.GetProperty("sdp").GetString() ?? "",
            e.TryGetProperty("sdpMid", out var mid) && mid.ValueKind == JsonValueKind.String ? mid.GetString() : null,
            e.GetProperty("sdpMLineIndex").GetInt32());
    }

    /// <summary>Asks which peers are present.</summary>
    public sealed record Probe : SignalMessage;
    /// <summary>A peer reports its presence and whether it is busy.</summary>
    public sealed record Here(string MacName, bool Busy) : SignalMessage;
    /// <summary>A peer reports that it is on standby.</summary>
    public sealed record Standby(string MacName) : SignalMessage;
    /// <summary>Asks the other side to unlock.</summary>
    public sealed record Unlock : SignalMessage;
    /// <summary>The other side reports that it has unlocked until the given time.</summary>
    public sealed record Unlocked(double Until) : SignalMessage;
    /// <summary>An offer carrying an SDP.</summary>
    public sealed record Offer(string Sdp) : SignalMessage;
    /// <summary>An answer carrying an SDP.</summary>
    public sealed record Answer(string Sdp) : SignalMessage;
    /// <summary>An ICE candidate.</summary>
    public sealed record Candidate(string Sdp, string? SdpMid, int SdpMLineIndex) : SignalMessage;
    /// <summary>The session should be terminated.</summary>
    public sealed record Bye : SignalMessage;
    /// <summary>Asks the other side to forget this peer.</summary>
    public sealed record Forget : SignalMessage;
    /// <summary>A message that this implementation does not know, kept under its own name.</summary>
    public sealed record Unknown(string Name) : SignalMessage;
}
