namespace VelbeTec.Sdk;

/// <summary>
/// The runtime's trusted classification of who a function call is acting as.
/// </summary>
public enum CallerKind
{
    /// <summary>No caller identity was established.</summary>
    Anon,

    /// <summary>A platform-authenticated player.</summary>
    Player,

    /// <summary>A project-key-authenticated trusted server peer.</summary>
    Server,

    /// <summary>The runtime acting as itself.</summary>
    System,
}

/// <summary>Trusted caller classification.</summary>
public interface ICallerContext
{
    /// <summary>The trusted caller class.</summary>
    CallerKind Kind { get; }

    /// <summary>Platform player id for player calls; otherwise null.</summary>
    string? PlayerId { get; }

    /// <summary>Project that authenticated or owns the call context.</summary>
    string? ProjectId { get; }

    /// <summary>Project environment for the call context.</summary>
    string? Env { get; }

    /// <summary>Project API key id for server calls.</summary>
    string? KeyId { get; }

    /// <summary>Permission/capability labels granted to the caller.</summary>
    IReadOnlyList<string> Providers { get; }

    /// <summary>Discriminator helper: true only when <see cref="Kind"/> is player.</summary>
    bool IsPlayer { get; }

    /// <summary>Discriminator helper: true only when <see cref="Kind"/> is server.</summary>
    bool IsService { get; }

    /// <summary>Discriminator helper: true only when <see cref="Kind"/> is system.</summary>
    bool IsSystem { get; }

    /// <summary>Discriminator helper: true only when <see cref="Kind"/> is anon.</summary>
    bool IsAnonymous { get; }
}
