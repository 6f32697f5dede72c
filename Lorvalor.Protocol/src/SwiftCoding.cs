/*
 * Converts the protocol's Control messages to and from JSON in the layout that Swift's synthesized
 * Codable uses for enums with associated values. Each message is one top-level key that names the
 * case, and its value is an object holding labelled fields or a positional value under "_0".
 * Encode writes each case directly with Utf8JsonWriter and hands nested payloads to WriteWelcome
 * and WriteListing. Decode parses with JsonDocument, reads only the first key, and maps the
 * payload back through the matching Read helpers. Dates travel as Swift reference-date seconds
 * through SwiftDate, byte arrays as base64 strings, and enums as lower-camel names.
 */
using System.Buffers.Binary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Lorvalor.Protocol;

#region Synthesized Swift Codable conformance

public static class SwiftDate
{
    /// Swift's Date timeIntervalSinceReferenceDate: seconds since
    /// 2001-01-01 00:00:00 UTC.
    public const double ReferenceOffset = 978307200.0;

    /// <summary>
    /// Truncates to whole milliseconds before shifting the epoch, so anything finer than 1 ms is
    /// dropped; e.g. Unix time 978307260.5 s encodes as 60.5, and the reference instant itself
    /// encodes as 0.
    /// </summary>
    public static double Encode(DateTimeOffset date) =>
        date.ToUnixTimeMilliseconds() / 1000.0 - ReferenceOffset;

    /// <summary>
    /// Adds the offset back and rounds to the nearest millisecond, so 60.5 decodes to 978307260500
    /// ms; negative inputs give instants before 2001.
    /// </summary>
    public static DateTimeOffset Decode(double value) =>
        DateTimeOffset.FromUnixTimeMilliseconds(
            (long)Math.Round((value + ReferenceOffset) * 1000.0));
}

internal static class ControlJson
{
    static readonly JsonWriterOptions WriterOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Produces an object with exactly one property named after the case, e.g. Move(3, -1.5)
    /// becomes {"move":{"dx":3,"dy":-1.5}} and Text("hi") becomes {"text":{"_0":"hi"}}; any case
    /// not matched below throws ArgumentOutOfRangeException.
    /// </summary>
    public static byte[] Encode(Control control)
    {
        using var output = new MemoryStream();
        // The writer gets its own block so that disposing it flushes its buffered bytes into the
        // stream before ToArray runs; reading the stream while the writer is still open could
        // return a truncated document.
        using (var w = new Utf8JsonWriter(output, WriterOptions))
        {
            w.WriteStartObject();
            switch (control)
            {
                case Control.Hello h:
                    // A payload that is a whole struct sits one level deeper under "_0", so Hello
                    // nests hello → _0 → fields and needs two closing calls.
                    w.WriteStartObject("hello"); w.WriteStartObject("_0");
                    w.WriteNumber("version", h.Info.Version);
                    w.WriteString("deviceID", h.Info.DeviceId);
                    w.WriteString("deviceName", h.Info.DeviceName);
                    // Optional fields are left out entirely when null instead of being written as
                    // JSON null; on decode, OptionalString treats absence and null alike.
                    if (h.Info.Pin is { } pin) w.WriteString("pin", pin);
                    w.WriteNumber("maxPixels", h.Info.MaxPixels);
                    if (h.Info.PublicKey is { } publicKey)
                        w.WriteString("publicKey", Convert.ToBase64String(publicKey));
                    w.WriteEndObject(); w.WriteEndObject(); break;
                case Control.Move m:
                    w.WriteStartObject("move");
                    w.WriteNumber("dx", m.Dx); w.WriteNumber("dy", m.Dy); w.WriteEndObject(); break;
                case Control.MoveTo m:
                    w.WriteStartObject("moveTo");
                    w.WriteNumber("x", m.X); w.WriteNumber("y", m.Y); w.WriteEndObject(); break;
                case Control.Button b:
                    w.WriteStartObject("button");
                    // Any value other than Left is written as "right".
                    w.WriteString("_0", b.Which is MouseButton.Left ? "left" : "right");
                    w.WriteBoolean("down", b.Down); w.WriteNumber("clicks", b.Clicks);
                    w.WriteEndObject(); break;
                case Control.Scroll sc:
                    w.WriteStartObject("scroll");
                    w.WriteNumber("dx", sc.Dx); w.WriteNumber("dy", sc.Dy);
                    w.WriteString("phase", PhaseName(sc.Phase)); w.WriteEndObject(); break;
                case Control.Key k:
                    w.WriteStartObject("key");
                    w.WriteNumber("code", k.Code); w.WriteBoolean("down", k.Down);
                    // Modifiers travel as their raw byte value, so combined flags arrive as one
                    // number.
                    w.WriteNumber("modifiers", (byte)k.Modifiers); w.WriteEndObject(); break;
                case Control.Text t: Single(w, "text", t.Value); break;
                case Control.RequestKeyframe: Empty(w, "requestKeyframe"); break;
                case Control.Ping p: Single(w, "ping", p.Stamp); break;
                case Control.SelectDisplay d: Single(w, "selectDisplay", d.Id); break;
                case Control.Audio a: Single(w, "audio", a.On); break;
                case Control.ListDirectory l:
                    w.WriteStartObject("listDirectory");
                    // The if guards only the string write; the closing call runs either way, so a
                    // null path yields {"listDirectory":{}}.
                    if (l.Path is { } path) w.WriteString("_0", path); w.WriteEndObject(); break;
                case Control.FetchFile f:
                    w.WriteStartObject("fetchFile");
                    w.WriteNumber("id", f.Id); w.WriteString("path", f.Path);
                    w.WriteEndObject(); break;
                case Control.CancelFetch c: Single(w, "cancelFetch", c.Id); break;
                case Control.Welcome wc:
                    w.WriteStartObject("welcome"); w.WriteStartObject("_0");
                    WriteWelcome(w, wc.Info); w.WriteEndObject(); w.WriteEndObject(); break;
                case Control.Rejected r: Single(w, "rejected", RejectionName(r.Reason)); break;
                case Control.Pong p: Single(w, "pong", p.Stamp); break;
                case Control.Directory d:
                    w.WriteStartObject("directory"); w.WriteStartObject("_0");
                    WriteListing(w, d.Listing); w.WriteEndObject(); w.WriteEndObject(); break;
                case Control.FrontApp f:
                    w.WriteStartObject("frontApp");
                    w.WriteString("bundleID", f.BundleId); w.WriteString("name", f.Name);
                    w.WriteEndObject(); break;
                case Control.TextFocus tf: Single(w, "textFocus", tf.Focused); break;
                case Control.Clipboard c: Single(w, "clipboard", c.Value); break;
                // Re-emits the case name it was decoded from with an empty body, so an
                // unrecognized message passes back out as {"name":{}} with its original fields
                // gone.
                case Control.Unknown u: Empty(w, u.Name); break;
                default: throw new ArgumentOutOfRangeException(nameof(control));
            }
            w.WriteEndObject();
        }
        return output.ToArray();
    }

    #region Write helpers

    /// <summary>
    /// Empty writes a case with no payload, e.g. {"requestKeyframe":{}}; the Single overloads wrap
    /// one value under "_0", e.g. {"ping":{"_0":42}}.
    /// </summary>
    static void Empty(Utf8JsonWriter w, string name) { w.WriteStartObject(name); w.WriteEndObject(); }
    static void Single(Utf8JsonWriter w, string name, string value)
    { w.WriteStartObject(name); w.WriteString("_0", value); w.WriteEndObject(); }
    static void Single(Utf8JsonWriter w, string name, ulong value)
    { w.WriteStartObject(name); w.WriteNumber("_0", value); w.WriteEndObject(); }
    static void Single(Utf8JsonWriter w, string name, bool value)
    { w.WriteStartObject(name); w.WriteBoolean("_0", value); w.WriteEndObject(); }

    /// <summary>
    /// Writes into an object the caller has already opened and will close; null optionals are
    /// omitted, and each display becomes one object inside the "displays" array.
    /// </summary>
    static void WriteWelcome(Utf8JsonWriter w, WelcomeInfo i)
    {
        w.WriteString("macName", i.MacName);
        w.WriteNumber("screenWidth", i.ScreenWidth);
        w.WriteNumber("screenHeight", i.ScreenHeight);
        w.WriteNumber("videoWidth", i.VideoWidth);
        w.WriteNumber("videoHeight", i.VideoHeight);
        if (i.AgentKey is { } key) w.WriteString("agentKey", Convert.ToBase64String(key));
        if (i.Displays is { } displays)
        {
            w.WriteStartArray("displays");
            foreach (var d in displays)
            {
                w.WriteStartObject();
                w.WriteNumber("id", d.Id); w.WriteString("name", d.Name);
                w.WriteNumber("width", d.Width); w.WriteNumber("height", d.Height);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }
        if (i.DisplayId is { } did) w.WriteNumber("displayID", did);
        if (i.ProtocolVersion is { } pv) w.WriteNumber("protocolVersion", pv);
        if (i.AgentVersion is { } av) w.WriteString("agentVersion", av);
        if (i.Platform is { } pl) w.WriteString("platform", pl);
    }

    /// <summary>
    /// The entries array is always written, even when empty, while parent, modified and error
    /// appear only when set; modified goes through SwiftDate so both sides agree on the epoch.
    /// </summary>
    static void WriteListing(Utf8JsonWriter w, DirectoryListing l)
    {
        w.WriteString("path", l.Path);
        if (l.Parent is { } p) w.WriteString("parent", p);
        w.WriteStartArray("entries");
        foreach (var e in l.Entries)
        {
            w.WriteStartObject();
            w.WriteString("name", e.Name);
            w.WriteBoolean("isDirectory", e.IsDirectory);
            w.WriteNumber("size", e.Size);
            if (e.Modified is { } m) w.WriteNumber("modified", SwiftDate.Encode(m));
            w.WriteEndObject();
        }
        w.WriteEndArray();
        if (l.Error is { } e2) w.WriteString("error", e2);
    }

    #endregion

    #region Decoding

    /// <summary>
    /// Copies the span into an array for JsonDocument, rejects anything but a non-empty object, and
    /// dispatches on the first property alone, ignoring any later ones. Required fields use
    /// GetProperty and the typed getters, which throw when a key is missing or has the wrong JSON
    /// kind; a present string that is null becomes "". An unrecognized case name becomes
    /// Control.Unknown instead of failing.
    /// </summary>
    public static Control Decode(ReadOnlySpan<byte> json)
    {
        using var doc = JsonDocument.Parse(json.ToArray());
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw new FormatException("control must be an object");
        using var en = root.EnumerateObject();
        if (!en.MoveNext()) throw new FormatException("empty control");
        var property = en.Current;
        var body = property.Value;
        return property.Name switch
        {
            "hello" => new Control.Hello(ReadHello(body.GetProperty("_0"))),
            "move" => new Control.Move(body.GetProperty("dx").GetDouble(), body.GetProperty("dy").GetDouble()),
            "moveTo" => new Control.MoveTo(body.GetProperty("x").GetDouble(), body.GetProperty("y").GetDouble()),
            "button" => new Control.Button(
                body.GetProperty("_0").GetString() == "right" ? MouseButton.Right : MouseButton.Left,
                body.GetProperty("down").GetBoolean(),
                body.GetProperty("clicks").GetInt32()),
            "scroll" => new Control.Scroll(
                body.GetProperty("dx").GetDouble(), body.GetProperty("dy").GetDouble(),
                ParsePhase(body.GetProperty("phase").GetString()!)),
            "key" => new Control.Key(
                body.GetProperty("code").GetUInt16(), body.GetProperty("down").GetBoolean(),
                (Modifiers)body.GetProperty("modifiers").GetByte()),
            "text" => new Control.Text(body.GetProperty("_0").GetString() ?? ""),
            "requestKeyframe" => new Control.RequestKeyframe(),
            "ping" => new Control.Ping(body.GetProperty("_0").GetUInt64()),
            "selectDisplay" => new Control.SelectDisplay(body.GetProperty("_0").GetUInt32()),
            "audio" => new Control.Audio(body.GetProperty("_0").GetBoolean()),
            "listDirectory" => new Control.ListDirectory(OptionalString(body, "_0")),
            "fetchFile" => new Control.FetchFile(
                body.GetProperty("id").GetUInt32(), body.GetProperty("path").GetString() ?? ""),
            "cancelFetch" => new Control.CancelFetch(body.GetProperty("_0").GetUInt32()),
            "welcome" => new Control.Welcome(ReadWelcome(body.GetProperty("_0"))),
            "rejected" => new Control.Rejected(ParseRejection(body.GetProperty("_0").GetString()!)),
            "pong" => new Control.Pong(body.GetProperty("_0").GetUInt64()),
            "directory" => new Control.Directory(ReadListing(body.GetProperty("_0"))),
            "frontApp" => new Control.FrontApp(
                body.GetProperty("bundleID").GetString() ?? "", body.GetProperty("name").GetString() ?? ""),
            "textFocus" => new Control.TextFocus(body.GetProperty("_0").GetBoolean()),
            "clipboard" => new Control.Clipboard(body.GetProperty("_0").GetString() ?? ""),
            _ => new Control.Unknown(property.Name),
        };
    }

    /// <summary>
    /// Returns null when the key is absent or holds anything other than a string, including JSON
    /// null, so a number in that place counts as missing instead of throwing.
    /// </summary>
    static string? OptionalString(JsonElement body, string name) =>
        body.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()!
            : null;
    /// <summary>
    /// A present but malformed base64 string makes Convert throw FormatException.
    /// </summary>
    static byte[]? OptionalData(JsonElement body, string name) =>
        OptionalString(body, name) is { } text ? Convert.FromBase64String(text) : null;

    static HelloInfo ReadHello(JsonElement e) => new(
        e.GetProperty("version").GetInt32(),
        e.GetProperty("deviceID").GetString() ?? "",
        e.GetProperty("deviceName").GetString() ?? "",
        OptionalString(e, "pin"),
        e.GetProperty("maxPixels").GetInt32(),
        OptionalData(e, "publicKey"));

    /// <summary>
    /// Displays are read only when the key holds an array, and displayID and protocolVersion only
    /// when they hold numbers; any other kind leaves the value null instead of throwing.
    /// </summary>
    static WelcomeInfo ReadWelcome(JsonElement e)
    {
        List<DisplayInfo>? displays = null;
        if (e.TryGetProperty("displays", out var array) && array.ValueKind == JsonValueKind.Array)
            displays = array.EnumerateArray().Select(d => new DisplayInfo(
                d.GetProperty("id").GetUInt32(), d.GetProperty("name").GetString() ?? "",
                d.GetProperty("width").GetDouble(), d.GetProperty("height").GetDouble())).ToList();
        return new WelcomeInfo(
            e.GetProperty("macName").GetString() ?? "",
            e.GetProperty("screenWidth").GetDouble(), e.GetProperty("screenHeight").GetDouble(),
            e.GetProperty("videoWidth").GetInt32(), e.GetProperty("videoHeight").GetInt32(),
            OptionalData(e, "agentKey"), displays,
            e.TryGetProperty("displayID", out var display) && display.ValueKind == JsonValueKind.Number
                ? display.GetUInt32() : null,
            e.TryGetProperty("protocolVersion", out var v) && v.ValueKind == JsonValueKind.Number
                ? v.GetInt32() : null,
            OptionalString(e, "agentVersion"), OptionalString(e, "platform"));
    }

    static DirectoryListing ReadListing(JsonElement e)
    {
        // "entries" is required and must be an array; "modified" is optional and counts only when
        // it is a number.
        var entries = e.GetProperty("entries").EnumerateArray().Select(x => new FileEntry(
            x.GetProperty("name").GetString() ?? "",
            x.GetProperty("isDirectory").GetBoolean(),
            x.GetProperty("size").GetInt64(),
            x.TryGetProperty("modified", out var m) && m.ValueKind == JsonValueKind.Number
                ? SwiftDate.Decode(m.GetDouble()) : null)).ToList();
        return new DirectoryListing(e.GetProperty("path").GetString() ?? "",
            OptionalString(e, "parent"), entries, OptionalString(e, "error"));
    }

    #endregion

    #region Enum names

    /// <summary>
    /// Any phase other than the four named ones, MomentumEnded included, maps to "momentumEnded".
    /// </summary>
    static string PhaseName(ScrollPhase phase) => phase switch
    {
        ScrollPhase.Began => "began",
        ScrollPhase.Changed => "changed",
        ScrollPhase.Ended => "ended",
        ScrollPhase.Momentum => "momentum",
        _ => "momentumEnded"
    };

    /// <summary>
    /// Unrecognized names fall back to Changed, and "changed" itself reaches Changed through that
    /// same fallback arm.
    /// </summary>
    static ScrollPhase ParsePhase(string name) => name switch
    {
        "began" => ScrollPhase.Began,
        "ended" => ScrollPhase.Ended,
        "momentum" => ScrollPhase.Momentum,
        "momentumEnded" => ScrollPhase.MomentumEnded,
        _ => ScrollPhase.Changed
    };

    /// <summary>
    /// Any reason other than the four named ones maps to "permissionsMissing", and ParseRejection
    /// maps unknown names back the same way.
    /// </summary>
    static string RejectionName(Rejection reason) => reason switch
    {
        Rejection.PinRequired => "pinRequired",
        Rejection.WrongPin => "wrongPin",
        Rejection.VersionMismatch => "versionMismatch",
        Rejection.PhoneOutdated => "phoneOutdated",
        _ => "permissionsMissing"
    };

    static Rejection ParseRejection(string name) => name switch
    {
        "pinRequired" => Rejection.PinRequired,
        "wrongPin" => Rejection.WrongPin,
        "versionMismatch" => Rejection.VersionMismatch,
        "phoneOutdated" => Rejection.PhoneOutdated,
        _ => Rejection.PermissionsMissing
    };

    /// <summary>
    /// Encoding.UTF8 replaces invalid byte sequences with U+FFFD instead of throwing.
    /// </summary>
    internal static string Utf8(ReadOnlySpan<byte> bytes) => Encoding.UTF8.GetString(bytes);

    #endregion
}

#endregion
