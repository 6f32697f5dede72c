/*
 * Defines the control messages as sealed records nested inside one abstract record, each carrying
 * its data as positional fields. Conversion to and from JSON bytes goes through ControlJson in
 * both directions.
 */
namespace Lorvalor.Protocol;

public abstract record Control
{
    public sealed record Hello(HelloInfo Info) : Control;

    public sealed record Move(double Dx, double Dy) : Control;

    public sealed record MoveTo(double X, double Y) : Control;

    public sealed record Button(MouseButton Which, bool Down, int Clicks)
        : Control;

    public sealed record Scroll(double Dx, double Dy, ScrollPhase Phase)
        : Control;

    public sealed record Key(ushort Code, bool Down, Modifiers Modifiers)
        : Control;

    public sealed record Text(string Value) : Control;

    /// <summary>
    /// Has no fields, so under record value equality every instance equals every other.
    /// </summary>
    public sealed record RequestKeyframe() : Control;

    public sealed record Ping(ulong Stamp) : Control;

    public sealed record SelectDisplay(uint Id) : Control;

    public sealed record Audio(bool On) : Control;

    /// <summary>
    /// Path is nullable, so this message may carry no path at all.
    /// </summary>
    public sealed record ListDirectory(string? Path) : Control;

    public sealed record FetchFile(uint Id, string Path) : Control;

    public sealed record CancelFetch(uint Id) : Control;

    public sealed record Welcome(WelcomeInfo Info) : Control;

    public sealed record Rejected(Rejection Reason) : Control;

    public sealed record Pong(ulong Stamp) : Control;

    public sealed record Directory(DirectoryListing Listing) : Control;

    public sealed record FrontApp(string BundleId, string Name)
        : Control;

    public sealed record TextFocus(bool Focused) : Control;

    public sealed record Clipboard(string Value) : Control;

    public sealed record Unknown(string Name) : Control;

    /// <summary>
    /// Passes the runtime instance, so the encoder receives the concrete nested record type.
    /// </summary>
    public byte[] ToJson() => ControlJson.Encode(this);

    /// <summary>
    /// Returns the base type, so callers match on the nested records to reach their fields.
    /// </summary>
    public static Control Parse(ReadOnlySpan<byte> json)
        => ControlJson.Decode(json);
}
