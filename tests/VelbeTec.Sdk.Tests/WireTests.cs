/*
 * Exercises the binary wire format from the bottom up: varint, fixed and length-prefixed
 * primitives in WireWriter and WireReader, schema-less JSON values in WireDynamic, layout-driven
 * records in WireRecord, and the layout definitions that drive them. Records are written from a
 * JsonElement under an entity layout, with nested parts looked up in a WireLayoutSet, and read
 * back into a Utf8JsonWriter. Members that don't fit the layout travel in an extras envelope under
 * a reserved field id. The Ship and Engine layouts defined here are shared with the world-frame
 * tests.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;
using VelbeTec.Sdk.Wire;

namespace VelbeTec.Sdk.Tests;

public class WireTests
{
    /// <summary>
    /// A part layout with no wire id, referenced by Ship's record fields.
    /// </summary>
    internal static readonly WireLayout Engine = new("engine", [new WireField(1, "power", WireKind.Integer)]);

    /// <summary>
    /// Covers every kind, singly and repeated, under wire id 3; the field numbers are the tag
    /// numbers seen in the hand-built bytes below.
    /// </summary>
    internal static readonly WireLayout Ship = new("ship",
    [
        new WireField(1, "hp", WireKind.Integer),
        new WireField(2, "speed", WireKind.Number),
        new WireField(3, "alive", WireKind.Boolean),
        new WireField(4, "name", WireKind.String),
        new WireField(5, "meta", WireKind.Json),
        new WireField(6, "engine", WireKind.Record, Part: "engine"),
        new WireField(7, "scores", WireKind.Integer, Many: true),
        new WireField(8, "tags", WireKind.String, Many: true),
        new WireField(9, "engines", WireKind.Record, Many: true, Part: "engine"),
    ], wireId: 3);

    /// <summary>
    /// Ship is registered as an entity and Engine as a part; the two are looked up separately.
    /// </summary>
    internal static readonly WireLayoutSet Layouts = new([Ship], [Engine]);

    private static byte[] WriteRecord(string json, WireLayout? layout = null)
    {
        var writer = new WireWriter();
        WireRecord.Write(writer, JsonDocument.Parse(json).RootElement, layout ?? Ship, Layouts);
        return writer.ToArray();
    }

    private static string ReadRecord(ReadOnlySpan<byte> bytes, IWireLayoutSource? parts = null)
    {
        var buffer = new ArrayBufferWriter<byte>();
        // The using block ends before the buffer is read so the JSON writer has flushed everything
        // it holds.
        using (var json = new Utf8JsonWriter(buffer))
            WireRecord.Read(bytes, Ship, parts ?? Layouts, json);
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    private static byte[] Bytes(Action<WireWriter> write)
    {
        var writer = new WireWriter();
        write(writer);
        return writer.ToArray();
    }

    [Fact]
    public void A_record_round_trips_every_kind_under_its_layout()
    {
        const string record = """{"hp":-5,"speed":1.5,"alive":true,"name":"Vega","meta":{"a":[1,"b",null]},"engine":{"power":9},"scores":[1,2,3],"tags":["a","b"],"engines":[{"power":1},{"power":2}]}""";
        // The output matches the input text exactly, member order included, because the input
        // lists members in layout order.
        Assert.Equal(record, ReadRecord(WriteRecord(record)));
    }

    [Fact]
    public void Repeated_scalars_are_packed_and_also_read_one_per_tag()
    {
        // Repeated integers are packed into one length-delimited field: tag 7<<3|2, length 3, then
        // 2, 4, 6, the signed (zigzag) encodings of 1, 2 and 3.
        Assert.Equal(new byte[] { 7 << 3 | 2, 3, 2, 4, 6 }, WriteRecord("""{"scores":[1,2,3]}"""));

        var unpacked = Bytes(w =>
        {
            w.WriteTag(7, WireType.Varint); w.WriteSignedVarint(1);
            // A single varint occurrence followed by a packed chunk holding 2 and 3 is merged into
            // one array in arrival order.
            w.WriteTag(7, WireType.LengthDelimited); w.WriteLengthPrefixed(new byte[] { 4, 6 });
        });
        Assert.Equal("""{"scores":[1,2,3]}""", ReadRecord(unpacked));
    }

    [Fact]
    public void Unfit_and_undeclared_members_ride_the_extras_envelope_after_declared_fields()
    {
        // Only name fits its field; the test expects every other member, undeclared, wrongly
        // shaped, empty, or this speed value, to travel in the extras envelope.
        const string unfit = """{"extra":5,"hp":"lots","speed":0.30000000000000004,"scores":[],"tags":["a",1],"engine":[1],"name":"Vega"}""";
        var bytes = WriteRecord(unfit);
        // The first byte is name's tag (4<<3|2), so declared fields are written before the
        // envelope even though name came last in the input.
        Assert.Equal(4 << 3 | 2, bytes[0]);
        // On read, declared fields come first and the extras follow in their original input order.
        Assert.Equal("""{"name":"Vega","extra":5,"hp":"lots","speed":0.30000000000000004,"scores":[],"tags":["a",1],"engine":[1]}""", ReadRecord(bytes));

        // Without the Engine part layout the record field can't be encoded as a record, so it goes
        // to extras and still round-trips.
        var noPartLayout = new WireLayoutSet([Ship], []);
        var writer = new WireWriter();
        WireRecord.Write(writer, JsonDocument.Parse("""{"engine":{"power":1}}""").RootElement, Ship, noPartLayout);
        Assert.Equal("""{"engine":{"power":1}}""", ReadRecord(writer.ToArray(), noPartLayout));
        // A non-object root can't be written as a record and throws.
        Assert.Throws<WireFormatException>(() => WriteRecord("[1]"));
    }

    [Fact]
    public void The_last_occurrence_wins_and_unknown_or_mistyped_fields_are_skipped()
    {
        var bytes = Bytes(w =>
        {
            // Field 1 appears twice, an unknown field 99 sits between, and field 4 (a string)
            // arrives as a varint; only the last hp survives and the other two are skipped without
            // error.
            w.WriteTag(1, WireType.Varint); w.WriteSignedVarint(1);
            w.WriteTag(99, WireType.LengthDelimited); w.WriteString("unknown");
            w.WriteTag(4, WireType.Varint); w.WriteVarint(5);
            w.WriteTag(1, WireType.Varint); w.WriteSignedVarint(2);
        });
        Assert.Equal("""{"hp":2}""", ReadRecord(bytes));
    }

    [Fact]
    public void Reading_fails_on_a_part_with_no_layout_and_on_a_malformed_envelope()
    {
        var withPart = WriteRecord("""{"engine":{"power":9}}""");
        // A part present in the bytes needs its layout at read time; unlike writing, there is no
        // fallback.
        var ex = Assert.Throws<WireFormatException>(() => ReadRecord(withPart, new WireLayoutSet([Ship], [])));
        Assert.Contains("part 'engine' has no layout", ex.Message);

        // The extras id must be length-delimited; a varint there is rejected, unlike the mistyped
        // field skipped above.
        var varintExtras = Bytes(w => { w.WriteTag(WireLayout.ExtrasWireId, WireType.Varint); w.WriteVarint(1); });
        Assert.Throws<WireFormatException>(() => ReadRecord(varintExtras));
        // A length-delimited extras payload whose content isn't an acceptable envelope is rejected
        // too.
        var arrayExtras = Bytes(w => { w.WriteTag(WireLayout.ExtrasWireId, WireType.LengthDelimited); w.WriteLengthPrefixed(new byte[] { 6, 0 }); });
        Assert.Throws<WireFormatException>(() => ReadRecord(arrayExtras));
    }

    private static byte[] WriteDynamic(string json, WireKeyTable? keys = null) =>
        Bytes(w => WireDynamic.Write(w, JsonDocument.Parse(json).RootElement, keys));

    private static string ReadDynamic(ReadOnlySpan<byte> bytes, WireKeyTable? keys = null, WireDynamic.RecordReader? records = null)
    {
        var buffer = new ArrayBufferWriter<byte>();
        using (var json = new Utf8JsonWriter(buffer))
        {
            var reader = new WireReader(bytes);
            WireDynamic.Read(ref reader, json, keys, records);
            // A single value must consume the whole input, so trailing bytes would fail this
            // check.
            Assert.True(reader.End);
        }
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    [Fact]
    public void Dynamic_json_round_trips_with_and_without_a_key_table()
    {
        // Covers every JSON kind, including 1e400, too large for a double, and
        // 0.30000000000000004; both must come back as the same text.
        const string value = """{"i":5,"neg":-3,"d":0.5,"lit":0.30000000000000004,"big":1e400,"s":"x","n":null,"t":true,"f":false,"arr":[1,[2]],"obj":{"i":"v"}}""";
        // Ids follow table order starting at 1; IdOf gives 0 for names not in the table.
        var keys = new WireKeyTable(["i", "obj"]);
        Assert.Equal(value, ReadDynamic(WriteDynamic(value)));
        Assert.Equal(value, ReadDynamic(WriteDynamic(value, keys), keys));

        // With the table, key i is sent as id 1, and the integer 1 is stored as signed varint 2.
        Assert.Equal(new byte[] { WireDynamic.Object, 1, 1, WireDynamic.Integer, 2 }, WriteDynamic("""{"i":1}""", keys));
        // Without a table, the key id is 0, followed by a length-prefixed name: length 1, then the
        // byte for i.
        Assert.Equal(new byte[] { WireDynamic.Object, 1, 0, 1, (byte)'i', WireDynamic.Integer, 2 }, WriteDynamic("""{"i":1}"""));
        Assert.Equal(WireDynamic.Double, WriteDynamic("0.5")[0]);
        // Numbers travel either as a double (0.5) or as their literal text, here 1e40 as length 4
        // followed by its four characters.
        Assert.Equal(new byte[] { WireDynamic.NumberLiteral, 4, (byte)'1', (byte)'e', (byte)'4', (byte)'0' }, WriteDynamic("1e40"));
    }

    [Fact]
    public void Object_members_become_records_when_the_record_writer_accepts_them()
    {
        var members = JsonDocument.Parse("""{"rec":{"a":1},"other":{"b":2}}""").RootElement.EnumerateObject().ToList();
        // The callback writes a record for a member and returns whether it accepted it; for other
        // it writes partial bytes yet returns false, and the output below shows those bytes are
        // dropped and the member is written as a plain dynamic value.
        var bytes = Bytes(w => WireDynamic.WriteMembers(w, members, null, (key, value, writer) =>
        {
            writer.WriteString(key == "rec" ? value.GetRawText() : "partial");
            return key == "rec";
        }));
        var reader = new WireReader(bytes);
        var buffer = new ArrayBufferWriter<byte>();
        using (var json = new Utf8JsonWriter(buffer))
        {
            json.WriteStartObject();
            // The read callback receives the bytes of each record and writes its JSON; here the
            // record is a single string holding raw JSON.
            WireDynamic.ReadMembers(ref reader, json, null, (record, j) =>
            {
                var inner = new WireReader(record);
                j.WriteRawValue(inner.ReadString());
            });
            json.WriteEndObject();
        }
        Assert.Equal("""{"rec":{"a":1},"other":{"b":2}}""", Encoding.UTF8.GetString(buffer.WrittenSpan));

        var recordTag = Bytes(w => { w.WriteByte(WireDynamic.Record); w.WriteLengthPrefixed(new byte[] { 1 }); });
        // A record marker with no record reader supplied can't be decoded and throws.
        Assert.Throws<WireFormatException>(() => ReadDynamic(recordTag));
    }

    [Fact]
    public void Malformed_dynamic_values_fail_and_a_repeated_table_key_is_refused()
    {
        // An object of one member whose key id 3 lies beyond a one-entry table.
        var unknownKey = Bytes(w => { w.WriteByte(WireDynamic.Object); w.WriteVarint(1); w.WriteVarint(3); w.WriteByte(WireDynamic.Null); });
        Assert.Contains("unknown key id 3", Assert.Throws<WireFormatException>(() => ReadDynamic(unknownKey, new WireKeyTable(["a"]))).Message);
        // Byte 10 is not a known value kind.
        Assert.Contains("unknown value kind", Assert.Throws<WireFormatException>(() => ReadDynamic(new byte[] { 10 })).Message);
        // A claimed count of 1,000,001 is refused as out of range even though no elements follow.
        var huge = Bytes(w => { w.WriteByte(WireDynamic.Array); w.WriteVarint(1_000_001); });
        Assert.Contains("count out of range", Assert.Throws<WireFormatException>(() => ReadDynamic(huge)).Message);
        // Duplicate names in a key table are refused at construction.
        Assert.Throws<ArgumentException>(() => new WireKeyTable(["a", "b", "a"]));
        // Lookups are case-sensitive, and id 0 has no name.
        Assert.Equal((0, null), (new WireKeyTable(["a"]).IdOf("A"), new WireKeyTable(["a"]).NameOf(0)));
    }

    [Fact]
    public void Writer_and_reader_primitives()
    {
        var bytes = Bytes(w =>
        {
            w.WriteVarint(300);
            w.WriteVarint(ulong.MaxValue);
            w.WriteSignedVarint(-1);
            w.WriteSignedVarint(long.MinValue);
            w.WriteDouble(-2.25);
            w.WriteString("hé");
            w.WriteTag(1, WireType.LengthDelimited);
        });
        // 300 encodes as 0xAC 0x02: the low seven bits 0x2C with the continuation bit set, then 2.
        Assert.Equal(new byte[] { 0xAC, 0x02 }, bytes[..2]);
        // ulong.MaxValue takes ten bytes (positions 2 to 11), so byte 12 holds -1 in signed form,
        // which is 1.
        Assert.Equal(1, bytes[12]);
        // The string has length 3 because é takes two UTF-8 bytes, and the final tag 1<<3|2 is
        // 0x0A.
        Assert.Equal(new byte[] { 3, (byte)'h', 0xC3, 0xA9, 0x0A }, bytes[^5..]);

        var reader = new WireReader(bytes);
        Assert.Equal(300UL, reader.ReadVarint());
        Assert.Equal(ulong.MaxValue, reader.ReadVarint());
        Assert.Equal(-1L, reader.ReadSignedVarint());
        Assert.Equal(long.MinValue, reader.ReadSignedVarint());
        Assert.Equal(-2.25, reader.ReadDouble());
        Assert.Equal("hé", reader.ReadString());
        Assert.Equal((1, WireType.LengthDelimited), reader.ReadTag());
        Assert.True(reader.End);

        var writer = new WireWriter();
        writer.WriteByte(9);
        // Reset empties the writer so it can be reused.
        writer.Reset();
        Assert.Equal(0, writer.Length);
    }

    [Fact]
    public void Skip_passes_each_wire_type_and_truncated_input_fails()
    {
        var bytes = Bytes(w =>
        {
            w.WriteVarint(300); w.WriteDouble(1); w.WriteRaw(new byte[4]); w.WriteLengthPrefixed(new byte[3]); w.WriteByte(7);
        });
        var reader = new WireReader(bytes);
        reader.Skip(WireType.Varint);
        reader.Skip(WireType.Fixed64);
        reader.Skip(WireType.Fixed32);
        reader.Skip(WireType.LengthDelimited);
        // The skipped sizes add up to 18: a two-byte varint, eight fixed bytes, four fixed bytes,
        // and a one-byte length with three bytes of data.
        Assert.Equal((18, (byte)7), (reader.Position, reader.ReadByte()));

        // An empty input, a lone continuation byte, eleven continuation bytes, a seven-byte double
        // and lengths beyond the data all fail with WireFormatException.
        Assert.Throws<WireFormatException>(() => new WireReader([]).ReadByte());
        Assert.Throws<WireFormatException>(() => new WireReader([0x80]).ReadVarint());
        Assert.Throws<WireFormatException>(() => new WireReader(Enumerable.Repeat((byte)0x80, 11).ToArray()).ReadVarint());
        Assert.Throws<WireFormatException>(() => new WireReader(new byte[7]).ReadDouble());
        Assert.Throws<WireFormatException>(() => new WireReader([5, 1, 2]).ReadLengthPrefixed());
        Assert.Throws<WireFormatException>(() => new WireReader(Bytes(w => w.WriteVarint(1UL << 40))).ReadLengthPrefixed());
        // Wire type 3 is not accepted, either in a tag or by Skip.
        Assert.Throws<WireFormatException>(() => new WireReader([1 << 3 | 3]).ReadTag());
        Assert.Throws<WireFormatException>(() => new WireReader([0]).Skip((WireType)3));
    }

    [Fact]
    public void Layouts_refuse_bad_ids_partless_records_and_repeats()
    {
        // Field id 0 and the reserved extras id are refused, a record field must name its part,
        // and names and ids must be unique within a layout.
        Assert.Throws<ArgumentException>(() => new WireLayout("x", [new WireField(0, "a", WireKind.Integer)]));
        Assert.Throws<ArgumentException>(() => new WireLayout("x", [new WireField(WireLayout.ExtrasWireId, "a", WireKind.Integer)]));
        Assert.Throws<ArgumentException>(() => new WireLayout("x", [new WireField(1, "a", WireKind.Record)]));
        Assert.Throws<ArgumentException>(() => new WireLayout("x", [new WireField(1, "a", WireKind.Integer), new WireField(2, "a", WireKind.String)]));
        Assert.Throws<ArgumentException>(() => new WireLayout("x", [new WireField(1, "a", WireKind.Integer), new WireField(1, "b", WireKind.String)]));
        // Entity wire ids must be unique across a set, but 0 may repeat.
        Assert.Throws<ArgumentException>(() => new WireLayoutSet([new WireLayout("a", [], 1), new WireLayout("b", [], 1)], []));
        Assert.Equal(2, new WireLayoutSet([new WireLayout("a", [], 0), new WireLayout("b", [], 0)], []).Entities.Count);
    }

    [Fact]
    public void A_layout_set_looks_up_round_trips_through_json_and_overlays()
    {
        Assert.Same(Ship, Layouts.Entity("ship"));
        Assert.Same(Ship, Layouts.EntityWithId(3));
        Assert.Same(Engine, Layouts.Part("engine"));
        // Parts are not found through entity lookups, and id 0 finds no entity.
        Assert.Null(Layouts.Entity("engine"));
        Assert.Null(Layouts.EntityWithId(0));

        var buffer = new ArrayBufferWriter<byte>();
        using (var json = new Utf8JsonWriter(buffer))
            Layouts.WriteJson(json);
        // The set round-trips through its JSON form, fields and part ids included.
        var copy = WireLayoutSet.FromJson(JsonDocument.Parse(buffer.WrittenMemory).RootElement);
        Assert.Equal(Ship.Fields, copy.EntityWithId(3)!.Fields);
        Assert.Equal(("engine", 0), (copy.Part("engine")!.Name, copy.Part("engine")!.WireId));
        // An empty object gives an empty set, while a non-object root or a part without a name is
        // rejected.
        Assert.Empty(WireLayoutSet.FromJson(JsonDocument.Parse("{}").RootElement).Entities);
        Assert.Throws<WireFormatException>(() => WireLayoutSet.FromJson(JsonDocument.Parse("[]").RootElement));
        Assert.Throws<WireFormatException>(() => WireLayoutSet.FromJson(JsonDocument.Parse("""{"parts":[{"fields":[]}]}""").RootElement));

        var other = new WireLayout("ship", [], 3);
        // The overlay consults its first set before the second: ship resolves to the empty
        // replacement by name and by id, while the engine part comes from the base set.
        var overlay = new WireLayoutOverlay(new WireLayoutSet([other], []), Layouts);
        Assert.Same(other, overlay.Entity("ship"));
        Assert.Same(other, overlay.EntityWithId(3));
        Assert.Same(Engine, overlay.Part("engine"));
    }

    [Fact]
    public void Kinds_are_named_parsed_and_mapped_from_schema_types()
    {
        foreach (var kind in Enum.GetValues<WireKind>())
            Assert.Equal(kind, WireLayoutSet.ParseKind(WireLayoutSet.KindName(kind)));
        Assert.Throws<WireFormatException>(() => WireLayoutSet.ParseKind("decimal"));
        Assert.Throws<ArgumentOutOfRangeException>(() => WireLayoutSet.KindName((WireKind)42));
        // Schema types map more loosely than ParseKind: decimal becomes Number, inclusion becomes
        // Record, and date becomes String.
        Assert.Equal(
            [WireKind.Integer, WireKind.Number, WireKind.Number, WireKind.Boolean, WireKind.Json, WireKind.Record, WireKind.String],
            new[] { "integer", "number", "decimal", "boolean", "json", "inclusion", "date" }.Select(WireLayoutSet.KindOfSchemaType));
    }
}
