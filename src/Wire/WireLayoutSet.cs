/*
 * Holds the layouts of entities and parts in separate ordinal name maps, and entities with a
 * positive wire id also in an id map, so one name can be both an entity and a part. WriteJson
 * writes a document with an "entities" array and a "parts" array, FromJson rebuilds a set from
 * that shape, and KindName and ParseKind spell kinds the same way in both directions.
 * WireLayoutOverlay puts two sources behind one lookup, with the first taking precedence.
 */
using System.Text.Json;

namespace VelbeTec.Sdk.Wire;

/// <summary>
/// The layouts of all entities and parts, looked up by name and entities also by wire id.
/// Immutable; it can be written to and rebuilt from a JSON document.
/// </summary>
public sealed class WireLayoutSet : IWireLayoutSource
{
    /// <summary>
    /// Has no layouts, so every lookup on it returns null.
    /// </summary>
    public static readonly WireLayoutSet Empty = new([], []);

    private readonly Dictionary<string, WireLayout> _entities;
    private readonly Dictionary<string, WireLayout> _parts;
    private readonly Dictionary<int, WireLayout> _entitiesById;

    public WireLayoutSet(IEnumerable<WireLayout> entities, IEnumerable<WireLayout> parts)
    {
        // ToDictionary throws ArgumentException when two entities, or two parts, share a name.
        _entities = entities.ToDictionary(l => l.Name, StringComparer.Ordinal);
        _parts = parts.ToDictionary(l => l.Name, StringComparer.Ordinal);
        _entitiesById = [];
        foreach (var entity in _entities.Values)
        {
            // An entity whose wire id is 0 or below stays out of the id map, so it can be found
            // only by name and is never checked for duplicates.
            if (entity.WireId > 0 && !_entitiesById.TryAdd(entity.WireId, entity))
                throw new ArgumentException($"entity wire id {entity.WireId} appears twice");
        }
    }

    // Maps a schema's type name to its wire kind; any other type travels as a string.
    public static WireKind KindOfSchemaType(string schemaType) => schemaType switch
    {
        "integer" => WireKind.Integer,
        "number" or "decimal" => WireKind.Number,
        "boolean" => WireKind.Boolean,
        "json" => WireKind.Json,
        "inclusion" => WireKind.Record,
        _ => WireKind.String,
    };

    public IReadOnlyCollection<WireLayout> Entities => _entities.Values;
    public IReadOnlyCollection<WireLayout> Parts => _parts.Values;

    public WireLayout? Entity(string name) => _entities.GetValueOrDefault(name);
    public WireLayout? EntityWithId(int wireId) => _entitiesById.GetValueOrDefault(wireId);
    public WireLayout? Part(string name) => _parts.GetValueOrDefault(name);

    /// <summary>A kind's name as spelled in the layout document.</summary>
    public static string KindName(WireKind kind) => kind switch
    {
        WireKind.Integer => "integer",
        WireKind.Number => "number",
        WireKind.Boolean => "boolean",
        WireKind.String => "string",
        WireKind.Json => "json",
        WireKind.Record => "record",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>A kind by its name.</summary>
    public static WireKind ParseKind(string name) => name switch
    {
        "integer" => WireKind.Integer,
        "number" => WireKind.Number,
        "boolean" => WireKind.Boolean,
        "string" => WireKind.String,
        "json" => WireKind.Json,
        "record" => WireKind.Record,
        _ => throw new WireFormatException($"unknown wire kind '{name}'"),
    };

    /// <summary>All the layouts as one JSON document.</summary>
    public void WriteJson(Utf8JsonWriter json)
    {
        json.WriteStartObject();
        // Both arrays are written even when empty.
        WriteLayouts(json, "entities", _entities.Values);
        WriteLayouts(json, "parts", _parts.Values);
        json.WriteEndObject();
    }

    /// <summary>One layout set from its document.</summary>
    public static WireLayoutSet FromJson(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
            throw new WireFormatException("a layout set is an object");
        // ReadLayouts yields lazily and the constructor enumerates it, so a malformed layout
        // throws while FromJson runs.
        return new WireLayoutSet(ReadLayouts(element, "entities"), ReadLayouts(element, "parts"));
    }

    private static void WriteLayouts(Utf8JsonWriter json, string property, IEnumerable<WireLayout> layouts)
    {
        json.WriteStartArray(property);
        foreach (var layout in layouts)
        {
            json.WriteStartObject();
            json.WriteString("name", layout.Name);
            // A missing wire_id is read back as 0, so a part keeps id 0 across a round trip.
            if (layout.WireId > 0)
                json.WriteNumber("wire_id", layout.WireId);
            json.WriteStartArray("fields");
            foreach (var field in layout.Fields)
            {
                json.WriteStartObject();
                json.WriteNumber("wire_id", field.WireId);
                json.WriteString("name", field.Name);
                json.WriteString("kind", KindName(field.Kind));
                // "many" and "part" are written only when set; the reader takes their absence as
                // false and null.
                if (field.Many)
                    json.WriteBoolean("many", true);
                if (field.Part is not null)
                    json.WriteString("part", field.Part);
                json.WriteEndObject();
            }

            json.WriteEndArray();
            json.WriteEndObject();
        }

        json.WriteEndArray();
    }

    private static IEnumerable<WireLayout> ReadLayouts(JsonElement element, string property)
    {
        // A missing or non-array property yields no layouts, so a document of {} rebuilds as an
        // empty set.
        if (!element.TryGetProperty(property, out var layouts) || layouts.ValueKind != JsonValueKind.Array)
            yield break;
        foreach (var layout in layouts.EnumerateArray())
        {
            if (!layout.TryGetProperty("name", out var name) || name.ValueKind != JsonValueKind.String)
                throw new WireFormatException("a layout names its entity or part");
            var fields = new List<WireField>();
            // A layout with no "fields" array gets no fields.
            if (layout.TryGetProperty("fields", out var fieldArray) && fieldArray.ValueKind == JsonValueKind.Array)
                foreach (var field in fieldArray.EnumerateArray())
                {
                    // A missing wire_id, name or kind makes GetProperty throw
                    // KeyNotFoundException, not WireFormatException, and a null kind becomes "",
                    // which ParseKind rejects. Id ranges, duplicates and a record without a part
                    // are checked by the WireLayout constructor below.
                    fields.Add(new WireField(
                        field.GetProperty("wire_id").GetInt32(),
                        field.GetProperty("name").GetString() ?? throw new WireFormatException("a field has a name"),
                        ParseKind(field.GetProperty("kind").GetString() ?? ""),
                        field.TryGetProperty("many", out var many) && many.ValueKind == JsonValueKind.True,
                        field.TryGetProperty("part", out var part) && part.ValueKind == JsonValueKind.String
                            ? part.GetString()
                            : null));
                }

            // The name was checked to be a JSON string above, so GetString returns non-null here.
            yield return new WireLayout(
                name.GetString()!,
                fields,
                layout.TryGetProperty("wire_id", out var wireId) && wireId.ValueKind == JsonValueKind.Number
                    ? wireId.GetInt32() : 0);
        }
    }
}

/// <summary>
/// Two sources as one: every lookup tries the first source, then the fallback.
/// </summary>
public sealed class WireLayoutOverlay(IWireLayoutSource first, IWireLayoutSource fallback) : IWireLayoutSource
{
    /// <summary>
    /// The fallback is asked only when the first source returns null, so a layout in the first
    /// source hides one of the same name or id in the fallback. For example, if both define entity
    /// "order", the first source's layout is returned.
    /// </summary>
    public WireLayout? Entity(string name) => first.Entity(name) ?? fallback.Entity(name);
    public WireLayout? EntityWithId(int wireId) => first.EntityWithId(wireId) ?? fallback.EntityWithId(wireId);
    public WireLayout? Part(string name) => first.Part(name) ?? fallback.Part(name);
}
