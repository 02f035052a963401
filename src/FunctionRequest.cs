using System.Text;
using System.Text.Json;

namespace VelbeTec.Sdk;

/// <summary>
/// A parsed, platform-neutral request; handlers never see the platform-specific type.
/// </summary>
public sealed class FunctionRequest
{
    public string Method { get; }
    public string Path { get; }
    public IReadOnlyDictionary<string, string> Query { get; }
    public IReadOnlyDictionary<string, string> Headers { get; }
    public ReadOnlyMemory<byte> Body { get; }
    private readonly Lazy<CallerInfo?> _caller;

    public FunctionRequest(
        string method,
        string path,
        IReadOnlyDictionary<string, string> query,
        IReadOnlyDictionary<string, string> headers,
        ReadOnlyMemory<byte> body)
    {
        Method  = method;
        Path    = path;
        Query   = query;
        Headers = headers;
        Body    = body;
        // Caller headers are parsed at most once, on first access to Caller or Player, and the
        // result, including null, is cached for this request.
        _caller = new Lazy<CallerInfo?>(() => ParseCaller(headers));
    }

    /// <summary>
    /// The server-verified caller of this invocation (who/what authenticated the
    /// request at the edge), decoded from the <c>X-Velbetec-*</c> caller headers the
    /// gateway forwards to the runtime. <c>null</c> when no caller-kind header is
    /// present.
    /// </summary>
    public CallerInfo? Caller => _caller.Value;

    /// <summary>
    /// The player behind this call, when the caller is a player — derived from the
    /// caller-as-values record. <c>null</c> for non-player callers.
    /// </summary>
    public CallerPlayer? Player => Caller is { Kind: CallerKind.Player } c && c.PlayerId is { } id
        ? new CallerPlayer(id, c.Providers)
        : null;

    /// <summary>
    /// The acting player, from the <c>X-Velbetec-Acting-Player</c> header.
    /// <c>null</c> when the header is absent or blank.
    /// </summary>
    public string? ActingPlayerToken =>
        Headers.TryGetValue("X-Velbetec-Acting-Player", out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;

    /// <summary>
    /// The version the webserver served this call with, from the
    /// <c>X-Velbetec-Function-Version</c> header. <c>null</c> when the header is absent.
    /// </summary>
    public string? ServingVersion =>
        Headers.TryGetValue("X-Velbetec-Function-Version", out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;

    /// <summary>
    /// The dispatch trigger kind, from the <c>X-Velbetec-Trigger</c> header stamped
    /// on a dispatched-trigger invocation (for example <c>"raft-op"</c>).
    /// <c>null</c> on every other invocation.
    /// </summary>
    public string? Trigger =>
        Headers.TryGetValue("X-Velbetec-Trigger", out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;

    /// <summary>
    /// The cause of an <c>@entity</c> operation's data access, from the
    /// <c>X-Velbetec-Cause</c> header (for example <c>"leader-read"</c>,
    /// <c>"replicator"</c> or <c>"state-sync"</c>). <c>null</c> when the header is absent.
    /// </summary>
    public string? Cause =>
        Headers.TryGetValue("X-Velbetec-Cause", out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;

    /// <summary>
    /// The cross-build <c>rpc</c> method name of a relayed remote service call, from the
    /// <c>X-Velbetec-Rpc-Method</c> header. <c>null</c> when absent.
    /// </summary>
    public string? RpcMethod =>
        Headers.TryGetValue("X-Velbetec-Rpc-Method", out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;

    /// <summary>
    /// Parse the <c>X-Velbetec-*</c> caller headers into a <see cref="CallerInfo"/>,
    /// returning <c>null</c> when the caller-kind header is absent. Pure function
    /// over the headers dictionary.
    /// </summary>
    private static CallerInfo? ParseCaller(IReadOnlyDictionary<string, string> headers)
    {
        // A missing or whitespace-only kind header means no forwarded caller at all, so every
        // other caller header is ignored even when present.
        if (!headers.TryGetValue("X-Velbetec-Caller-Kind", out var kindRaw) ||
            string.IsNullOrWhiteSpace(kindRaw))
        {
            return null;
        }

        // Matching is trimmed and case-insensitive; any unrecognised kind value falls back to Anon
        // rather than failing, so a new gateway kind degrades to anonymous.
        var kind = kindRaw.Trim().ToLowerInvariant() switch
        {
            "server" => CallerKind.Server,
            "player" => CallerKind.Player,
            "system" => CallerKind.System,
            _        => CallerKind.Anon,
        };

        headers.TryGetValue("X-Velbetec-Project-Id", out var projectId);
        headers.TryGetValue("X-Velbetec-Env", out var env);
        headers.TryGetValue("X-Velbetec-Key-Id", out var keyId);
        headers.TryGetValue("X-Velbetec-Player-Id", out var playerId);
        headers.TryGetValue("X-Velbetec-Player-Providers", out var providersRaw);

        // A comma list such as " google, ,steam " yields ["google", "steam"]: blank entries are
        // dropped and each entry is trimmed. An absent or blank header gives an empty list, never
        // null.
        var providers = string.IsNullOrWhiteSpace(providersRaw)
            ? Array.Empty<string>()
            : providersRaw.Split(
                ',',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Absent string headers become empty strings so only the player id can be null; a blank
        // player id is treated as absent.
        return new CallerInfo(
            kind,
            projectId ?? string.Empty,
            env ?? string.Empty,
            keyId ?? string.Empty,
            string.IsNullOrWhiteSpace(playerId) ? null : playerId,
            providers);
    }

    /// <summary>
    /// Deserialize the body as a JSON object of type <typeparamref name="T"/>.
    /// </summary>
    public T? GetJson<T>() where T : class
    {
        // An empty body yields null instead of a JSON parse error; a body of literal "null" also
        // yields null. Malformed JSON still throws.
        if (Body.IsEmpty) return null;
        return JsonSerializer.Deserialize<T>(Body.Span, JsonOptions);
    }

    /// <summary>
    /// Get the body as a UTF-8 string.
    /// </summary>
    public string BodyAsString()
    {
        return Body.IsEmpty ? string.Empty : Encoding.UTF8.GetString(Body.Span);
    }

    /// <summary>
    /// Read a query-string value as a string.
    /// </summary>
    public string GetString(string key, string fallback = "") =>
        Query.TryGetValue(key, out var v) ? v : fallback;

    /// <summary>
    /// Read a query-string value as an int.
    /// </summary>
    public int GetInt(string key, int fallback = 0) =>
        Query.TryGetValue(key, out var v) && int.TryParse(v, out var n) ? n : fallback;

    /// <summary>
    /// Read a query-string value as a long.
    /// </summary>
    public long GetLong(string key, long fallback = 0) =>
        Query.TryGetValue(key, out var v) && long.TryParse(v, out var n) ? n : fallback;

    /// <summary>
    /// Web defaults give camelCase, case-insensitive property matching and allow numbers written as
    /// strings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
