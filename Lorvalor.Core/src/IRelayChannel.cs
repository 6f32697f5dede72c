namespace Lorvalor.Core;

/// <summary>One connection to the relay channel: the room for one pairing. Opaque blobs in both
/// directions.</summary>
public interface IRelayChannel : IDisposable
{
    event Action<byte[]> Broadcast;   // everyone else in the room sent this blob
    /// <summary>
    /// Nullable, unlike Broadcast, so it may have no subscriber.
    /// </summary>
    event Action<bool>? Joined;       // true when first in the room
    void Connect();
    /// <summary>
    /// The blob is envelope JSON, passed through as bytes.
    /// </summary>
    void Send(byte[] envelopeJson);
}
