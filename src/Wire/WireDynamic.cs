using System.Text;
using System.Text.Json;

namespace VelbeTec.Sdk.Wire;

/// <summary>
/// JSON-shaped dynamic values on the wire: metadata and entity attribute bags.
///
/// A key is its id in a <see cref="WireKeyTable"/>, or id 0 followed by the key's own string.
/// Each value carries one of ten tags. Integers travel as signed varints. Doubles are used only
/// when the decimal value round-trips through them, and any other number keeps its literal text.
/// An object member that the record writer accepts travels as a length-prefixed record.
/// </summary>
public static class WireDynamic
{
    /// <summary>
    /// These tag values are the wire format itself: renumbering or reusing one breaks every bag
    /// already encoded.
    /// </summary>
    public const byte Null = 0;
    public const byte False = 1;
    public const byte True = 2;
    public const byte Integer = 3;
    public const byte Double = 4;
    public const byte String = 5;
    public const byte Array = 6;
    public const byte Object = 7;
    public const byte NumberLiteral = 8;
    public const byte Record = 9;

    /// <summary>Encodes an object-valued member as a record: the member name, its JSON object, and
    /// the buffer that becomes the record's bytes. False falls back to the generic object tag.</summary>
    public delegate bool RecordWriter(string key, JsonElement value, WireWriter writer);

    /// <summary>Turns a record's bytes back into JSON.</summary>
    public delegate void RecordReader(ReadOnlySpan<byte> bytes, Utf8JsonWriter json);

    /// <summary>Writes one JSON value with its tag.</summary>
    public static void Write(
        WireWriter writer,
        JsonElement value,
        WireKeyTable? keys = null,
        RecordWriter? records = null)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Undefined or JsonValueKind.Null:
                writer.WriteByte(Null);
                break;
            case JsonValueKind.False:
                writer.WriteByte(False);
                break;
            case JsonValueKind.True:
                writer.WriteByte(True);
                break;
            case JsonValueKind.Number:
                WriteNumber(writer, value);
                break;
            case JsonValueKind.String:
                writer.WriteByte(String);
                writer.WriteString(value.GetString());
                break;
            case JsonValueKind.Array:
                writer.WriteByte(Array);
                writer.WriteVarint((ulong)value.GetArrayLength());
                foreach (var element in value.EnumerateArray())
                    Write(writer, element, keys, records);
                break;
            case JsonValueKind.Object:
                writer.WriteByte(Object);
                WriteMembers(writer, [.. value.EnumerateObject()], keys, records);
                break;
            default:
                throw new WireFormatException($"cannot encode a JSON {value.ValueKind}");
        }
    }

    /// <summary>One JSON object's members, in order: the count, then each key and value.
    /// <paramref name="records"/> may take an object-valued member and encode it as a record.</summary>
    public static void WriteMembers(
        WireWriter writer,
        IReadOnlyList<JsonProperty> members,
        WireKeyTable? keys = null,
        RecordWriter? records = null)
    {
        writer.WriteVarint((ulong)members.Count);
        foreach (var member in members)
        {
            WriteKey(writer, member.Name, keys);
            // An object member the record writer accepts travels as a record; any other value
            // is written generically.
            if (records is not null && member.Value.ValueKind == JsonValueKind.Object)
            {
                // Each candidate record gets its own buffer, because the record writer may decline
                // after writing part of it, and nothing it wrote may reach the main stream then.
                var scratch = new WireWriter(256);
                if (records(member.Name, member.Value, scratch))
                {
                    // The record is length-prefixed so that a reader can take its bytes as one
                    // span and hand them to the record reader.
                    writer.WriteByte(Record);
                    writer.WriteLengthPrefixed(scratch.WrittenSpan);
                    continue;
                }
            }

            // Nested writes pass the same key table and record writer, so object members at any
            // depth may also become records.
            Write(writer, member.Value, keys, records);
        }
    }

    /// <summary>Reads one tagged value back to JSON. <paramref name="records"/> turns a record
    /// tag's bytes back into JSON.</summary>
    public static void Read(
        ref WireReader reader,
        Utf8JsonWriter json,
        WireKeyTable? keys = null,
        RecordReader? records = null)
    {
        var tag = reader.ReadByte();
        switch (tag)
        {
            case Null:
                json.WriteNullValue();
                break;
            case False:
                json.WriteBooleanValue(false);
                break;
            case True:
                json.WriteBooleanValue(true);
                break;
            case Integer:
                // Integers come back as long. Values that fit Int64 on write are the only ones
                // given this tag, so no range is lost.
                json.WriteNumberValue(reader.ReadSignedVarint());
                break;
            case Double:
                json.WriteNumberValue(reader.ReadDouble());
                break;
            case NumberLiteral:
                // The stored text is emitted raw, so a number such as 0.1 or one beyond decimal's
                // range reads back exactly as it was written.
                json.WriteRawValue(reader.ReadLengthPrefixed());
                break;
            case String:
                json.WriteStringValue(reader.ReadLengthPrefixed());
                break;
            case Array:
                var elements = ReadCount(ref reader);
                json.WriteStartArray();
                for (var i = 0; i < elements; i++)
                    Read(ref reader, json, keys, records);
                json.WriteEndArray();
                break;
            case Object:
                json.WriteStartObject();
                ReadMembers(ref reader, json, keys, records);
                json.WriteEndObject();
                break;
            case Record:
                // The length-prefixed bytes are consumed before the null check, which keeps the
                // reader at the next value's start.
                var recordBytes = reader.ReadLengthPrefixed();
                // Without a record reader there is nothing to read the bytes as.
                if (records is null)
                    throw new WireFormatException("a record value outside a frame that names its entity");
                records(recordBytes, json);
                break;
            default:
                throw new WireFormatException($"unknown value kind {tag}");
        }
    }

    /// <summary>An object's members, in their encoded order.</summary>
    public static void ReadMembers(
        ref WireReader reader,
        Utf8JsonWriter json,
        WireKeyTable? keys = null,
        RecordReader? records = null)
    {
        // A count is capped before any loop runs, so a corrupt varint cannot make the reader spin
        // on a huge count.
        var count = ReadCount(ref reader);
        for (var i = 0; i < count; i++)
        {
            json.WritePropertyName(ReadKey(ref reader, keys));
            Read(ref reader, json, keys, records);
        }
    }

    /// <summary>True when a JSON number's decimal value round-trips through a double exactly:
    /// 1.0 holds 1, 0.1 does not. False means the number keeps its literal text.</summary>
    public static bool TryLosslessDouble(JsonElement number, out double value)
    {
        value = 0;
        // NaN and the infinities have no JSON literal, so they never take the double tag.
        if (!number.TryGetDouble(out value) || !double.IsFinite(value))
            return false;
        if (!number.TryGetDecimal(out var exact))
            return false; // outside decimal's range: the literal's text is the safe tag
        try
        {
            // Comparing as decimal makes the test exact: 0.1 parses as a double slightly off 0.1m,
            // so it fails, while 1.0 and 0.5 pass.
            return (decimal)value == exact;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    private static void WriteNumber(WireWriter writer, JsonElement value)
    {
        // Whole numbers within Int64 take the varint path first. For example, 5 becomes tag 3 and
        // then one varint byte, ahead of the eight bytes a double would need.
        if (value.TryGetInt64(out var integer))
        {
            writer.WriteByte(Integer);
            writer.WriteSignedVarint(integer);
        }
        else if (TryLosslessDouble(value, out var number))
        {
            writer.WriteByte(Double);
            writer.WriteDouble(number);
        }
        else
        {
            // Any other number keeps its literal text.
            writer.WriteByte(NumberLiteral);
            writer.WriteLengthPrefixed(Encoding.UTF8.GetBytes(value.GetRawText()));
        }
    }

    /// <summary>One key: its id, or id 0 and the string.</summary>
    private static void WriteKey(WireWriter writer, string key, WireKeyTable? keys)
    {
        // Id 0 means the key is written inline, because table ids start at 1. A key missing from
        // the table, or no table at all, both give 0.
        var id = keys?.IdOf(key) ?? 0;
        writer.WriteVarint((ulong)id);
        if (id == 0)
            writer.WriteString(key);
    }

    private static string ReadKey(ref WireReader reader, WireKeyTable? keys)
    {
        var id = reader.ReadVarint();
        if (id == 0)
            return reader.ReadString();
        // An id that is nonzero but not in the table cannot be recovered, so it fails rather than
        // inventing a name. The reader must use the same table as the writer.
        return keys?.NameOf((int)id) is { } name
            ? name
            : throw new WireFormatException($"unknown key id {id}");
    }

    private static int ReadCount(ref WireReader reader)
    {
        var count = reader.ReadVarint();
        // One million is the ceiling on elements or members in one array or object. A larger count
        // is treated as malformed input.
        if (count > 1_000_000)
            throw new WireFormatException("element count out of range");
        // The cast cannot overflow, because the count is at most one million after the check
        // above.
        return (int)count;
    }
}

/// <summary>
/// The ordered key list a bag's keys are numbered against: a key's position, counted from 1,
/// is its wire id.
/// </summary>
public sealed class WireKeyTable(IReadOnlyList<string> names)
{
    private readonly string[] _names = [.. names];
    /// <summary>
    /// Ordinal comparison makes keys case-sensitive, so "Id" and "id" receive different ids.
    /// </summary>
    private readonly Dictionary<string, int> _ids = BuildIds(names, StringComparer.Ordinal);

    /// <summary>
    /// An unknown name yields 0, which the encoder treats as "write the string inline".
    /// </summary>
    public int IdOf(string name) => _ids.GetValueOrDefault(name);

    /// <summary>
    /// Ids count from 1. Zero, negative and past-the-end ids all return null.
    /// </summary>
    public string? NameOf(int id) => id is >= 1 && id <= _names.Length ? _names[id - 1] : null;

    // A key listed twice has no single id, so the table refuses it.
    private static Dictionary<string, int> BuildIds(IReadOnlyList<string> names, StringComparer comparer)
    {
        var ids = new Dictionary<string, int>(comparer);
        for (var i = 0; i < names.Count; i++)
        {
            // The stored id is the position plus one. The first name gets id 1, keeping 0 free for
            // inline keys.
            if (!ids.TryAdd(names[i], i + 1))
                throw new ArgumentException($"key '{names[i]}' appears twice");
        }
        return ids;
    }
}
