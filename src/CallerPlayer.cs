namespace VelbeTec.Sdk;

/// <summary>
/// The player behind a player-kind caller (set only when the caller is a player).
/// </summary>
public sealed record CallerPlayer(
    string Id,
    IReadOnlyList<string> Providers
);
