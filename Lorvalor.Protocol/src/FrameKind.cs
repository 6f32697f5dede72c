namespace Lorvalor.Protocol;

/// <summary>
/// Values are the byte sent on the wire, so existing members must never be renumbered.
/// </summary>
public enum FrameKind : byte
{
    Control = 1,
    VideoFormat = 2,
    VideoFrame = 3,
    File = 4,
    /// Signal JSON, not encrypted.
    Handshake = 5,
    /// Encrypted signal JSON.
    Sealed = 6,
    Audio = 7,
}
