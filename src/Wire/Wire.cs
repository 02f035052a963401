using System.Buffers;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace VelbeTec.Sdk.Wire;

/// <summary>
/// Record encoding: declared record fields as tagged, length-delimited,
/// self-sizing bytes, so an unknown field skips.
/// </summary>
public static class WireRecord
{
    /// <summary>
    /// Writes a JSON-named record as tagged bytes under
    /// <paramref name="layout"/>. Unknown and unrepresentable members go
    /// to the extras envelope, so nothing is dropped.
    /// </summary>
    public static void Write(
        WireWriter writer,
        JsonElement record,
        WireLayout layout,
        IWireLayoutSource parts)
    {
        if (record.ValueKind != JsonValueKind.Object)
        {
            throw WireFormat.Error("a record is a JSON object");
        }

        List<JsonProperty>? extras = null;
        var field = new WireWriter(64);
        foreach (var member in record.EnumerateObject())
        {
            // A member whose name has no declared field, or whose value does not fit its declared
            // kind, goes to the extras envelope instead of failing the write.
            var declared = layout.FieldNamed(member.Name);
            // The scratch writer is reused across members, so it is cleared first; a rejected
            // field leaves nothing behind in the output.
            field.Reset();
            if (declared is null || !TryWriteField(field, declared, member.Value, parts))
            {
                (extras ??= []).Add(member);
                continue;
            }

            // The field is copied to the output only after TryWriteField succeeds, so a repeated
            // field that fails partway never leaves a half-written run.
            writer.WriteRaw(field.WrittenSpan);
        }

        if (extras is null)
        {
            return;
        }

        var envelope = new WireWriter(256);
        // The object tag opens the envelope; Read rejects one that starts with another byte.
        envelope.WriteByte(WireDynamic.Object);
        WireDynamic.WriteMembers(envelope, extras);
        // The extras envelope rides a reserved wire id above the field range.
        writer.WriteTag(WireLayout.ExtrasWireId, WireType.LengthDelimited);
        // With several unfit members, one envelope holds them all; Read accepts more than one
        // envelope and emits each one's members in turn.
        writer.WriteLengthPrefixed(envelope.WrittenSpan);
    }

    /// <summary>
    /// Reads tagged bytes under <paramref name="layout"/> into a JSON
    /// object. Undeclared fields are skipped; the extras envelope's
    /// members follow the declared fields.
    /// </summary>
    public static void Read(
        ReadOnlySpan<byte> bytes,
        WireLayout layout,
        IWireLayoutSource parts,
        Utf8JsonWriter json)
    {
        var reader = new WireReader(bytes);
        List<WireField> fieldOrder = [];
        Dictionary<int, List<(int at, int length, WireType type)>> fieldElements = [];
        var extraSpans = new List<(int at, int length)>();
        while (!reader.End)
        {
            var (id, type) = reader.ReadTag();
            var start = reader.Position;
            // The reserved id is checked before the layout lookup, so a layout field that claims
            // the same id cannot take the extras.
            if (id == WireLayout.ExtrasWireId)
            {
                if (type != WireType.LengthDelimited)
                {
                    throw WireFormat.Error("extras are length-delimited");
                }

                var span = reader.ReadLengthPrefixed();
                // Only offsets are kept here; the envelopes are decoded after every declared field
                // so their members come last in the object.
                extraSpans.Add((reader.Position - span.Length, span.Length));
            }
            else
            {
                var declared = layout.FieldWithId(id);
                // Every element is skipped whether or not it is kept, so the reader always
                // advances past undeclared or mistyped fields.
                reader.Skip(type);
                if (declared is not null && Accepts(declared, type))
                {
                    if (!fieldElements.TryGetValue(id, out var elements))
                    {
                        fieldElements[id] = elements = [];
                        // Properties come out in the order each field first appears on the wire,
                        // not in layout order.
                        fieldOrder.Add(declared);
                    }

                    // The stored span starts after the tag and covers the whole element, including
                    // any length prefix, so ReadElement can read it as a fresh stream.
                    elements.Add((start, reader.Position - start, type));
                }
            }
        }

        json.WriteStartObject();
        foreach (var field in fieldOrder)
        {
            json.WritePropertyName(field.Name);
            var elements = fieldElements[field.WireId];
            if (!field.Many)
            {
                // For a single field repeated on the wire, the last occurrence wins.
                var (at, length, _) = elements[^1];
                var element = new WireReader(bytes.Slice(at, length));
                ReadElement(ref element, field, parts, json);
            }
            else
            {
                json.WriteStartArray();
                foreach (var (at, length, type) in elements)
                {
                    var body = new WireReader(bytes.Slice(at, length));
                    // A packable field may arrive packed or one element per tag; both forms are
                    // accepted and appended to the same array.
                    if (Packable(field.Kind) && type == WireType.LengthDelimited)
                    {
                        var packed = new WireReader(body.ReadLengthPrefixed());
                        while (!packed.End)
                        {
                            ReadElement(ref packed, field, parts, json);
                        }
                    }
                    else
                    {
                        ReadElement(ref body, field, parts, json);
                    }
                }

                json.WriteEndArray();
            }
        }

        foreach (var (at, length) in extraSpans)
        {
            var envelope = new WireReader(bytes.Slice(at, length));
            if (envelope.ReadByte() != WireDynamic.Object)
            {
                throw WireFormat.Error("extras are an object");
            }

            WireDynamic.ReadMembers(ref envelope, json);
        }

        json.WriteEndObject();
    }

    /// <summary>True when a repeated field of this kind packs into one length-delimited run.</summary>
    public static bool Packable(WireKind kind) =>
        kind is WireKind.Integer or WireKind.Number or WireKind.Boolean;

    /// <summary>
    /// A repeated field also accepts length-delimited elements, which covers the packed form of
    /// scalar kinds.
    /// </summary>
    private static bool Accepts(WireField field, WireType type) =>
        type == field.ScalarType
        || (field.Many && type == WireType.LengthDelimited);

    private static bool TryWriteField(
        WireWriter writer, WireField field, JsonElement value, IWireLayoutSource parts)
    {
        if (!field.Many)
        {
            if (!Fits(field, value, parts))
            {
                return false;
            }

            writer.WriteTag(field.WireId, field.ScalarType);
            WriteElement(writer, field, value, parts);
            return true;
        }

        // An empty or non-array value goes to the extras, so an empty list still round-trips
        // through the dynamic form.
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() == 0)
        {
            return false;
        }

        // Every element is checked before any byte is written, so one unfit element sends the
        // whole array to the extras.
        foreach (var element in value.EnumerateArray())
        {
            if (!Fits(field, element, parts))
            {
                return false;
            }
        }

        // Integers, doubles and booleans share one tag and length; for example three integers cost
        // one tag and one length instead of three tags.
        if (Packable(field.Kind))
        {
            var packed = new WireWriter(256);
            foreach (var element in value.EnumerateArray())
            {
                WriteElement(packed, field, element, parts);
            }

            writer.WriteTag(field.WireId, WireType.LengthDelimited);
            writer.WriteLengthPrefixed(packed.WrittenSpan);
            return true;
        }

        foreach (var element in value.EnumerateArray())
        {
            // Non-packable elements each get their own tag, and Read appends every one of them to
            // the field's array.
            writer.WriteTag(field.WireId, WireType.LengthDelimited);
            WriteElement(writer, field, element, parts);
        }

        return true;
    }

    /// <summary>
    /// True when the value has a place in the wire type.
    /// </summary>
    private static bool Fits(WireField field, JsonElement value, IWireLayoutSource parts) =>
        field.Kind switch
        {
            WireKind.Integer => value.ValueKind == JsonValueKind.Number
                && value.TryGetInt64(out _),
            WireKind.Number => value.ValueKind == JsonValueKind.Number
                && WireDynamic.TryLosslessDouble(value, out _),
            WireKind.Boolean =>
                value.ValueKind is JsonValueKind.True or JsonValueKind.False,
            WireKind.String => value.ValueKind == JsonValueKind.String,
            WireKind.Json => value.ValueKind != JsonValueKind.Undefined,
            WireKind.Record => value.ValueKind == JsonValueKind.Object
                && parts.Part(field.Part!) is not null,
            _ => false,
        };

    private static void WriteElement(
        WireWriter writer, WireField field, JsonElement value, IWireLayoutSource parts)
    {
        switch (field.Kind)
        {
            case WireKind.Integer:
                // Signed zigzag, so a negative value frames as compactly as a positive one.
                writer.WriteSignedVarint(value.GetInt64());
                break;
            case WireKind.Number:
                writer.WriteDouble(value.GetDouble());
                break;
            case WireKind.Boolean:
                writer.WriteVarint(value.ValueKind == JsonValueKind.True ? 1UL : 0UL);
                break;
            case WireKind.String:
                // Fits has already confirmed a string value, so GetString does not return null
                // here.
                writer.WriteString(value.GetString()!);
                break;
            case WireKind.Json:
                // A nested value is encoded into its own buffer first because its length prefix
                // must be written before its bytes.
                var asJson = new WireWriter(256);
                WireDynamic.Write(asJson, value);
                writer.WriteLengthPrefixed(asJson.WrittenSpan);
                break;
            case WireKind.Record:
                var nested = new WireWriter(256);
                Write(nested, value, parts.Part(field.Part!)!, parts);
                writer.WriteLengthPrefixed(nested.WrittenSpan);
                break;
        }
    }

    private static void ReadElement(
        ref WireReader reader, WireField field, IWireLayoutSource parts, Utf8JsonWriter json)
    {
        switch (field.Kind)
        {
            case WireKind.Integer:
                json.WriteNumberValue(reader.ReadSignedVarint());
                break;
            case WireKind.Number:
                json.WriteNumberValue(reader.ReadDouble());
                break;
            case WireKind.Boolean:
                json.WriteBooleanValue(reader.ReadVarint() != 0);
                break;
            case WireKind.String:
                json.WriteStringValue(reader.ReadLengthPrefixed());
                break;
            case WireKind.Json:
                var dynamic = new WireReader(reader.ReadLengthPrefixed());
                WireDynamic.Read(ref dynamic, json);
                break;
            case WireKind.Record:
                // A layout that exists on write but not on read is an error here, not a silent
                // skip.
                var part = parts.Part(field.Part!)
                    ?? throw WireFormat.Error($"part '{field.Part}' has no layout");
                Read(reader.ReadLengthPrefixed(), part, parts, json);
                break;
        }
    }
}

/// <summary>
/// A world frame's header, read apart from the body so a consumer keyed
/// on the frame type learns the type without decoding the body.
/// </summary>
public readonly record struct WorldFrameHeader(byte Channel, string Type, long Seq, int BodyLength);

/// <summary>
/// World frame framing — how service world frames (<c>type</c> + a body
/// that travels) sit inside a binary WebSocket message, and the codec
/// that turns them into spec-shaped JSON.
/// </summary>
public static class WorldFrames
{
    /// <summary>The version byte every world frame carries.</summary>
    public const byte ProtocolVersion = 2;

    /// <summary>
    /// The platform feature marker a deployment announces once the
    /// world layouts behind its kinds are loaded.
    /// </summary>
    public const string Feature = "world_binary_v2";

    /// <summary>Channel byte: the reliable stream.</summary>
    public const byte ReliableChannel = 0;

    /// <summary>Channel byte: the connection's latest unreliable
    /// datagram path.</summary>
    public const byte UnreliableChannel = 1;

    /// <summary>The state sample frame type.</summary>
    public const string StateSample = "state_sample";

    /// <summary>The world layout frame type.</summary>
    public const string WorldLayout = "world_layout";

    /// <summary>The datagram bind frame type.</summary>
    public const string DatagramBind = "datagram_bind";

    /// <summary>The world open frame type.</summary>
    public const string WorldOpen = "world_open";

    // Entity tag byte values.
    private const byte NoEntity = 0;
    /// <summary>
    /// These tag bytes are part of the wire format; DecodeToJson switches on the same values.
    /// </summary>
    private const byte EntityByName = 1;
    private const byte EntityByNumber = 2;

    // The frame kinds in id order (wire type id = declaration order).
    private static readonly string[] Kinds =
    [
        "data_write",
        "data_write_result",
        "authority_context_request",
        "authority_context",
        "authority_status_request",
        "authority_status",
        "subscribe_data",
        "subscribe_data_ack",
        "unsubscribe_data",
        "data_update",
        "data_changes",
        "data_changes_result",
        "data_query",
        "data_result",
        "frame_too_large",

        // Wire type ids 16-19:
        "state_sample",
        "world_layout",
        "datagram_bind",
        "world_open",
    ];

    /// <summary>
    /// The world header key table. Order is the id: append only.
    /// </summary>
    public static readonly WireKeyTable Keys = new(
    [
        "request_id",
        "project_id",
        "client_key",
        "id",
        "op",
        "data",
        "authority",
        "acting_player",
        "version",
        "key_path",
        "row_deletes",
        "epoch",
        "through",
        "error",
        "error_code",
        "after",
        "cursor",
        "full",
        "rows",
        "found",
        "max_bytes",
        "retry_session",
        "operation_id",
        "expected_revision",
        "operation",
        "outcome",
        "revision",
        "deleted",
        "rejection",
        "detail",
        "errors",
        "known",
        "enabled",
        "capability",
        "retry_window_ms",
        "reason",
        "filter",
        "before",
        "cutoff_revision",
        "count",
        "field",
        "value",
        "record_id",
        "seq",
        "layouts",
        "entities",
        "parts",
        "fields",
        "name",
        "wire_id",
        "kind",
        "many",
        "part",
        "entity",
        "type",
        "message",
        "session_id",
        "ok",
    ]);

    /// <summary>
    /// A kind's id is its position plus one, so 0 is never a valid type byte; for example
    /// "data_write" is 1 and "world_open" is 19. New kinds can only be appended without breaking
    /// ids.
    /// </summary>
    private static readonly Dictionary<string, byte> KindIds = Kinds
        .Select((name, index) => (name, id: (byte)(index + 1)))
        .ToDictionary(p => p.name, p => p.id, StringComparer.Ordinal);

    /// <summary>The frame types the binary handler recognizes.</summary>
    public static IReadOnlyCollection<string> FrameTypes => Kinds;

    /// <summary>True when <paramref name="type"/> is a world frame kind
    /// the binary codec encodes.</summary>
    public static bool IsWorldFrame(string type) =>
        type is not null && KindIds.ContainsKey(type);

    /// <summary>True when <paramref name="type"/> rides the unreliable
    /// channel — <c>state_sample</c> and <c>datagram_bind</c>. Every other
    /// world frame is reliable.</summary>
    public static bool TravelsUnreliably(string type) =>
        type == StateSample || type == DatagramBind;

    /// <summary>
    /// The <c>type</c> of a world frame by its header alone,
    /// or null when the bytes are not a well-formed world frame. No
    /// layouts needed: the header is frozen by declaration order.
    /// </summary>
    public static string? PeekType(ReadOnlySpan<byte> frame) =>
        TryReadHeader(frame, out var header) ? header.Type : null;

    /// <summary>
    /// Reads a world frame's header and its body length, without parsing
    /// the body. The body is the frame's tail (the length field makes
    /// framing self-sizing), so the body length gives its extent
    /// directly. False when the bytes are not a well-formed world frame.
    /// </summary>
    public static bool TryReadHeader(ReadOnlySpan<byte> frame, out WorldFrameHeader header)
    {
        header = default;
        // Five bytes is the smallest header: version, channel, type and two one-byte varints.
        if (frame.Length < 5 || frame[0] != ProtocolVersion)
        {
            return false;
        }

        // Truncated varints throw WireFormatException, which this method turns into false.
        try
        {
            var reader = new WireReader(frame);
            reader.ReadByte(); // version
            var channel = reader.ReadByte();
            var typeByte = reader.ReadByte();
            // The type byte is range-checked before the table lookup below, so a bad byte returns
            // false instead of going out of range.
            if (channel > UnreliableChannel || typeByte < 1 || typeByte > Kinds.Length)
            {
                return false;
            }

            var seq = (long)reader.ReadVarint();
            var bodyLength = reader.ReadVarint();
            // The body must end exactly at the end of the message; trailing or missing bytes both
            // fail.
            if ((long)bodyLength != frame.Length - reader.Position)
            {
                return false;
            }

            header = new WorldFrameHeader(channel, Kinds[typeByte - 1], seq, (int)bodyLength);
            return true;
        }
        catch (WireFormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Encodes a spec-shaped world frame into a single binary message
    /// payload. The entity's layout comes from its name; a known layout
    /// with a wire id is tagged by number, any other entity by name. A
    /// <c>data</c> object rides the entity's layout when there is one;
    /// every other member rides <see cref="Keys"/> and the dynamic value
    /// form.
    /// </summary>
    public static byte[] Encode(
        JsonElement frame,
        IWireLayoutSource layouts,
        byte channel = ReliableChannel,
        long seq = 0)
    {
        if (frame.ValueKind != JsonValueKind.Object)
        {
            throw WireFormat.Error("a frame is a JSON object");
        }

        var type = frame.TryGetProperty("type", out var typeValue)
            && typeValue.ValueKind == JsonValueKind.String
            ? typeValue.GetString()
            : null;
        if (type is null || !KindIds.TryGetValue(type, out var typeId))
        {
            throw WireFormat.Error($"'{type}' is not a world frame");
        }

        if (channel > UnreliableChannel)
        {
            throw WireFormat.Error($"unknown channel {channel}");
        }

        var entity = frame.TryGetProperty("entity", out var entityValue)
            && entityValue.ValueKind == JsonValueKind.String
            ? entityValue.GetString()
            : null;
        var sample = type == StateSample;
        // An explicit seq argument wins; the frame's own seq is used only when the caller passed
        // 0.
        if (sample && seq == 0 && frame.TryGetProperty("seq", out var seqValue)
            && seqValue.ValueKind == JsonValueKind.Number
            && seqValue.TryGetInt64(out var framed))
        {
            seq = framed;
        }

        // The sequence is written as an unsigned varint, so a negative value is refused here.
        if (seq < 0)
        {
            throw WireFormat.Error("a frame sequence is not negative");
        }

        var body = new WireWriter(512);
        var layout = string.IsNullOrEmpty(entity) ? null : layouts.Entity(entity);
        if (string.IsNullOrEmpty(entity))
        {
            body.WriteByte(NoEntity);
        }
        else if (layout is not null && layout.WireId > 0)
        {
            body.WriteByte(EntityByNumber);
            body.WriteVarint((ulong)layout.WireId);
        }
        else
        {
            body.WriteByte(EntityByName);
            body.WriteString(entity);
        }

        // Drop what the fixed header and the tag carry; the rest rides
        // the dynamic form.
        var members = frame.EnumerateObject()
            .Where(m => m.Name is not ("type" or "entity")
                || m.Value.ValueKind != JsonValueKind.String)
            .Where(m => !sample || m.Name != "seq"
                || m.Value.ValueKind != JsonValueKind.Number)
            .ToList();
        WireDynamic.WriteMembers(
            body,
            members,
            Keys,
            records: layout is null ? null : RecordWriterFor(layout, layouts));

        // The body is built first because the header carries its length ahead of it.
        var full = new WireWriter(body.Length + 16);
        full.WriteByte(ProtocolVersion);
        full.WriteByte(channel);
        full.WriteByte(typeId);
        full.WriteVarint((ulong)seq);
        full.WriteVarint((ulong)body.Length);
        full.WriteRaw(body.WrittenSpan);
        return full.ToArray();
    }

    /// <summary>The typed-payload convenience of <see cref="Encode(JsonElement,IWireLayoutSource,byte,long)"/>.</summary>
    public static byte[] Encode<T>(
        T frame, JsonSerializerOptions options, IWireLayoutSource layouts,
        byte channel = ReliableChannel, long seq = 0) =>
        Encode(JsonSerializer.SerializeToElement(frame, options), layouts, channel, seq);

    /// <summary>
    /// Decodes a binary world frame message payload back to its
    /// spec-shaped JSON bytes. Throws <see cref="WireFormatException"/>
    /// on a malformed message, on an entity number with no layout, and on
    /// a record whose entity has no layout.
    /// </summary>
    public static byte[] DecodeToJson(ReadOnlySpan<byte> frame, IWireLayoutSource layouts) =>
        DecodeToJson(frame, layouts, out _);

    /// <summary>
    /// <see cref="DecodeToJson(ReadOnlySpan{byte},IWireLayoutSource)"/>,
    /// also returning the header read off the same pass. Throws where the
    /// header-only read (<see cref="TryReadHeader"/>) would not vouch for
    /// the bytes.
    /// </summary>
    public static byte[] DecodeToJson(
        ReadOnlySpan<byte> frame, IWireLayoutSource layouts, out WorldFrameHeader header)
    {
        if (!TryReadHeader(frame, out header))
        {
            // A wrong version gets its own message; any other header failure gets the generic one.
            throw WireFormat.Error(
                frame.Length > 0 && frame[0] != ProtocolVersion
                    ? $"unsupported world protocol version {frame[0]}"
                    : "not a world frame: the header is malformed or the body length does not match");
        }

        // The header vouches for the body: its declared length reaches
        // exactly to the end of the message, so the body is the tail.
        var reader = new WireReader(frame.Slice(frame.Length - header.BodyLength));
        var tag = reader.ReadByte();
        string entityName;
        WireLayout? layout;
        switch (tag)
        {
            case NoEntity:
                entityName = "";
                layout = null;
                break;
            case EntityByName:
                entityName = reader.ReadString();
                // An empty name decodes as no layout, matching Encode, which never looks one up
                // for an empty entity.
                layout = entityName.Length == 0 ? null : layouts.Entity(entityName);
                break;
            case EntityByNumber:
                var number = reader.ReadVarint();
                // Numbers outside the int range, or 0, are treated as having no layout instead of
                // being cast.
                layout = number > 0 && number <= int.MaxValue
                    ? layouts.EntityWithId((int)number) : null;
                entityName = layout?.Name
                    ?? throw WireFormat.Error(
                        $"entity number {number} has no layout on this connection");
                break;
            default:
                throw WireFormat.Error($"unknown entity form {tag}");
        }

        var buffer = new ArrayBufferWriter<byte>(frame.Length * 2 + 64);
        using (var json = new Utf8JsonWriter(buffer))
        {
            json.WriteStartObject();
            json.WriteString("type", header.Type);
            if (entityName.Length > 0)
            {
                json.WriteString("entity", entityName);
            }

            // The seq is restored from the header only for state samples, because Encode only
            // moves it there for that type.
            if (header.Type == StateSample)
            {
                json.WriteNumber("seq", header.Seq);
            }

            WireDynamic.ReadMembers(
                ref reader,
                json,
                Keys,
                records: RecordReaderFor(entityName, layout, layouts));
            json.WriteEndObject();
        }

        // The record and members must use up the body exactly; leftover bytes mean a malformed
        // frame.
        if (!reader.End)
        {
            throw WireFormat.Error("bytes left after the frame");
        }

        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>The decoded frame as a parsed <see cref="JsonDocument"/>.</summary>
    public static JsonDocument Decode(ReadOnlySpan<byte> frame, IWireLayoutSource layouts) =>
        JsonDocument.Parse(DecodeToJson(frame, layouts));

    // The record hook: a "data" member rides the entity's layout's
    // record codec.
    private static WireDynamic.RecordWriter RecordWriterFor(
        WireLayout layout, IWireLayoutSource layouts) =>
        (key, value, writer) =>
        {
            if (key != "data")
            {
                return false;
            }

            WireRecord.Write(writer, value, layout, layouts);
            return true;
        };

    private static WireDynamic.RecordReader RecordReaderFor(
        string entity, WireLayout? layout, IWireLayoutSource layouts) =>
        (bytes, json) =>
        {
            // The check runs only when a record is actually met, so a frame without data decodes
            // without a layout.
            if (layout is null)
            {
                throw WireFormat.Error($"'{entity}' has no layout on this connection");
            }

            WireRecord.Read(bytes, layout, layouts, json);
        };
}

/// <summary>
/// The connection's binary world-frame state: its layouts and whether
/// binary frames are on. <see cref="Reset"/> on close.
/// </summary>
public static class WorldWire
{
    /// <summary>
    /// Volatile so a flag or layout set on one thread is seen by readers on another; the two fields
    /// are still written separately.
    /// </summary>
    private static volatile WireLayoutSet? _layouts;
    private static volatile bool _enabled;

    /// <summary>True while the connection speaks binary.</summary>
    public static bool Enabled => _enabled;

    /// <summary>The connection's layouts, or null while text or not yet read.</summary>
    public static WireLayoutSet? Layouts => _layouts;

    /// <summary>
    /// Stores the connection's layouts and enables the binary path.
    /// </summary>
    public static void UseLayouts(WireLayoutSet layouts)
    {
        // Layouts are stored before the flag, so a reader that sees the flag set after this call
        // also sees these layouts.
        _layouts = layouts;
        _enabled = true;
    }

    /// <summary>
    /// Enables the binary path without layouts; entities with no layout
    /// ride the dynamic form.
    /// </summary>
    public static void UseBinaryFrames() => _enabled = true;

    /// <summary>Drop back to text (connection closed).</summary>
    public static void Reset()
    {
        _layouts = null;
        _enabled = false;
    }
}
