/*
 * Finds the 3-byte and 4-byte start codes in an Annex-B H.264 byte stream and slices out the NAL
 * units between them. ToAvcc then repackages those units as length-prefixed AVCC samples. It sets
 * SPS and PPS units aside, drops access unit delimiters and reports whether an IDR unit was
 * present.
 */
namespace Lorvalor.Protocol;

/// <summary>
/// Annex-B H.264: raw byte stream split into NAL units.
/// </summary>
public static class AnnexB
{
    public const int NalSps = 7;
    public const int NalPps = 8;
    public const int NalAud = 9;
    public const int NalSei = 6;
    public const int NalIdr = 5;

    public static List<ReadOnlyMemory<byte>> Split(ReadOnlyMemory<byte> stream)
    {
        var data = stream.Span;
        var nals = new List<ReadOnlyMemory<byte>>();
        // Each entry records the index just past a start code and that code's length, so the
        // previous unit's end can be found by subtracting it.
        var startCodes = new List<(int After, int CodeLen)>();
        for (var i = 0; i + 2 < data.Length; i++)
        {
            if (data[i] == 0 && data[i + 1] == 0)
            {
                if (data[i + 2] == 1)
                {
                    startCodes.Add((i + 3, 3));
                    // With the loop's own increment, this jumps past the whole code so its
                    // trailing 01 is not scanned again.
                    i += 2;
                }
                else if (i + 3 < data.Length && data[i + 2] == 0 && data[i + 3] == 1)
                {
                    startCodes.Add((i + 4, 4));
                    i += 3;
                }
            }
        }
        for (var idx = 0; idx < startCodes.Count; idx++)
        {
            var start = startCodes[idx].After;
            // A unit ends where the next start code begins: if the next entry is (20, 4), end is
            // 16. The last unit runs to the end of the stream.
            var end = idx + 1 < startCodes.Count ? startCodes[idx + 1].After - startCodes[idx + 1].CodeLen : data.Length;
            while (end > start && data[end - 1] == 0) end--;
            if (end > start)
                nals.Add(stream.Slice(start, end - start));
        }
        return nals;
    }

    /// <summary>Splits Annex-B H.264 into (AVCC length-prefixed samples, SPS/PPS units sorted by type, hasIdr).</summary>
    public static (byte[] Samples, List<byte[]> ParameterSets, bool HasIdr) ToAvcc(ReadOnlyMemory<byte> annexB)
    {
        var parameterSets = new List<byte[]>();
        var samples = new MemoryStream(annexB.Length + 16);
        var keyframe = false;
        Span<byte> len = stackalloc byte[4];
        foreach (var nal in Split(annexB))
        {
            // The low five bits of the header byte give the NAL type; Split guarantees the byte
            // exists.
            var type = nal.Span[0] & 0x1F;
            switch (type)
            {
                case NalSps:
                case NalPps: parameterSets.Add(nal.ToArray()); continue;
                // IDR units fall through, so they are written to the samples as well as setting
                // the flag.
                case NalIdr: keyframe = true; break;
                case NalAud: continue;
            }
            // A 300-byte unit gets the prefix 00 00 01 2C.
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(len, (uint)nal.Length);
            samples.Write(len);
            samples.Write(nal.Span);
        }
        // Ordering by type puts SPS (7) ahead of PPS (8); List.Sort is not stable, so units of the
        // same type may change order.
        parameterSets.Sort((a, b) => (a[0] & 0x1F).CompareTo(b[0] & 0x1F));
        return (samples.ToArray(), parameterSets, keyframe);
    }
}
