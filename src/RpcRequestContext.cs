namespace VelbeTec.Sdk;

/// <summary>
/// The decoded request state a handler may inspect.
/// <para>
/// <see cref="MethodName"/> is the method the request names. <see cref="ReceivedAt"/> is a time sample taken
/// when the request was received. The <see cref="OneWay"/> marker tells a one-way request, which receives no
/// response, apart from an ordinary call. A handler should prefer <see cref="Caller"/>, the server-assigned
/// identity.
/// </para>
/// <para>
/// Value-based equality is inherited from the record; the synthesized <c>Deconstruct</c> (one
/// <c>out</c> per property, in declaration order) is the supported way to unpack it.
/// </para>
/// </summary>
public sealed record RpcRequestContext(
    string MethodName,
    string PlayerId,
    string DisplayName,
    string PayloadBase64,
    CallerInfo? Caller = null,
    DateTimeOffset? ReceivedAt = null,
    bool OneWay = false)
{
    /// <summary>The named player caller, or null for an anonymous caller. This is only a convenience view over
    /// <see cref="Caller"/>, so it always reports the server-installed identity, never a payload-supplied one.</summary>
    public CallerPlayer? Player =>
        Caller is { Kind: CallerKind.Player, PlayerId: { } id } ? new CallerPlayer(id, Caller.Providers) : null;
}
