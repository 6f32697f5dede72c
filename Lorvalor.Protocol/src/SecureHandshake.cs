using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Lorvalor.Protocol;

/// <summary>
/// The encrypted-link handshake: three messages with a commitment, so neither side is
/// locked to a key it has not verified.
///
///		Initiator		Responder
///		0x01 ‖ hash(initPub ‖ initEphPub)	—>
///				<—	respPub ‖ respEphPub
///		initPub ‖ initEphPub	—>
///
/// Both sides then derive the session keys and a six-digit code the users compare.
/// </summary>
public static class SecureHandshake
{
	/// <summary>
	/// Message 1 starts with this byte, and the responder rejects any other value.
	/// </summary>
	public const byte Version = 1;

	private static readonly byte[] PhoneToAgent = Encoding.ASCII.GetBytes("lorvalor-lan-v1 phone->mac");
	private static readonly byte[] AgentToPhone = Encoding.ASCII.GetBytes("lorvalor-lan-v1 mac->phone");
	private static readonly byte[] CodeLabel = Encoding.ASCII.GetBytes("lorvalor-pairing-code");

	/// <summary>Responder = the Mac, with its own key.</summary>
	public sealed class Responder
	{
		private readonly Identity _identity;
		private readonly byte[] _ephemeral;
		private byte[]? _commitment;

		public Responder(Identity identity, byte[]? ephemeralPrivate = null)
		{
			_identity = identity;
			_ephemeral = ephemeralPrivate ?? X25519Math.NewPrivateKey();
		}

		/// <summary>Message 2, produced once the phone's commit has been seen.</summary>
		public byte[] Accept(ReadOnlySpan<byte> message)
		{
			// Message 1 is exactly the version byte plus a 32-byte SHA-256 commitment.
			if (message.Length != 1 + 32 || message[0] != Version)
			{
				throw new HandshakeException("malformed");
			}
			_commitment = message[1..].ToArray();

			return [.. _identity.PublicKey, .. X25519Math.PublicKey(_ephemeral)];
		}

		/// <summary>Takes message 3 (the reveal). Verifies the commit and derives the session.</summary>
		public HandshakeResult Finish(ReadOnlySpan<byte> message)
		{
			// A null commitment means Accept has not run, so there is nothing to check against.
			if (message.Length != 32 + 32 || _commitment == null)
			{
				throw new HandshakeException("malformed");
			}
			// The reveal must hash to the commitment from message 1, so the phone cannot choose
			// its keys after seeing ours.
			if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(message), _commitment))
			{
				throw new HandshakeException("commit mismatch");
			}

			var phoneStatic = message[..32].ToArray();
			var phoneEphemeral = message[32..].ToArray();

			var ee = X25519Math.Agree(_ephemeral, phoneEphemeral);
			// se pairs the phone's static key with our ephemeral key, and es the reverse; the
			// Initiator computes the same pairs under the same names.
			var se = X25519Math.Agree(_ephemeral, phoneStatic);
			var es = X25519Math.Agree(_identity.PrivateKey, phoneEphemeral);

			var (phoneToAgentKey, agentToPhoneKey, code) = Derive(
				ee, se, es,
				phoneStatic, phoneEphemeral,
				_identity.PublicKey, X25519Math.PublicKey(_ephemeral));

			// The argument order mirrors the Initiator: each side passes the key named for its own
			// sending direction first.
			return new HandshakeResult(
				new SecureSession(agentToPhoneKey, phoneToAgentKey), phoneStatic, code);
		}
	}

	/// <summary>Initiator = the phone.</summary>
	public sealed class Initiator
	{
		private readonly Identity _identity;
		private readonly byte[] _ephemeral;

		public Initiator(Identity identity, byte[]? ephemeralPrivate = null)
		{
			_identity = identity;
			_ephemeral = ephemeralPrivate ?? X25519Math.NewPrivateKey();
		}

		private byte[] Reveal => [.. _identity.PublicKey, .. X25519Math.PublicKey(_ephemeral)];

		/// <summary>Message 1: the commitment to our reveal.</summary>
		public byte[] Commit()
		{
			var commitment = SHA256.HashData(Reveal);
			var message = new byte[1 + 32];
			message[0] = Version;
			commitment.CopyTo(message.AsSpan(1));
			return message;
		}

		/// <summary>Message 3 (the reveal). Returns the reveal plus the handshake result.</summary>
		public (byte[] Reveal, HandshakeResult Result) Respond(ReadOnlySpan<byte> message)
		{
			if (message.Length != 32 + 32)
			{
				throw new HandshakeException("malformed");
			}

			var responderStatic = message[..32].ToArray();
			var responderEphemeral = message[32..].ToArray();

			var ee = X25519Math.Agree(_ephemeral, responderEphemeral);
			var se = X25519Math.Agree(_identity.PrivateKey, responderEphemeral);
			var es = X25519Math.Agree(_ephemeral, responderStatic);

			var (phoneToAgentKey, agentToPhoneKey, code) = Derive(
				ee, se, es,
				_identity.PublicKey, X25519Math.PublicKey(_ephemeral),
				responderStatic, responderEphemeral);

			return (Reveal, new HandshakeResult(
				new SecureSession(phoneToAgentKey, agentToPhoneKey), responderStatic, code));
		}
	}

	/// <summary>
	/// Both sides derive the same keys, then name the result. The name is what the user
	/// compares; it is a function of the transcript, so no one can swap a key mid-flight.
	/// </summary>
	private static (byte[] PhoneToAgentKey, byte[] AgentToPhoneKey, string Code) Derive(
		byte[] ee, byte[] se, byte[] es,
		byte[] phoneStatic, byte[] phoneEphemeral,
		byte[] agentStatic, byte[] agentEphemeral)
	{
		// Both sides must concatenate ee, se, es in this order, or the keys differ.
		byte[] ikm = [.. ee, .. se, .. es];
		// Keys always go phone first, then agent, whichever side calls, so both transcripts match.
		var transcript = SHA256.HashData([.. phoneStatic, .. phoneEphemeral, .. agentStatic, .. agentEphemeral]);

		// Distinct info labels give each direction its own key; changing one breaks interoperation
		// with peers.
		var phoneToAgentKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 32, transcript, PhoneToAgent);
		var agentToPhoneKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 32, transcript, AgentToPhone);

		var codeSource = SHA256.HashData([.. transcript, .. CodeLabel]);
		// The first three bytes give at most 16777215; for 01 02 03 that is 66051, shown as
		// "066051".
		var value = ((codeSource[0] << 16) | (codeSource[1] << 8) | codeSource[2]) % 1000000;
		return (phoneToAgentKey, agentToPhoneKey, value.ToString("D6"));
	}
}
