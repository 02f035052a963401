namespace VelbeTec.Sdk;

/// <summary>Execution shape for a function entry.</summary>
public enum FunctionKind
{
    /// <summary>Long-running game-server callback shape.</summary>
    GameServer,

    /// <summary>One-shot cloud function shape.</summary>
    CloudFunction,
}
