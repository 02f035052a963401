namespace VelbeTec.Sdk;

/// <summary>
/// The caller of this invocation, as seen at the edge and forwarded to the
/// runtime. Either a player, a service/API key, or anonymous.
/// </summary>
public sealed record CallerContext(
    CallerKind Kind,
    string? PlayerId,
    string ProjectId,
    string Env,
    string KeyId,
    IReadOnlyList<string> Providers) : ICallerContext
{
    /// <summary>
    /// Shared single instance; empty strings here mean "not forwarded", not a real project,
    /// environment or key.
    /// </summary>
    public static readonly CallerContext Anonymous =
        new(CallerKind.Anon, PlayerId: null, ProjectId: "", Env: "", KeyId: "", Providers: []);

    /// <summary>
    /// A player kind with a null or empty player id counts as anonymous, not as a player.
    /// </summary>
    public bool IsPlayer  => Kind == CallerKind.Player && !string.IsNullOrEmpty(PlayerId);
    public bool IsService => Kind == CallerKind.Server;
    public bool IsSystem  => Kind == CallerKind.System;
    /// <summary>
    /// Anonymous is the complement of the other three, so it also covers Anon kind and player kind
    /// lacking an id; exactly one of the four flags is true.
    /// </summary>
    public bool IsAnonymous => !IsPlayer && !IsService && !IsSystem;

    /// <summary>
    /// Build a <see cref="CallerContext"/> from the gateway-forwarded
    /// <see cref="CallerInfo"/>. Returns <see cref="Anonymous"/> when nothing is
    /// forwarded.
    /// </summary>
    public static CallerContext From(CallerInfo? caller) => caller is null
        ? Anonymous
        : new CallerContext(caller.Kind, caller.PlayerId, caller.ProjectId, caller.Env, caller.KeyId, caller.Providers);

    /// <summary>
    /// A context standing in for a known player, used to forward a player identity
    /// on a call that is not itself made by that player. Project, environment and
    /// key id are left empty.
    /// </summary>
    public static CallerContext ForPlayer(string playerId,
        IReadOnlyList<string>? providers = null) =>
        new(CallerKind.Player, playerId, ProjectId: "", Env: "", KeyId: "",
            Providers: providers ?? Array.Empty<string>());
}
