using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace VelbeTec.Sdk.Client;

internal interface IIdentityTokenProvider
{
    /// <summary>Returns a bearer token for calling the platform API audience.</summary>
    Task<string> GetAsync(string audience, CancellationToken ct);

    /// <summary>True when <see cref="GetAsync"/> returns a persistent server
    /// credential rather than a per-invocation token. Defaults to false.</summary>
    public bool IsServerCredential => false;
}

/// <summary>GCE metadata identity token provider, cached with boundary refresh.</summary>
internal sealed class GcpIdentityTokenProvider : IIdentityTokenProvider
{
    private const string MetadataBase =
        "http://metadata.google.internal/computeMetadata/v1/instance/service-accounts/default/identity";
    private readonly HttpClient _http;
    private readonly Func<DateTimeOffset> _now;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string? _cached;
    private DateTimeOffset _expiry;

    public GcpIdentityTokenProvider(HttpClient http, Func<DateTimeOffset>? now = null)
    {
        _http = http;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Double-checked cache: the unlocked check serves warm callers without waiting, and the second
    /// check under the gate stops concurrent misses from each fetching a token.
    /// </summary>
    public async Task<string> GetAsync(string audience, CancellationToken ct)
    {
        if (TryGetCached(out var token))
            return token;

        // Only one metadata fetch runs at a time. Cancellation while waiting throws before the
        // try, so the gate is not released without having been taken.
        await _gate.WaitAsync(ct);
        try
        {
            if (TryGetCached(out token))
                return token;

            using var req = new HttpRequestMessage(
                HttpMethod.Get, $"{MetadataBase}?audience={Uri.EscapeDataString(audience)}");
            req.Headers.Add("Metadata-Flavor", "Google");
            using var resp = await _http.SendAsync(req, ct);
            resp.EnsureSuccessStatusCode();
            var body = (await resp.Content.ReadAsStringAsync(ct)).Trim();
            // The cache holds a single token regardless of audience, so a call for a different
            // audience gets the cached token while it is fresh.
            _cached = body;
            // GCP ID tokens are valid ~1h. Boundary-refresh at 55m.
            _expiry = _now().AddHours(1);
            return body;
        }
        finally
        {
            _gate.Release();
        }
    }

    private bool TryGetCached(out string token)
    {
        var cached = _cached;
        // The cached field is read once into a local so the null check and the returned value see
        // the same token, even if another caller replaces it meanwhile.
        if (cached != null && _now() < _expiry - TimeSpan.FromMinutes(5))
        {
            token = cached;
            return true;
        }

        token = string.Empty;
        return false;
    }
}

/// <summary>Fixed bearer token, for processes outside GCP and for tests.</summary>
internal sealed class StaticIdentityTokenProvider : IIdentityTokenProvider
{
    private readonly string _token;

    public StaticIdentityTokenProvider(string token, bool isServerCredential = false)
    {
        _token = token;
        IsServerCredential = isServerCredential;
    }

    /// <summary>Explicit persistent server identity.</summary>
    public bool IsServerCredential { get; }

    public Task<string> GetAsync(string audience, CancellationToken ct) => Task.FromResult(_token);
}

/// <summary>Concrete IPlatformClient: one API for execution-unit code.</summary>
internal sealed class HttpPlatformClient : IPlatformClient
{
    private readonly HttpClient _http;
    private readonly IIdentityTokenProvider _tokens;
    private readonly RetryPolicy _retry;
    private readonly Deployment _context;
    private readonly string _sdkVersion;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public HttpPlatformClient(
        HttpClient http,
        IIdentityTokenProvider tokens,
        RetryPolicy retry,
        Deployment context,
        string sdkVersion)
    {
        _http = http;
        _tokens = tokens;
        _retry = retry;
        _context = context;
        _sdkVersion = sdkVersion;
    }

    public async Task SubmitScoreAsync(
        string playerId, long score, object? metadata, CancellationToken ct)
    {
        var payload = new Protocol.SubmitScoreRequest(playerId, score, metadata);
        // A single key is created per submit and reused by every retry attempt, so the server can
        // drop duplicate submissions of the same score.
        var key = Guid.NewGuid().ToString("N");
        using var resp = await SendAsync(PlatformRoutes.ScoresSubmit(), payload, ct, idempotencyKey: key);
        resp.EnsureSuccessStatusCode();
    }

    public async Task<IReadOnlyList<ScoreEntry>> GetLeaderboardAsync(
        int top, string? viewerPlayerId, CancellationToken ct)
    {
        var route = PlatformRoutes.Leaderboard().WithQuery($"top={top}");
        if (!string.IsNullOrWhiteSpace(viewerPlayerId))
            route = route.WithQuery($"viewer={Uri.EscapeDataString(viewerPlayerId)}");

        using var resp = await SendAsync(route, ct);
        resp.EnsureSuccessStatusCode();
        var body = await resp.Content.ReadFromJsonAsync<Protocol.LeaderboardResponse>(JsonOptions, ct);
        // A null body or null entry list yields an empty list rather than an exception.
        return body?.Entries is null
            ? Array.Empty<ScoreEntry>()
            : body.Entries.Select(e => new ScoreEntry(
                e.Rank, e.PlayerId, e.DisplayName, e.Score, e.RecordedAt)).ToArray();
    }

    public async Task LogAsync(string message, LogLevel level, object? data, CancellationToken ct)
    {
        var payload = new Protocol.LogRequest(message, WireLevel(level), data, _context.Slug, _context.FunctionId);
        using var resp = await SendAsync(PlatformRoutes.LogWrite(), payload, ct);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>Maps to the wire levels `debug | info | warn | error`:
    /// Warning → warn, Error|Critical → error, Debug|Trace → debug,
    /// anything else → info.</summary>
    internal static string WireLevel(LogLevel level) => level switch
    {
        LogLevel.Trace or LogLevel.Debug => "debug",
        LogLevel.Warning => "warn",
        LogLevel.Error or LogLevel.Critical => "error",
        _ => "info",
    };

    /// <summary>
    /// The bearer is resolved once here only to inspect its prefix; SendAsync resolves it again for
    /// each attempt.
    /// </summary>
    public async Task<bool> VerifySessionAsync(string playerId, string token, CancellationToken ct)
    {
        // Studio server key, or a server credential without a callback token
        // in the current invocation → runtime verification; otherwise internal.
        if (IsStudioServerKey(await ResolveBearerAsync(ct)) ||
            (InvocationCallbackToken.Current == null && _tokens.IsServerCredential))
        {
            var runtimePayload = new Protocol.VerifyRuntimeSessionRequest(playerId, token);
            using var runtimeResp = await SendAsync(PlatformRoutes.PlayerSessionVerify(), runtimePayload, ct);
            // On the runtime path any non-success status also counts as invalid rather than
            // throwing.
            if (!runtimeResp.IsSuccessStatusCode)
                return false;
            var runtimeBody = await runtimeResp.Content.ReadFromJsonAsync<Protocol.VerifyRuntimeSessionResponse>(JsonOptions, ct);
            return runtimeBody?.Valid ?? false;
        }

        var payload = new Protocol.VerifySessionRequest(playerId, token, _context.FunctionId);
        using var resp = await SendAsync(PlatformRoutes.InternalSessionVerify(), payload, ct);
        // A failed verification may be 401/403/etc. Treat every non-success
        // as invalid.
        if (!resp.IsSuccessStatusCode)
            return false;

        var body = await resp.Content.ReadFromJsonAsync<Protocol.VerifySessionResponse>(JsonOptions, ct);
        return body?.Valid ?? false;
    }

    /// <summary>Studio server keys carry the `sk_` prefix.</summary>
    private static bool IsStudioServerKey(string bearer) =>
        bearer.StartsWith("sk_", StringComparison.Ordinal);

    public async Task<T?> CallFunctionAsync<T>(
        string slug, object? body, string? version, CancellationToken ct)
    {
        var payload = new Protocol.CallFunctionRequest(
            slug, body, _context.FunctionId, version);
        using var resp = await SendAsync(PlatformRoutes.FunctionCall(), payload, ct);
        resp.EnsureSuccessStatusCode();

        // No content or an empty body yields default.
        if (resp.Content is null)
            return default;

        var raw = await resp.Content.ReadAsStringAsync(ct);
        if (string.IsNullOrWhiteSpace(raw))
            return default;

        // With Web defaults, property names match case-insensitively and camelCase is used when
        // writing.
        return JsonSerializer.Deserialize<T>(raw, JsonOptions);
    }

    /// <summary>Sends <paramref name="route"/> with retry. Score submits carry a generated
    /// idempotency key.</summary>
    private Task<HttpResponseMessage> SendAsync<T>(
        PlatformRoute route, T payload, CancellationToken ct, string? idempotencyKey = null) =>
        _retry.ExecuteAsync(async innerCt =>
        {
            // The bearer is resolved per attempt: the invocation's callback
            // token when present, the provider's token otherwise.
            var token = await ResolveBearerAsync(innerCt);
            // A new request message is built for every attempt because an HttpRequestMessage
            // cannot be sent twice.
            var req = new HttpRequestMessage(route.Method, Absolute(route));
            ApplyHeaders(req, token);
            if (idempotencyKey is not null)
                req.Headers.Add("Idempotency-Key", idempotencyKey);

            req.Content = JsonContent.Create(payload, options: JsonOptions);
            return await _http.SendAsync(req, innerCt);
        }, ct);

    private Task<HttpResponseMessage> SendAsync(PlatformRoute route, CancellationToken ct) =>
        _retry.ExecuteAsync(async innerCt =>
        {
            // The bearer is resolved per attempt: the invocation's callback
            // token when present, the provider's token otherwise.
            var token = await ResolveBearerAsync(innerCt);
            var req = new HttpRequestMessage(route.Method, Absolute(route));
            ApplyHeaders(req, token);
            return await _http.SendAsync(req, innerCt);
        }, ct);

    private string Absolute(PlatformRoute route) =>
        _context.ApiUrl.TrimEnd('/') + "/" + route.Path;

    /// <summary>The current invocation's callback token is the bearer whenever present;
    /// the identity provider's token for the API audience otherwise.</summary>
    private async Task<string> ResolveBearerAsync(CancellationToken ct) =>
        InvocationCallbackToken.Current
            ?? await _tokens.GetAsync(_context.ApiUrl, ct);

    private void ApplyHeaders(HttpRequestMessage req, string token)
    {
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // These headers are added anew to each fresh request, so retries never duplicate them.
        req.Headers.Add("X-Platform-Function-Id", _context.FunctionId);
        req.Headers.Add("X-Platform-Function-Slug", _context.Slug);
        req.Headers.Add("X-Platform-Sdk-Version", _sdkVersion);
    }
}

/// <summary>The current callback invocation's token (per async flow).</summary>
internal static class InvocationCallbackToken
{
    private static readonly AsyncLocal<string?> _current = new();
    internal static string? Current
    {
        // An empty string is reported as null, so an empty token falls back to the provider
        // instead of being sent as the bearer.
        get => string.IsNullOrEmpty(_current.Value) ? null : _current.Value;
        // AsyncLocal scopes the value to the current async flow: a value set in one invocation is
        // not seen by concurrent ones.
        set => _current.Value = value;
    }
}

/// <summary>Local-dev stand-in: prints calls and returns success. Lets analytics and log
/// calls work without a deployed platform, so execution-unit bodies don't need a --dev flag.
/// Leaderboard returns three fake rows so the playground can render real-shaped UI.</summary>
internal sealed class LocalDevPlatformClient : IPlatformClient
{
    private readonly Deployment _context;

    public LocalDevPlatformClient(Deployment context) => _context = context;

    public Task SubmitScoreAsync(string playerId, long score, object? metadata, CancellationToken ct)
    {
        Console.WriteLine($"[platform/local] submit_score slug={_context.Slug} player={playerId} score={score}");
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<ScoreEntry>> GetLeaderboardAsync(
        int top, string? viewerPlayerId, CancellationToken ct)
    {
        Console.WriteLine($"[platform/local] get_leaderboard slug={_context.Slug} top={top} viewer={viewerPlayerId ?? "-"} (local dev — returning sample data)");

        var now = DateTimeOffset.UtcNow;
        // Math.Max guards against a negative top, which Take would otherwise treat as zero anyway;
        // top = 2 keeps ranks 1 and 2.
        var entries = new List<ScoreEntry>(new[]
        {
            new ScoreEntry(1, "player-001", "Iron Tank",   42, now),
            new ScoreEntry(2, "player-002", "Shadow Viper", 37, now),
            new ScoreEntry(3, "player-003", "Neon Reaper", 31, now),
        }.Take(Math.Max(0, top)));

        // Synthesize a "you" row if caller named themselves and we don't already have one,
        // so the playground UI shows a marker for it.
        if (!string.IsNullOrWhiteSpace(viewerPlayerId) &&
            entries.TrueForAll(e => e.PlayerId != viewerPlayerId))
        {
            // The synthetic row is added after the Take, so the list can hold top + 1 rows.
            entries.Add(new ScoreEntry(99, viewerPlayerId, "You", 7, now));
        }

        return Task.FromResult<IReadOnlyList<ScoreEntry>>(entries);
    }

    public Task LogAsync(string message, LogLevel level, object? data, CancellationToken ct)
    {
        Console.WriteLine($"[platform/local] log slug={_context.Slug} level={level} msg={message}");
        return Task.CompletedTask;
    }

    public Task<bool> VerifySessionAsync(string playerId, string token, CancellationToken ct)
    {
        Console.WriteLine($"[platform/local] verify_session player={playerId} (always allow)");
        return Task.FromResult(true);
    }

    public Task<T?> CallFunctionAsync<T>(string slug, object? body, string? version, CancellationToken ct)
    {
        // No tagged deploys exist locally, so a requested version is ignored.
        if (!string.IsNullOrWhiteSpace(version))
            Console.WriteLine($"[platform/local] call_function target={slug} version={version} IGNORED — local dev has no tagged deploys, routing unversioned (local dev — returning null)");
        else
            Console.WriteLine($"[platform/local] call_function target={slug} (local dev — returning null)");
        // The call always resolves to default(T), so a value-type T gets its zero value rather
        // than null.
        return Task.FromResult<T?>(default);
    }
}
