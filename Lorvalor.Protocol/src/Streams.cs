namespace Lorvalor.Protocol;

/// <summary>Video format parameters, sent by the server when the screen source starts.</summary>
/// <param name="ParameterSets">
/// The SPS and PPS NALUs, without start codes, to precede every keyframe.
/// </param>
public sealed record VideoFormat(IReadOnlyList<byte[]> ParameterSets)
{
    public byte[] Encode()
    {
        // Wire layout: a count byte, then for each set a 16-bit big-endian length and the bytes.
        // Count must be at most 255 and each set at most 65535 bytes, since the casts keep only
        // the low bits. Example: sets of 20 and 4 bytes encode to 1 + 22 + 6 = 29 bytes.
        List<byte> bytes = new(1 + ParameterSets.Sum(s => s.Length + 2)) { (byte)ParameterSets.Count };
        foreach (var set in ParameterSets)
        {
            bytes.Add((byte)(set.Length >> 8));
            bytes.Add((byte)set.Length);
            bytes.AddRange(set);
        }

        return bytes.ToArray();
    }

    public static VideoFormat Decode(ReadOnlySpan<byte> payload)
    {
        // Only an empty payload fails here. A count of zero decodes to an empty list.
        if (payload.Length < 1)
        {
            throw new FramingException("malformed video format");
        }

        var count = payload[0];
        List<byte[]> sets = [];
        var offset = 1;
        for (var i = 0; i < count; i++)
        {
            // Each length and body is bounds-checked before it is read. Bytes past the last
            // counted set are ignored.
            if (payload.Length - offset < 2)
            {
                throw new FramingException("malformed video format");
            }

            var length = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(payload[offset..]);
            offset += 2;
            if (payload.Length - offset < length)
            {
                throw new FramingException("malformed video format");
            }

            // Copied out so the sets outlive the payload buffer.
            sets.Add(payload.Slice(offset, length).ToArray());
            offset += length;
        }

        return new VideoFormat(sets);
    }
}

/// <summary>One H.264 frame in VideoToolbox output order.</summary>
/// <param name="IsKeyframe">
/// True when the frame decodes without an earlier frame. Frames after a keyframe
/// may not be dropped or reordered on delivery.
/// </param>
/// <param name="PtsMicros">The frame's timestamp, microseconds on the server's base.</param>
/// <param name="Avcc">
/// Length-prefixed NALUs exactly as VideoToolbox produced them, without the
/// SPS/PPS: those travel once in the format event.
/// </param>
public sealed record VideoFrame(bool IsKeyframe, ulong PtsMicros, byte[] Avcc)
{
    public byte[] Encode()
    {
        // Layout: one keyframe byte (1 or 0), the timestamp as 8 bytes big-endian, then the Avcc
        // bytes. A 100-byte Avcc gives 109 bytes.
        var bytes = new byte[9 + Avcc.Length];
        bytes[0] = IsKeyframe ? (byte)1 : (byte)0;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(bytes.AsSpan(1), PtsMicros);
        Avcc.CopyTo(bytes, 9);
        return bytes;
    }
}

/// <summary>One Opus packet, 48 kHz stereo, 20 ms of audio.</summary>
/// <param name="Sequence">
/// Consecutive from zero. A gap is a lost packet, which Opus conceals rather
/// than stalling.
/// </param>
public sealed record AudioPacket(uint Sequence, byte[] Opus)
{
    public const int SampleRate = 48_000;
    public const int Channels = 2;
    /// <summary>
    /// 960 frames at 48,000 Hz is 20 ms per packet.
    /// </summary>
    public const int FramesPerPacket = 960;
    public const int BitRate = 96_000;

    public byte[] Encode()
    {
        var bytes = new byte[4 + Opus.Length];
        // The sequence goes first as 4 bytes big-endian, then the Opus bytes. 100 Opus bytes give
        // 104.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(bytes, Sequence);
        Opus.CopyTo(bytes, 4);
        return bytes;
    }
}
