namespace VelbeTec.Sdk.Wire;

/// <summary>Logical Wire value category for game-server code.</summary>
public enum WireKind
{
    /// <summary>Integer Wire value.</summary>
    Integer,

    /// <summary>Decimal number Wire value.</summary>
    Number,

    /// <summary>Boolean Wire value.</summary>
    Boolean,

    /// <summary>UTF-8 string Wire value.</summary>
    String,

    /// <summary>JSON object or array Wire value.</summary>
    Json,

    /// <summary>Nested protobuf record Wire value.</summary>
    Record,
}
