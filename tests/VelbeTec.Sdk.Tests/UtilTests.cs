/*
 * Pins the utility helpers to exact expected values: seeded random numbers and names, a string
 * hash, display-name and choice normalisation, client-key and room-scope parsing, and lenient JSON
 * property reads. Each helper is called statically and on its own. The one ordering that matters
 * is the threaded seed in the random checks, where each call both reads and advances the same
 * variable.
 */
using System.Text.Json;
using VelbeTec.Sdk.Util;

namespace VelbeTec.Sdk.Tests;

public class UtilTests
{
    [Fact]
    public void Deterministic_helpers_give_the_same_values_for_the_same_seed()
    {
        Assert.Equal((12345, 1043980748), (DeterministicRandom.NextSeed(0), DeterministicRandom.NextSeed(int.MaxValue)));
        // The seed is passed by ref and advanced by each call, so the asserts below depend on
        // running in order: 0 becomes 12345, then -740551042.
        var seed = 0;
        // Next01 divides the advanced seed by int.MaxValue, giving 12345 / 2147483647.
        Assert.Equal(12345 / 2147483647f, DeterministicRandom.Next01(ref seed));
        Assert.Equal(12345, seed);
        // The fraction used here is 1406932606, which is the new seed -740551042 plus 2^31, so the
        // sign bit is dropped before scaling; the result is min + fraction * (max - min), checked
        // to four decimal places.
        Assert.Equal(10 + 1406932606 / 2147483647f * 10, DeterministicRandom.Range(ref seed, 10, 20), 4);
        Assert.Equal(-740551042, seed);

        string[] adjectives = ["Red", "Blue", "Green"], nouns = ["Fox", "Owl"];
        Assert.Equal("BlueFox33", SeededIdentity.Name(7, adjectives, nouns));
        // A negative seed still yields a name, and the optional fourth argument changes the
        // numeric suffix, here to 1.
        Assert.Equal("BlueFox1", SeededIdentity.Name(-7, adjectives, nouns, 10));
        Assert.Equal("Owl", SeededIdentity.Pick(nouns, 5));
        // Pick with 5 on two nouns returns the second entry, but a negative index is not folded
        // into range and surfaces as IndexOutOfRangeException.
        Assert.Throws<IndexOutOfRangeException>(() => SeededIdentity.Pick(nouns, -1));

        Assert.Equal((624, 19442), (StableHash.Compute("a"), StableHash.Compute("ab")));
        Assert.Equal(-1311024958, StableHash.Compute("hello world, a longer string"));
        // Empty and null input both hash to 0, so the two can't be told apart by hash.
        Assert.Equal((0, 0), (StableHash.Compute(""), StableHash.Compute(null!)));
    }

    [Fact]
    public void Display_names_choices_and_keys_are_normalized()
    {
        // The name is trimmed and then cut to the maximum length, 5 here, giving Alexa.
        Assert.Equal("Alexa", DisplayNames.NormalizeName("  Alexandria  ", "fb", 5));
        Assert.Equal("Ada", DisplayNames.NormalizeName(" Ada ", "fb"));
        // A blank name falls back to the fallback, which comes back untrimmed.
        Assert.Equal(" fb ", DisplayNames.NormalizeName(" ", " fb "));
        // With an empty fallback, the defaultName argument is used instead.
        Assert.Equal("Guest", DisplayNames.NormalizeName(null!, "", defaultName: "Guest"));

        string[] colours = ["red", "blue"];
        // Matching is case-insensitive after trimming, and the listed spelling is returned rather
        // than the input.
        Assert.Equal("red", DisplayNames.NormalizeChoice(" RED ", colours, "blue"));
        Assert.Equal("none", DisplayNames.NormalizeChoice("green", colours, "none"));
        Assert.Equal("none", DisplayNames.NormalizeChoice(" ", colours, "none"));
        // A null list of choices yields the fallback rather than throwing.
        Assert.Equal("none", DisplayNames.NormalizeChoice("red", null!, "none"));

        Assert.Equal(("k", "fb"), (DisplayNames.NormalizeKey(" k ", "fb"), DisplayNames.NormalizeKey("\t", "fb")));
    }

    [Fact]
    public void Client_keys_and_room_scopes()
    {
        // The key is the tail starting at pk_ after the room prefix; a string without one, or
        // null, gives null.
        Assert.Equal("pk_abc-2", DisplayNames.ExtractClientKey("lobby-pk_abc-2"));
        Assert.Null(DisplayNames.ExtractClientKey("lobby"));
        Assert.Null(DisplayNames.ExtractClientKey(null));

        // Only the lower-case pk_ and sk_ prefixes count as handles; upper case, blank and null
        // are rejected.
        Assert.Equal(
            [true, true, false, false, false],
            new[] { "pk_1", "sk_1", "PK_1", " ", null }.Select(DisplayNames.IsClientKeyHandle));

        // Project and trimmed room are joined with a colon, a missing room becomes default, and a
        // blank project leaves just the room.
        Assert.Equal("proj:lobby", DisplayNames.RoomScope("proj", " lobby "));
        Assert.Equal("proj:default", DisplayNames.RoomScope("proj", null));
        Assert.Equal("lobby", DisplayNames.RoomScope(" ", "lobby"));
    }

    [Fact]
    public void Json_reads_prefer_the_exact_name_and_fall_back_on_wrong_shapes()
    {
        // The object holds both Name and name so the exact-case preference can be observed, plus
        // values of the wrong shape for each reader.
        var obj = JsonDocument.Parse("""
            {"Name":"upper","name":"exact","NUM":"42","frac":3.5,"big":3000000000,"f":"1.5","bad":"x","inner":{"a":1},"INNER2":{"b":2}}
            """).RootElement;

        Assert.True(JsonRead.TryGet(obj, "name", out var exact));
        Assert.Equal("exact", exact.GetString());
        // With no exact match, the first case-insensitive match in document order (Name) is used.
        Assert.Equal("upper", JsonRead.Str(obj, "NAME"));
        Assert.False(JsonRead.TryGet(JsonDocument.Parse("[1]").RootElement, "name", out _));
        Assert.Null(JsonRead.Str(obj, "frac"));
        Assert.Null(JsonRead.Str(obj, "missing"));

        // Int accepts a numeric string under a case-insensitive name, but gives null for
        // fractions, values above int.MaxValue such as 3000000000, and non-numeric text; the third
        // argument is returned for a missing name.
        Assert.Equal(42, JsonRead.Int(obj, "num"));
        Assert.Null(JsonRead.Int(obj, "frac"));
        Assert.Null(JsonRead.Int(obj, "big"));
        Assert.Null(JsonRead.Int(obj, "bad"));
        Assert.Equal(9, JsonRead.Int(obj, "missing", 9));

        // Flt reads numbers and numeric strings alike and returns the fallback for anything else.
        Assert.Equal(3.5f, JsonRead.Flt(obj, "frac", 0));
        Assert.Equal(1.5f, JsonRead.Flt(obj, "f", 0));
        Assert.Equal(7f, JsonRead.Flt(obj, "bad", 7));
        Assert.Equal(7f, JsonRead.Flt(obj, "missing", 7));

        // Obj tries each name in turn and takes the first that holds an object: name is a string
        // and is skipped, and inner2 matches INNER2 case-insensitively before inner is reached.
        Assert.Equal(2, JsonRead.Obj(obj, "name", "inner2", "inner").GetProperty("b").GetInt32());
        Assert.Equal(JsonValueKind.Undefined, JsonRead.Obj(obj, "name", "missing").ValueKind);
        // Called on a non-object element it returns a default element whose kind is Undefined.
        Assert.Equal(JsonValueKind.Undefined, JsonRead.Obj(exact, "inner").ValueKind);
    }
}
