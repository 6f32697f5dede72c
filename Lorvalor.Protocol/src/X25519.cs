/*
 * Supplies the keys and encryption for a session. Identity holds one device's X25519 key pair and
 * a short ID derived from its public key. X25519Math wraps BouncyCastle key generation and
 * Diffie-Hellman agreement. Aead seals and opens ChaCha20-Poly1305 boxes with .NET's
 * implementation when the platform supports it and with BouncyCastle otherwise. SecureSession
 * pairs two Aead instances with per-direction counters that become the nonces, so boxes must be
 * opened in the order they were sealed.
 */
using System.Security.Cryptography;
using System;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using BouncyX25519 = Org.BouncyCastle.Math.EC.Rfc7748.X25519;

namespace Lorvalor.Protocol;

/// X25519 identity of one device: 32-byte key pair and short stable ID
/// (first 10 bytes of SHA-256 in base32).
public sealed class Identity
{
    public byte[] PrivateKey { get; }
    public byte[] PublicKey { get; }
    public string Id { get; }

    /// <summary>
    /// Rejects keys that are not 32 bytes, then derives the public key and Id at once; the given
    /// array is stored as is, not copied.
    /// </summary>
    public Identity(byte[] privateKey)
    {
        if (privateKey.Length != 32)
            throw new ArgumentException("X25519 keys are 32 bytes", nameof(privateKey));
        PrivateKey = privateKey;
        PublicKey = X25519Math.PublicKey(privateKey);
        Id = IdFor(PublicKey);
    }

    public static Identity Create() => new(X25519Math.NewPrivateKey());

    /// <summary>
    /// Base32-encodes the first 10 digest bytes: 80 bits give exactly 16 characters, with no
    /// leftover bits and no padding. For example, a first byte of 0xFF gives value 255 and bits 8,
    /// which emits alphabet[31] = '7' and leaves 3 bits to join the next byte.
    /// </summary>
    public static string IdFor(ReadOnlySpan<byte> publicKey)
    {
        Span<byte> digest = stackalloc byte[32];
        SHA256.HashData(publicKey, digest);
        const string alphabet = "abcdefghijklmnopqrstuvwxyz234567";
        var text = new System.Text.StringBuilder(16);
        int value = 0, bits = 0;
        foreach (var b in digest[..10])
        {
            // value is never masked, so old high bits shift out or wrap, but only its low `bits`
            // positions (never more than 12) are read afterwards.
            value = (value << 8) | b;
            bits += 8;
            while (bits >= 5) { text.Append(alphabet[(value >> (bits - 5)) & 31]); bits -= 5; }
        }
        return text.ToString();
    }
}

public sealed class HandshakeException(string message) : Exception(message);

public static class X25519Math
{
    /// <summary>
    /// One SecureRandom instance is shared by all private-key generation.
    /// </summary>
    static readonly SecureRandom Random = new();

    public static byte[] NewPrivateKey()
    {
        var key = new byte[32];
        BouncyX25519.GeneratePrivateKey(Random, key);
        return key;
    }

    public static byte[] PublicKey(byte[] privateKey)
    {
        var key = new byte[32];
        BouncyX25519.GeneratePublicKey(privateKey, 0, key, 0);
        return key;
    }

    /// <summary>
    /// Peer keys that are not 32 bytes, and any agreement that BouncyCastle reports as failed, both
    /// raise the same HandshakeException.
    /// </summary>
    public static byte[] Agree(byte[] privateKey, ReadOnlySpan<byte> peerPublic)
    {
        if (peerPublic.Length != 32) throw new HandshakeException("bad key");
        var shared = new byte[32];
        if (!BouncyX25519.CalculateAgreement(privateKey, 0, peerPublic.ToArray(), 0, shared, 0))
            throw new HandshakeException("bad key");
        return shared;
    }
}

/// ChaCha20-Poly1305 wrapper returning ciphertext and tag concatenated, with a
/// BouncyCastle fallback where the platform lacks native support.
public sealed class Aead : IDisposable
{
    public const int TagSize = 16;
    readonly ChaCha20Poly1305? _native;
    readonly byte[] _key;

    public Aead(byte[] key)
    {
        _key = key;
        if (ChaCha20Poly1305.IsSupported) _native = new ChaCha20Poly1305(key);
    }

    /// <summary>
    /// Both paths return the ciphertext followed by a 16-byte tag. The fallback builds a fresh
    /// BouncyCastle cipher for each call with a 128-bit MAC, and its DoFinal appends the tag after
    /// the ciphertext.
    /// </summary>
    public byte[] Seal(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plain, ReadOnlySpan<byte> aad = default)
    {
        var output = new byte[plain.Length + TagSize];
        if (_native is not null)
        {
            _native.Encrypt(nonce, plain, output.AsSpan(0, plain.Length), output.AsSpan(plain.Length), aad);
            return output;
        }
        var bouncy = new Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305();
        bouncy.Init(true, new AeadParameters(
            new KeyParameter(_key), 128, nonce.ToArray(), aad.ToArray()));
        var length = bouncy.ProcessBytes(plain.ToArray(), 0, plain.Length, output, 0);
        bouncy.DoFinal(output, length);
        return output;
    }

    public byte[] Open(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> sealedBox, ReadOnlySpan<byte> aad = default)
    {
        // Input shorter than a tag cannot hold one, so it throws before any decryption is tried.
        if (sealedBox.Length < TagSize) throw new CryptographicException("box too short");
        var output = new byte[sealedBox.Length - TagSize];
        if (_native is not null)
        {
            // .NET expects ciphertext and tag separated
            _native.Decrypt(nonce, sealedBox[..^TagSize], sealedBox[^TagSize..], output, aad);
            return output;
        }
        var bouncy = new Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305();
        bouncy.Init(false, new AeadParameters(
            new KeyParameter(_key), 128, nonce.ToArray(), aad.ToArray()));
        try
        {
            var length = bouncy.ProcessBytes(sealedBox.ToArray(), 0, sealedBox.Length, output, 0);
            bouncy.DoFinal(output, length);
        }
        catch (Org.BouncyCastle.Crypto.InvalidCipherTextException ex)
        {
            // Rewrapping means callers catch CryptographicException on either path.
            throw new CryptographicException("box does not open", ex);
        }
        return output;
    }

    public void Dispose() => _native?.Dispose();
}

/// Encrypted session: separate keys per direction and a monotonic counter per direction.
public sealed class SecureSession : IDisposable
{
    readonly Aead _send;
    readonly Aead _receive;
    ulong _sendCounter, _receiveCounter;
    readonly object _sendLock = new();

    public SecureSession(byte[] sendKey, byte[] receiveKey)
    {
        _send = new Aead(sendKey);
        _receive = new Aead(receiveKey);
    }

    public byte[] Seal(ReadOnlySpan<byte> plain)
    {
        // The post-increment gives the first box nonce counter 0, and the lock stops two
        // concurrent senders from sealing under the same counter.
        lock (_sendLock) return _send.Seal(Nonce(_sendCounter++), plain);
    }

    /// Seals and serializes externally while holding the same lock as `Seal()`, ensuring that the counter order
    /// and order on the wire are the same, even if an independent writer thread is active.
    public void SealLocked(ReadOnlySpan<byte> plain, Action<byte[]> write)
    {
        lock (_sendLock) write(_send.Seal(Nonce(_sendCounter++), plain));
    }

    public byte[] Open(ReadOnlySpan<byte> sealedBox)
    {
        // The counter advances only after a successful open, so a rejected box does not shift the
        // nonce expected next; Open takes no lock, so it must not run on two threads at once.
        var plain = _receive.Open(Nonce(_receiveCounter), sealedBox);
        _receiveCounter++;
        return plain;
    }

    static byte[] Nonce(ulong counter)
    {
        // For example, counter 5 gives eleven zero bytes followed by 0x05.
        var nonce = new byte[12]; // 4 zero-bytes + 8-byte counter in big endian
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), counter);
        return nonce;
    }

    public void Dispose()
    {
        _send.Dispose();
        _receive.Dispose();
    }
}
