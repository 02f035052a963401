/*
 * Checks how world messages are framed. WorldFrames turns a JSON message into a binary frame with
 * a short header (version, channel, type code, seq, payload length) and decodes it back, using an
 * entity's layout when one is registered. An entity travels by number, by name, or not at all,
 * depending on whether it has a layout with a wire id. State samples carry their seq in the
 * header. Header peeking, the frame-type catalogue, the process-wide WorldWire switch and datagram
 * sealing with a session prefix and truncated HMAC are covered too.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VelbeTec.Sdk.Wire;

namespace VelbeTec.Sdk.Tests;

public class WorldFramesTests
{
    private static readonly WireLayout Buoy = new("buoy", [new WireField(1, "depth", WireKind.Integer)]);
    /// <summary>
    /// Buoy is an entity layout without a wire id, so it can only travel by name.
    /// </summary>
    private static readonly WireLayoutSet Layouts = new([WireTests.Ship, Buoy], [WireTests.Engine]);

    private static byte[] Encode(string json, IWireLayoutSource? layouts = null, byte channel = 0, long seq = 0) =>
        WorldFrames.Encode(JsonDocument.Parse(json).RootElement, layouts ?? Layouts, channel, seq);

    private static string Decode(byte[] frame, IWireLayoutSource? layouts = null) =>
        Encoding.UTF8.GetString(WorldFrames.DecodeToJson(frame, layouts ?? Layouts));

    private static string ErrorOf(Action action) => Assert.Throws<WireFormatException>(action).Message;

    [Fact]
    public void A_state_sample_travels_with_its_entity_by_number_its_seq_and_data_on_the_layout()
    {
        const string sample = """{"type":"state_sample","entity":"ship","seq":7,"client_key":"pk_1","id":"s1","data":{"hp":3,"engine":{"power":2}}}""";
        // Sent on the unreliable channel, which shows up as 1 in the header.
        var frame = Encode(sample, channel: WorldFrames.UnreliableChannel);

        // The bytes are version, channel 1, the type code for state_sample and seq 7; byte 4 is
        // the payload length, which is why the header reports frame.Length - 5.
        Assert.Equal(new byte[] { WorldFrames.ProtocolVersion, 1, 16, 7 }, frame[..4]);
        // The payload opens with entity form 2 and Ship's wire id 3, so the name ship is not sent.
        Assert.Equal(new byte[] { 2, 3 }, frame[5..7]);
        Assert.True(WorldFrames.TryReadHeader(frame, out var header));
        Assert.Equal(new WorldFrameHeader(1, "state_sample", 7, frame.Length - 5), header);
        Assert.Equal(sample, Decode(frame));
        // Decode returns a JsonDocument, which is disposable, hence the using.
        using var document = WorldFrames.Decode(frame, Layouts);
        Assert.Equal(3, document.RootElement.GetProperty("data").GetProperty("hp").GetInt32());
    }

    [Fact]
    public void Entities_travel_by_name_or_not_at_all_and_seq_rides_the_header_only_for_samples()
    {
        const string unknown = """{"type":"data_update","entity":"ghost","data":{"hp":1}}""";
        var byName = Encode(unknown);
        // An entity with no layout goes by name (form 1), and its data still round-trips.
        Assert.Equal(1, byName[5]);
        Assert.Equal(unknown, Decode(byName));

        const string partLayout = """{"type":"data_update","entity":"buoy","data":{"depth":-4}}""";
        Assert.Equal(partLayout, Decode(Encode(partLayout)));
        // Buoy has a layout but no number, so it travels by name with layout-encoded data, and
        // decoding needs that layout.
        Assert.Contains("'buoy' has no layout", ErrorOf(() => Decode(Encode(partLayout), WireLayoutSet.Empty)));

        var noEntity = Encode("""{"type":"data_write","seq":3,"op":"upsert"}""", seq: 5);
        // Without an entity the form byte is 0; the data_write's own seq stays in the body, and
        // the seq argument 5 does not appear.
        Assert.Equal(0, noEntity[5]);
        Assert.Equal("""{"type":"data_write","seq":3,"op":"upsert"}""", Decode(noEntity));

        var explicitSeq = Encode("""{"type":"state_sample","seq":7}""", seq: 9);
        // For a state sample, the seq argument 9 replaces the JSON's 7.
        Assert.Equal("""{"type":"state_sample","seq":9}""", Decode(explicitSeq));
    }

    [Fact]
    public void Encoding_refuses_non_frames_unknown_channels_and_negative_seqs()
    {
        Assert.Contains("is a JSON object", ErrorOf(() => Encode("[]")));
        Assert.Contains("'chat' is not a world frame", ErrorOf(() => Encode("""{"type":"chat"}""")));
        // A non-string type is reported as the empty name.
        Assert.Contains("'' is not a world frame", ErrorOf(() => Encode("""{"type":1}""")));
        Assert.Contains("unknown channel 2", ErrorOf(() => Encode("""{"type":"data_write"}""", channel: 2)));
        // A negative seq is refused whether it comes from the JSON or from the argument.
        Assert.Contains("not negative", ErrorOf(() => Encode("""{"type":"state_sample","seq":-1}""")));
        Assert.Contains("not negative", ErrorOf(() => Encode("""{"type":"data_write"}""", seq: -2)));
    }

    [Fact]
    public void Decoding_refuses_bad_versions_unknown_entity_numbers_and_leftover_bytes()
    {
        var frame = Encode("""{"type":"state_sample","entity":"ship","data":{"hp":1}}""");
        var wrongVersion = (byte[])frame.Clone();
        wrongVersion[0] = 3;
        // The hand-built frames start with version byte 2; 3 is refused, as is a truncated frame.
        Assert.Contains("unsupported world protocol version 3", ErrorOf(() => Decode(wrongVersion)));
        Assert.Contains("not a world frame", ErrorOf(() => Decode(frame[..^1])));
        Assert.Contains("entity number 3 has no layout", ErrorOf(() => Decode(frame, WireLayoutSet.Empty)));
        // The header claims three payload bytes, and decoding leaves bytes unread, so it fails.
        Assert.Contains("bytes left after the frame", ErrorOf(() => Decode([2, 0, 1, 0, 3, 0, 0, 99])));
        // Entity form 5 is outside the known forms.
        Assert.Contains("unknown entity form 5", ErrorOf(() => Decode([2, 0, 1, 0, 2, 5, 0])));
    }

    [Fact]
    public void Header_reads_are_false_on_malformed_bytes()
    {
        var frame = Encode("""{"type":"world_open"}""");
        Assert.Equal("world_open", WorldFrames.PeekType(frame));
        // In order: no length byte, version 1, channel 2, type codes 0 and 20, a length of 2 with
        // one byte present, and an unterminated seq varint.
        byte[][] malformed =
        [
            [2, 0, 1, 0],
            [1, 0, 1, 0, 0],
            [2, 2, 1, 0, 0],
            [2, 0, 0, 0, 0],
            [2, 0, 20, 0, 0],
            [2, 0, 1, 0, 2, 0],
            [2, 0, 1, 0x80, 0x80],
        ];
        foreach (var bytes in malformed)
        {
            Assert.False(WorldFrames.TryReadHeader(bytes, out _));
            // PeekType gives null for each of the inputs that TryReadHeader rejects here.
            Assert.Null(WorldFrames.PeekType(bytes));
        }
    }

    [Fact]
    public void Frame_kinds_and_their_channels()
    {
        // The catalogue holds 19 kinds; IsWorldFrame returns false for null instead of throwing.
        Assert.Equal(19, WorldFrames.FrameTypes.Count);
        Assert.True(WorldFrames.IsWorldFrame("data_changes_result"));
        Assert.False(WorldFrames.IsWorldFrame("chat"));
        Assert.False(WorldFrames.IsWorldFrame(null!));
        // StateSample and DatagramBind go unreliably, and WorldOpen does not.
        Assert.True(WorldFrames.TravelsUnreliably(WorldFrames.StateSample));
        Assert.True(WorldFrames.TravelsUnreliably(WorldFrames.DatagramBind));
        Assert.False(WorldFrames.TravelsUnreliably(WorldFrames.WorldOpen));
    }

    [Fact]
    public void The_connection_switches_to_binary_with_or_without_layouts_and_resets()
    {
        // WorldWire is static, process-wide state: UseLayouts turns binary frames on with a layout
        // set, UseBinaryFrames turns them on without one, and Reset clears both.
        WorldWire.UseLayouts(Layouts);
        Assert.Equal((true, Layouts), (WorldWire.Enabled, WorldWire.Layouts));
        WorldWire.Reset();
        Assert.Equal((false, null), (WorldWire.Enabled, WorldWire.Layouts));
        WorldWire.UseBinaryFrames();
        Assert.Equal((true, null), (WorldWire.Enabled, WorldWire.Layouts));
        // Resetting at the end restores the defaults for later code in the same process.
        WorldWire.Reset();
    }

    [Fact]
    public void A_datagram_is_the_session_the_frame_and_a_truncated_hmac_over_both()
    {
        var session = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
        var key = new byte[WorldDatagrams.KeyLength];
        key[0] = 42;
        var frame = Encode("""{"type":"datagram_bind","session_id":"s"}""", channel: 1);

        // The datagram is the 16-byte session, then the frame, then the first 16 bytes of
        // HMAC-SHA256 over session and frame.
        var datagram = WorldDatagrams.Seal(session, key, frame);
        Assert.Equal([.. session, .. frame], datagram[..^16]);
        Assert.Equal(HMACSHA256.HashData(key, session.Concat(frame).ToArray())[..16], datagram[^16..]);
        Assert.Equal(session, WorldDatagrams.SessionOf(datagram).ToArray());
        // Twenty bytes can't hold a 16-byte session and a 16-byte tag, so no session is returned.
        Assert.True(WorldDatagrams.SessionOf(datagram[..20]).IsEmpty);
        // A session shorter than 16 bytes is refused.
        Assert.Throws<ArgumentException>(() => WorldDatagrams.Seal(session[..15], key, frame));
    }
}
