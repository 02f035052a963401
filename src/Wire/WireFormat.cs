using System.Buffers;
using System.Buffers.Binary;
using System.Text;

namespace VelbeTec.Sdk.Wire;

/// <summary>Thrown when a message does not follow the wire format — protobuf's wire primitives. Field tags are field
/// NUMBERS, never names, so a reordered or renamed argument keeps a stable wire identity.</summary>
public sealed class WireFormatException : Exception
{
    public WireFormatException(string message) : base(message) { }
}

/// <summary>Builds the exception the codecs throw on a malformed message.</summary>
internal static class WireFormat
{
    public static WireFormatException Error(string message) => new(message);
}

/// <summary>Appends protobuf wire primitives onto an <see cref="ArrayBufferWriter{T}"/>.</summary>
public sealed class WireWriter
{
    private readonly ArrayBufferWriter<byte> _buffer;

    /// <summary>
    /// Capacity has a floor of 16 bytes. The buffer grows beyond it as writes need.
    /// </summary>
    public WireWriter(int initialCapacity = 256) =>
        _buffer = new ArrayBufferWriter<byte>(Math.Max(16, initialCapacity));

    /// <summary>Bytes written so far.</summary>
    public int Length => _buffer.WrittenCount;

    /// <summary>The encoded bytes — a view over the writer's own buffer, valid until the next write or reset.</summary>
    public ReadOnlySpan<byte> WrittenSpan => _buffer.WrittenSpan;

    /// <summary>Copies the encoded message out into a right-sized array for the reply frame.</summary>
    public byte[] ToArray() => _buffer.WrittenSpan.ToArray();

    /// <summary>Rewinds the writer to empty, REUSING its backing array instead of growing a fresh one. The bytes
    /// written since the last reset are gone — read them out (<see cref="ToArray"/>, or anything still holding the
    /// span) first.</summary>
    public void Reset() => _buffer.ResetWrittenCount();

    /// <summary>Appends one byte without copying.</summary>
    public void WriteByte(byte value)
    {
        _buffer.GetSpan(1)[0] = value;
        _buffer.Advance(1);
    }

    /// <summary>Appends an unsigned LEB128 varint, seven bits per byte (1 to 10 bytes).</summary>
    public void WriteVarint(ulong value)
    {
        // Ten bytes covers any 64-bit value, since 64 bits need ten 7-bit groups. For example, 300
        // encodes as 0xAC 0x02.
        var span = _buffer.GetSpan(10);
        var i = 0;
        while (value >= 0x80)
        {
            span[i++] = (byte)(value | 0x80);
            value >>= 7;
        }
        span[i++] = (byte)value;
        _buffer.Advance(i);
    }

    /// <summary>Appends a signed varint with ZigZag (the sint32/sint64 encoding): small magnitudes stay small, -1, 1, -2, 2, …</summary>
    public void WriteSignedVarint(long value) => this.WriteVarint((ulong)((value << 1) ^ (value >> 63)));

    public void WriteDouble(double value)
    {
        BinaryPrimitives.WriteDoubleLittleEndian(_buffer.GetSpan(sizeof(double)), value);
        _buffer.Advance(sizeof(double));
    }

    public void WriteRaw(ReadOnlySpan<byte> bytes) => _buffer.Write(bytes);

    /// <summary>Length-prefixed payload (strings, byte arrays, nested messages).</summary>
    public void WriteLengthPrefixed(ReadOnlySpan<byte> bytes)
    {
        // The prefix counts bytes, so a 3-byte payload is written as 0x03 followed by the three
        // bytes.
        this.WriteVarint((ulong)bytes.Length);
        _buffer.Write(bytes);
    }

    /// <summary>UTF-8 string, length-prefixed by its byte count.</summary>
    public void WriteString(string value)
    {
        // byteCount computes once (protobuf prefixes the byte length), then GetBytes writes into a span of that exact size.
        var byteCount = Encoding.UTF8.GetByteCount(value);
        // The prefix must precede the text, which is why the byte count is measured before
        // encoding.
        this.WriteVarint((ulong)byteCount);
        var span = _buffer.GetSpan(byteCount);
        Encoding.UTF8.GetBytes(value.AsSpan(), span);
        _buffer.Advance(byteCount);
    }

    /// <summary>Writes a field header: field number and wire type, packed into one varint.</summary>
    public void WriteTag(int wireId, WireType type) => this.WriteVarint(((ulong)(uint)wireId << 3) | (uint)type);
}

/// <summary>Reads protobuf wire primitives from a span — zero-copy, stack-only, so a ref struct: it cannot be stored
/// in a field or captured by a closure, which keeps a request decode allocation-free.</summary>
public ref struct WireReader
{
    private readonly ReadOnlySpan<byte> _span;
    private int _position;

    public WireReader(ReadOnlySpan<byte> span)
    {
        _span = span;
        _position = 0;
    }

    /// <summary>True once every byte has been consumed; a fielded message exits when its span is exhausted.</summary>
    public readonly bool End => _position >= _span.Length;

    /// <summary>The current offset, for a copy-free nested reader over a length-prefixed sub-message.</summary>
    public readonly int Position => _position;

    public byte ReadByte()
    {
        if (_position >= _span.Length) throw new WireFormatException("unexpected end of message");
        // Running past the end raises WireFormatException, not an index error, so callers catch a
        // single exception type.
        return _span[_position++];
    }

    /// <summary>Reads an unsigned LEB128 varint; rejects one that runs past ten bytes (malformed, not a value).</summary>
    public ulong ReadVarint()
    {
        ulong result = 0;
        // Ten iterations cover shifts 0 to 63. Bits of the tenth byte above bit 63 are shifted out
        // without an error.
        for (var shift = 0; shift < 70; shift += 7)
        {
            var b = this.ReadByte();
            result |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0) return result;
        }
        throw new WireFormatException("varint longer than ten bytes");
    }

    /// <summary>ZigZag-decodes a signed varint.</summary>
    public long ReadSignedVarint()
    {
        var encoded = this.ReadVarint();
        // Undoes ZigZag: encoded 3 gives -2, and 4 gives 2.
        return (long)(encoded >>> 1) ^ -((long)encoded & 1L);
    }

    public double ReadDouble()
    {
        // Compares the remaining bytes instead of adding to _position, so a huge position cannot
        // overflow the check.
        if (_span.Length - _position < sizeof(double)) throw new WireFormatException("unexpected end of message");
        var value = BinaryPrimitives.ReadDoubleLittleEndian(_span.Slice(_position, sizeof(double)));
        _position += sizeof(double);
        return value;
    }

    /// <summary>A raw view of <paramref name="count"/> bytes, advancing past them — a view over the request, not a copy.</summary>
    public ReadOnlySpan<byte> ReadRaw(int count)
    {
        // A negative count is rejected, and the subtraction form avoids overflow for large counts.
        if (count < 0 || _span.Length - _position < count)
            throw new WireFormatException("length runs past the end of the message");
        var view = _span.Slice(_position, count);
        _position += count;
        return view;
    }

    /// <summary>Reads a length-prefixed payload as a view over the request.</summary>
    public ReadOnlySpan<byte> ReadLengthPrefixed()
    {
        var length = this.ReadVarint();
        // Checked before the cast, so an oversized length cannot wrap to a negative int.
        if (length > int.MaxValue) throw new WireFormatException("length out of range");
        return this.ReadRaw((int)length);
    }

    /// <summary>
    /// Encoding.UTF8 replaces invalid byte sequences with U+FFFD rather than throwing.
    /// </summary>
    public string ReadString() => Encoding.UTF8.GetString(this.ReadLengthPrefixed());

    /// <summary>Reads a field header: the field number and wire type the message's codec switches on. Two numbers per
    /// message; no allocation.</summary>
    public (int WireId, WireType Type) ReadTag()
    {
        var raw = this.ReadVarint();
        // The wire type is the low three bits, so tag byte 0x0A gives field 1, type 2. Types 3 and
        // 4 are rejected.
        var type = (int)(raw & 7);
        if (type is not (0 or 1 or 2 or 5)) throw new WireFormatException($"unknown wire type {type}");
        var id = raw >> 3; // Bits above the three-bit wire type.
        if (id > int.MaxValue) throw new WireFormatException("wire id out of range"); // Field numbers are small in practice; a hostile oversized value is a protocol error, never an allocation.
        return ((int)id, (WireType)type);
    }

    /// <summary>Skips a value the codec does not know — the field is absent in the version that wrote it, so the reader
    /// takes the default and moves on instead of desynchronising.</summary>
    public void Skip(WireType type)
    {
        switch (type)
        {
            case WireType.Varint: this.ReadVarint(); break;
            // Fixed-width values are skipped by size alone: 8 bytes for Fixed64, 4 for Fixed32.
            case WireType.Fixed64: this.ReadRaw(8); break;
            case WireType.Fixed32: this.ReadRaw(4); break;
            // The length prefix is read, then the payload is skipped, leaving the position at the
            // next tag.
            case WireType.LengthDelimited: this.ReadLengthPrefixed(); break;
            default: throw new WireFormatException($"unknown wire type {(int)type}");
        }
    }
}
