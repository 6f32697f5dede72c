using System.Buffers.Binary;

namespace Lorvalor.Protocol;

/// <summary>A framing error. Any of these means the peer is unreadable and the link is gone.</summary>
public sealed class FramingException : Exception
{
	public FramingException(string message) : base(message) { }
}

/// <summary>
/// Frames on the wire. One by one:
///
///		kind:u8 length:u32BE payload
///
/// Plain TCP has no message boundaries, so this is what keeps the two ends in step.
/// </summary>
public static class Framing
{
	public const int HeaderSize = 5;

	/// <summary>
	/// How large a frame may claim to be. A larger length is refused before it is read.
	/// </summary>
	public const int MaxPayload = 16 * 1024 * 1024;

	public static byte[] Frame(FrameKind kind, ReadOnlySpan<byte> payload)
	{
		var bytes = new byte[HeaderSize + payload.Length];
		bytes[0] = (byte)kind;
		// A 3-byte payload gives an 8-byte frame whose length bytes are 00 00 00 03.
		BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(1), (uint)payload.Length);
		payload.CopyTo(bytes.AsSpan(HeaderSize));
		return bytes;
	}

	public static byte[] Frame(Control control) => Frame(FrameKind.Control, control.ToJson());

	/// <summary>
	/// Assumes FrameKind values run contiguously from Control to Audio, the last member; the
	/// parser refuses any kind outside that range.
	/// </summary>
	public static bool IsKnown(byte kind) => kind >= (byte)FrameKind.Control
		&& kind <= (byte)FrameKind.Audio;
}

/// <summary>
/// Reassembles frames from a byte stream that can split anywhere — a header across two
/// reads, or three frames in one. Whatever arrives is buffered; a complete frame comes
/// out; the rest waits.
/// </summary>
public sealed class FrameParser
{
	private byte[] _buffer = new byte[64 * 1024];
	private int _count;

	public List<(FrameKind Kind, byte[] Payload)> Append(ReadOnlySpan<byte> data)
	{
		EnsureCapacity(_count + data.Length);
		data.CopyTo(_buffer.AsSpan(_count));
		_count += data.Length;

		var frames = new List<(FrameKind, byte[])>();
		var offset = 0;

		while (_count - offset >= Framing.HeaderSize)
		{
			var kind = _buffer[offset];
			if (!Framing.IsKnown(kind))
			{
				throw new FramingException($"unknown frame kind {kind}");
			}

			var length = BinaryPrimitives.ReadUInt32BigEndian(_buffer.AsSpan(offset + 1));
			// Checked before the cast below, so (int)length cannot overflow.
			if (length > Framing.MaxPayload)
			{
				throw new FramingException($"frame too large: {length}");
			}

			var frameEnd = offset + Framing.HeaderSize + (int)length;
			if (_count < frameEnd)
			{
				break; // the rest has not arrived yet
			}

			// Copied out because the buffer is shifted and reused after this loop.
			frames.Add(((FrameKind)kind, _buffer.AsSpan(offset + Framing.HeaderSize, (int)length).ToArray()));
			offset = frameEnd;
		}

		if (offset > 0)
		{
			// Leftover partial bytes move to the front once per call, not once per frame.
			_buffer.AsSpan(offset, _count - offset).CopyTo(_buffer);
			_count -= offset;
		}
		return frames;
	}

	private void EnsureCapacity(int needed)
	{
		if (needed <= _buffer.Length)
		{
			return;
		}
		// Doubling keeps repeated small appends from resizing on every call.
		Array.Resize(ref _buffer, Math.Max(needed, _buffer.Length * 2));
	}
}
