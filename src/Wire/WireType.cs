namespace VelbeTec.Sdk.Wire;

/// <summary>
/// Protocol Buffers wire type values used by the generated wire layout metadata.
/// </summary>
public enum WireType
{
    /// <summary>Protocol Buffers varint wire type.</summary>
    Varint = 0,

    /// <summary>Protocol Buffers 64-bit wire type.</summary>
    Fixed64 = 1,

    /// <summary>Protocol Buffers length-delimited wire type.</summary>
    LengthDelimited = 2,

    /// <summary>Protocol Buffers 32-bit wire type.</summary>
    Fixed32 = 5,
}
