namespace VelbeTec.Sdk;

/// <summary>
/// The gateway-forwarded caller of the current invocation, carried to the runtime
/// in the <c>X-Velbetec-*</c> caller headers. This is the caller-as-values record;
/// <see cref="FunctionRequest.Caller"/> parses it lazily from the headers.
/// </summary>
public sealed record CallerInfo(
    CallerKind Kind,
    string ProjectId,
    string Env,
    string KeyId,
    string? PlayerId,
    IReadOnlyList<string> Providers
);
