namespace VelbeTec.Sdk.Wire;

/// <summary>
/// Source of versioned wire layouts for the game server.
/// </summary>
public interface IWireLayoutSource
{
    /// <summary>Returns the entity layout for <paramref name="name"/>.</summary>
    WireLayout Entity(string name);

    /// <summary>Returns the entity layout for the supplied numeric <c>wid</c>.</summary>
    WireLayout EntityWithId(int wireId);

    /// <summary>Returns the part layout for <paramref name="name"/>.</summary>
    WireLayout Part(string name);
}
