namespace VelbeTec.Sdk.Wire;

/// <summary>
/// Source of versioned wire layouts for the game server.
/// </summary>
public interface IWireLayoutSource
{
    /// <summary>Returns the entity layout for <paramref name="name"/>, or null when there is none.</summary>
    WireLayout? Entity(string name);

    /// <summary>Returns the entity layout with wire id <paramref name="wireId"/>, or null when there is none.</summary>
    WireLayout? EntityWithId(int wireId);

    /// <summary>Returns the part layout for <paramref name="name"/>, or null when there is none.</summary>
    WireLayout? Part(string name);
}
