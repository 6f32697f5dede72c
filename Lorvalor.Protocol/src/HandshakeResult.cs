namespace Lorvalor.Protocol;

/// <summary>Result of a completed handshake.</summary>
public sealed record HandshakeResult(SecureSession Session, byte[] PeerKey, string Code)
{
    /// <summary>
    /// PeerKey is the peer's static public key, never its ephemeral one.
    /// </summary>
    public string PeerId => Identity.IdFor(PeerKey);
}
