/*
 * Encodes and decodes file-transfer frames as a type byte, then a big-endian 32-bit id, then a
 * payload. Start carries a JSON name and size, Data carries raw bytes, and End carries a JSON
 * object with an optional error. Encode and Decode share the type codes 1, 2 and 3. Decode throws
 * FramingException on input under five bytes or an unknown type.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace Lorvalor.Protocol;

/// <summary>
/// File transfer frame. Every frame is <c>[type u8][id u32 BE][payload]</c>.
/// </summary>
public abstract record FileFrame(uint Id)
{
    public const int ChunkSize = 64 * 1024;

    public sealed record Start(uint Id, string Name, long Size) : FileFrame(Id);
    public sealed record Data(uint Id, byte[] Bytes) : FileFrame(Id);
    public sealed record End(uint Id, string? Error) : FileFrame(Id);

    public byte[] Encode()
    {
        byte type;
        byte[] payload;
        switch (this)
        {
            case Start s: type = 1; payload = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object> { ["name"] = s.Name, ["size"] = s.Size }); break;
            case Data d: type = 2; payload = d.Bytes; break;
            // A successful End is written as {}; Decode turns a missing or non-string error back
            // into null.
            case End e: type = 3; payload = e.Error is null ? "{}"u8.ToArray() : JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string> { ["error"] = e.Error }); break;
            default: throw new InvalidOperationException();
        }
        // Data with id 7 and 3 bytes gives an 8-byte frame: 02 00 00 00 07 and then the bytes.
        var frame = new byte[5 + payload.Length];
        frame[0] = type;
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(1), Id);
        payload.CopyTo(frame, 5);
        return frame;
    }

    public static FileFrame Decode(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 5)
            throw new FramingException("malformed file frame");
        var id = BinaryPrimitives.ReadUInt32BigEndian(payload[1..]);
        var body = payload[5..];
        switch (payload[0])
        {
            case 1:
            {
                using var doc = JsonDocument.Parse(body.ToArray());
                // A JSON null name becomes an empty string; a missing property makes GetProperty
                // throw KeyNotFoundException rather than FramingException.
                return new Start(id, doc.RootElement.GetProperty("name").GetString() ?? "", doc.RootElement.GetProperty("size").GetInt64());
            }
            case 2:
                // The body is copied, so the record does not alias the caller's span.
                return new Data(id, body.ToArray());
            case 3:
            {
                using var doc = JsonDocument.Parse(body.ToArray());
                return new End(id, doc.RootElement.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String ? err.GetString() : null);
            }
            default:
                throw new FramingException("malformed file frame");
        }
    }
}
