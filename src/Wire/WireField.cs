namespace VelbeTec.Sdk.Wire;

/// <summary>
/// One member of a wire layout: an entity or part field, identified on the wire by its wire id.
/// The name is used for lookups and diagnostics. A many-valued member is length-delimited.
/// </summary>
public sealed record WireField(int WireId, string Name, WireKind Kind, bool Many = false, string? Part = null)
{
    /// <summary>The tag the member's single value takes (the element tag when Many).</summary>
    public WireType ScalarType => Kind switch
    {
        WireKind.Integer or WireKind.Boolean => WireType.Varint,
        WireKind.Number => WireType.Fixed64,
        _ => WireType.LengthDelimited,
    };

    /// <summary>The tag the member's value carries in a layout: the scalar tag, or the
    /// length-delimited tag for a many-valued member.</summary>
    public WireType TagType => Many ? WireType.LengthDelimited : ScalarType;
}

/// <summary>
/// An ordered field set for an entity or an embedded part. An entity has a wire id; a part
/// has wire id 0.
/// </summary>
public sealed class WireLayout
{
    /// <summary>
    /// The wire id reserved for the extras bag; field ids must lie below it.
    /// </summary>
    public const int ExtrasWireId = (1 << 29) - 1;

    private readonly Dictionary<string, WireField> _byName;
    private readonly Dictionary<int, WireField> _byId;

    public WireLayout(string name, IEnumerable<WireField> fields, int wireId = 0)
    {
        Name = name;
        WireId = wireId;
        Fields = [.. fields];
        _byName = new Dictionary<string, WireField>(StringComparer.Ordinal);
        _byId = [];
        foreach (var field in Fields)
        {
            // Id 0 is never a field id, and the top id stays reserved for the extras bag, so the
            // allowed range is 1 to 2^29 - 2.
            if (field.WireId <= 0 || field.WireId >= ExtrasWireId)
                throw new ArgumentException($"field '{field.Name}' of '{name}' has wire id {field.WireId}; ids run from 1 to {ExtrasWireId - 1}");
            // A record field must name the part whose layout encodes it.
            if (field.Kind == WireKind.Record && string.IsNullOrEmpty(field.Part))
                throw new ArgumentException($"record field '{field.Name}' of '{name}' names no part");
            // Names and wire ids must each be unique, because both serve as lookup keys and a
            // duplicate could not resolve.
            if (!_byName.TryAdd(field.Name, field))
                throw new ArgumentException($"field name '{field.Name}' appears twice in '{name}'");
            if (!_byId.TryAdd(field.WireId, field))
                throw new ArgumentException($"wire id {field.WireId} appears twice in '{name}'");
        }
    }

    /// <summary>The entity or part this layout encodes.</summary>
    public string Name { get; }

    /// <summary>The entity's wire id, or 0 for a part.</summary>
    public int WireId { get; }

    /// <summary>The layout's fields, in the order they were given.</summary>
    public IReadOnlyList<WireField> Fields { get; }

    /// <summary>The field by name; null if absent.</summary>
    public WireField? FieldNamed(string name) => _byName.GetValueOrDefault(name);

    /// <summary>The field by wire id; null if absent.</summary>
    public WireField? FieldWithId(int wireId) => _byId.GetValueOrDefault(wireId);
}
