using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lorvalor.Protocol;

/// What actually crosses the wire on the `.sealed` lane. The header (sender,
/// recipient, session, time) is cleartext so the recipient can match it to a key
/// and discard stale messages; it rides along as authenticated data, so none of it
/// can be altered without breaking decryption.
public sealed record SignalEnvelope(string From, string To, string Session,
                                    double SentAt, byte[] Box)
{
    private static readonly byte[] Info = Encoding.UTF8.GetBytes("lorvalor-signal-v1");

    /// <summary>
    /// Both ends must build this string byte for byte, so any change to its format breaks
    /// decryption of every message.
    /// </summary>
    private byte[] Header => Encoding.UTF8.GetBytes($"{From}|{To}|{Session}|{(long)SentAt}");

    public static SignalEnvelope Seal(SignalMessage message, Identity from,
                                      byte[] peerKey, string session, DateTimeOffset? now = null)
    {
        // Rounded to whole seconds so the long cast in Header loses nothing, e.g. 1712.6 s becomes
        // 1713.
        double sentAt = Math.Round((now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds() / 1000.0);
        // Box starts empty because only the header fields are needed as authenticated data before
        // encryption.
        var envelope = new SignalEnvelope(from.Id, Identity.IdFor(peerKey), session, sentAt, Array.Empty<byte>());

        // A fresh random nonce per message is stored as the first 12 bytes of Box.
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        using var aead = new Aead(SharedKey(from, peerKey, session));
        byte[] cipher = aead.Seal(nonce, message.ToJson(), envelope.Header);
        return envelope with { Box = nonce.Concat(cipher).ToArray() };
    }

    /// Open an envelope addressed to us. The sender's key comes from keyFor,
    /// keyed by the id in the cleartext header — we never trust a key that
    /// shows up inside the message itself.
    public SignalMessage Open(Identity me, Func<string, byte[]?> keyFor,
                              DateTimeOffset? now = null, double maxAge = 120)
    {
        if (To != me.Id) throw new SignalException("not for us");

        byte[]? theirs = keyFor(From);
        // The key must hash to the claimed id, so a lookup that returns the wrong key is rejected
        // here.
        if (theirs is null || Identity.IdFor(theirs) != From)
            throw new SignalException("unknown sender");

        double age = (now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds() / 1000.0 - SentAt;
        // Abs allows clock skew in both directions, up to maxAge seconds.
        if (Math.Abs(age) > maxAge) throw new SignalException("stale");

        try
        {
            using var aead = new Aead(SharedKey(me, theirs, Session));
            // A Box under 12 bytes throws ArgumentOutOfRangeException, which the ArgumentException
            // filter catches.
            byte[] nonce = Box[..12], cipher = Box[12..];
            return SignalMessage.Parse(aead.Open(nonce, cipher, Header));
        }
        catch (Exception e) when (e is CryptographicException or JsonException
                                         or FormatException or ArgumentException)
        {
            // Every decode failure gives the same error, without the underlying exception.
            throw new SignalException("undecryptable");
        }
    }

    /// <summary>
    /// X25519 agreement is symmetric, so both ends derive the same key; the session salt gives each
    /// session its own key.
    /// </summary>
    internal static byte[] SharedKey(Identity me, byte[] peerKey, string session)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256,
                          X25519Math.Agree(me.PrivateKey, peerKey), 32,
                          Encoding.UTF8.GetBytes(session), Info);

    public byte[] ToJson()
    {
        var obj = new Dictionary<string, object?>
        {
            ["from"] = From, ["to"] = To, ["session"] = Session,
            ["sentAt"] = SentAt, ["box"] = Convert.ToBase64String(Box),
        };
        return JsonSerializer.SerializeToUtf8Bytes(obj);
    }

    public static SignalEnvelope Parse(ReadOnlySpan<byte> json)
    {
        using var doc = JsonDocument.Parse(json.ToArray());
        var root = doc.RootElement;
        // A missing property throws KeyNotFoundException, which is not converted to
        // SignalException.
        return new SignalEnvelope(
            root.GetProperty("from").GetString() ?? "",
            root.GetProperty("to").GetString() ?? "",
            root.GetProperty("session").GetString() ?? "",
            root.GetProperty("sentAt").GetDouble(),
            Convert.FromBase64String(root.GetProperty("box").GetString() ?? ""));
    }
}
