/*
 * Checks how FunctionRequest turns invocation headers, query values and a UTF-8 body into typed
 * values. Also checks how CallerContext classifies callers and how FunctionResponse builds JSON,
 * text, empty and error replies. Every request comes from the Request helper, which fills absent
 * headers and query with empty dictionaries and encodes the body as UTF-8. The tests pin the
 * parsing rules: values are trimmed, and blank values read as absent. Providers are split on
 * commas with blank parts dropped. A Player exists only for a player caller with a non-blank id.
 */
using System.Text;
using System.Text.Json;

namespace VelbeTec.Sdk.Tests;

public class FunctionTests
{
    /// <summary>
    /// The defaults let each test set only what it checks. An empty body string becomes a
    /// zero-length body, which GetJson reads as null.
    /// </summary>
    private static FunctionRequest Request(
        Dictionary<string, string>? headers = null, string body = "", Dictionary<string, string>? query = null) =>
        new("POST", "/fn", query ?? [], headers ?? [], Encoding.UTF8.GetBytes(body));

    private sealed record Greeting(string Name, int Count);

    [Fact]
    public void A_player_invocation_reads_its_caller_headers_query_and_body()
    {
        var request = Request(
            new()
            {
                ["X-Velbetec-Caller-Kind"] = " Player ",
                ["X-Velbetec-Project-Id"] = "proj",
                ["X-Velbetec-Env"] = "prod",
                ["X-Velbetec-Player-Id"] = "p-1",
                ["X-Velbetec-Player-Providers"] = " google, ,steam ",
                ["X-Velbetec-Acting-Player"] = "acting",
                ["X-Velbetec-Function-Version"] = "v3",
                ["X-Velbetec-Trigger"] = "raft-op",
                ["X-Velbetec-Cause"] = "replicator",
                ["X-Velbetec-Rpc-Method"] = "join",
            },
            """{"name":"Ada","count":2}""",
            new() { ["s"] = "x", ["n"] = "12", ["l"] = "9000000000", ["bad"] = "z" });

        // The expected record reuses the parsed Providers collection because record equality
        // compares that member with its default equality, not item by item. The next line checks
        // its contents. KeyId is empty because no key header is sent.
        Assert.Equal(new CallerInfo(CallerKind.Player, "proj", "prod", "", "p-1", request.Caller!.Providers), request.Caller);
        // " google, ,steam " yields two entries: each part is trimmed and the empty middle part is
        // dropped.
        Assert.Equal(["google", "steam"], request.Caller.Providers);
        Assert.Equal("p-1", request.Player!.Id);
        Assert.Equal(["google", "steam"], request.Player.Providers);
        Assert.Equal(
            ("acting", "v3", "raft-op", "replicator", "join"),
            (request.ActingPlayerToken, request.ServingVersion, request.Trigger, request.Cause, request.RpcMethod));
        Assert.Equal(new Greeting("Ada", 2), request.GetJson<Greeting>());
        Assert.Equal("""{"name":"Ada","count":2}""", request.BodyAsString());
        Assert.Equal(("x", "fb"), (request.GetString("s"), request.GetString("none", "fb")));
        // Missing keys fall back to the given default. GetInt and GetLong also fall back when the
        // value does not parse, as with "z".
        Assert.Equal((12, 7, 7), (request.GetInt("n"), request.GetInt("bad", 7), request.GetInt("none", 7)));
        // 9000000000 is beyond the int range, which is why it is read with GetLong.
        Assert.Equal((9_000_000_000L, 5L), (request.GetLong("l"), request.GetLong("bad", 5)));
    }

    [Fact]
    public void Caller_kind_is_trimmed_case_insensitive_and_unknown_kinds_are_anonymous()
    {
        // The kind is matched after trimming and without regard to case.
        Assert.Equal(CallerKind.Server, Request(new() { ["X-Velbetec-Caller-Kind"] = " SERVER " }).Caller!.Kind);
        Assert.Equal(CallerKind.System, Request(new() { ["X-Velbetec-Caller-Kind"] = "system" }).Caller!.Kind);
        // An unrecognised kind still yields a caller, as Anon, with empty id strings and a null
        // player id.
        var unknown = Request(new() { ["X-Velbetec-Caller-Kind"] = "robot" }).Caller!;
        Assert.Equal(CallerKind.Anon, unknown.Kind);
        Assert.Equal(("", "", "", null), (unknown.ProjectId, unknown.Env, unknown.KeyId, unknown.PlayerId));
        Assert.Empty(unknown.Providers);
    }

    [Fact]
    public void No_kind_header_gives_no_caller_and_a_blank_player_id_gives_no_player()
    {
        // A kind made only of spaces counts as missing, so there is no caller and no player even
        // though a player id is sent.
        var noKind = Request(new() { ["X-Velbetec-Player-Id"] = "p-1", ["X-Velbetec-Caller-Kind"] = "  " });
        Assert.Null(noKind.Caller);
        Assert.Null(noKind.Player);

        var blankId = Request(new() { ["X-Velbetec-Caller-Kind"] = "player", ["X-Velbetec-Player-Id"] = " " });
        Assert.Null(blankId.Caller!.PlayerId);
        Assert.Null(blankId.Player);

        // A player id is not enough on its own: only the player kind produces a Player.
        var server = Request(new() { ["X-Velbetec-Caller-Kind"] = "server", ["X-Velbetec-Player-Id"] = "p-1" });
        Assert.Null(server.Player);
    }

    [Fact]
    public void Blank_headers_and_an_empty_body_read_as_absent()
    {
        var request = Request(new() { ["X-Velbetec-Acting-Player"] = " ", ["X-Velbetec-Trigger"] = "" });
        Assert.Null(request.ActingPlayerToken);
        Assert.Null(request.Trigger);
        Assert.Null(request.ServingVersion);
        // An empty body gives null from GetJson rather than a parse error. Malformed JSON throws
        // JsonException.
        Assert.Null(request.GetJson<Greeting>());
        Assert.Equal("", request.BodyAsString());
        Assert.Throws<JsonException>(() => Request(body: "{nope").GetJson<Greeting>());
    }

    [Fact]
    public void Exactly_one_caller_class_holds()
    {
        // One CallerInfo is varied with `with` to show that each kind sets exactly one of the four
        // flags.
        var info = new CallerInfo(CallerKind.Player, "proj", "dev", "key", "p-1", ["steam"]);
        var player = CallerContext.From(info);
        Assert.Equal(new[] { true, false, false, false }, Flags(player));
        Assert.Equal(("p-1", "proj", "dev", "key"), (player.PlayerId, player.ProjectId, player.Env, player.KeyId));

        Assert.Equal(new[] { false, true, false, false }, Flags(CallerContext.From(info with { Kind = CallerKind.Server })));
        Assert.Equal(new[] { false, false, true, false }, Flags(CallerContext.From(info with { Kind = CallerKind.System })));
        // A player kind without a player id falls back to anonymous. So does ForPlayer given an
        // empty id.
        Assert.Equal(new[] { false, false, false, true }, Flags(CallerContext.From(info with { PlayerId = null })));
        Assert.Equal(new[] { false, false, false, true }, Flags(CallerContext.ForPlayer("")));
        // From(null) returns the shared Anonymous instance itself.
        Assert.Same(CallerContext.Anonymous, CallerContext.From(null));
        Assert.Equal(new[] { false, false, false, true }, Flags(CallerContext.Anonymous));

        // ForPlayer builds a player context from an id alone, with no providers and an empty
        // project id.
        var forwarded = CallerContext.ForPlayer("p-2");
        Assert.Equal(new[] { true, false, false, false }, Flags(forwarded));
        Assert.Empty(forwarded.Providers);
        Assert.Equal("", forwarded.ProjectId);

        static bool[] Flags(ICallerContext c) => [c.IsPlayer, c.IsService, c.IsSystem, c.IsAnonymous];
    }

    [Fact]
    public void An_rpc_request_exposes_only_a_player_caller_as_its_player()
    {
        var caller = new CallerInfo(CallerKind.Player, "proj", "", "", "p-1", ["google"]);
        // The payload's own player id plays no part in Player; only a player-kind caller supplies
        // it.
        var context = new RpcRequestContext("m", "payload-player", "Ada", "", caller);
        Assert.Equal("p-1", context.Player!.Id);
        Assert.Equal(["google"], context.Player.Providers);
        Assert.Null((context with { Caller = caller with { Kind = CallerKind.Server } }).Player);
        Assert.Null((context with { Caller = null }).Player);
    }

    private sealed class EchoFunction : IPlatformFunction
    {
        /// <summary>
        /// The null Nickname lets the next test check that null properties are left out of the
        /// JSON.
        /// </summary>
        public Task<FunctionResponse> HandleAsync(FunctionRequest request, CancellationToken ct = default) =>
            Task.FromResult(request.Player is { } player
                ? FunctionResponse.Json(new { PlayerId = player.Id, Nickname = (string?)null, Body = request.GetJson<Greeting>() })
                : FunctionResponse.Unauthorized());
    }

    [Fact]
    public async Task A_handler_answers_with_camel_case_json_and_no_nulls()
    {
        var request = Request(
            new() { ["X-Velbetec-Caller-Kind"] = "player", ["X-Velbetec-Player-Id"] = "p-1" }, """{"name":"Ada","count":1}""");
        var response = await new EchoFunction().HandleAsync(request);
        Assert.Equal(200, response.Status);
        Assert.Equal("application/json", response.Headers["Content-Type"]);
        // Property names are camel-cased and the null Nickname is absent.
        Assert.Equal("""{"playerId":"p-1","body":{"name":"Ada","count":1}}""", Encoding.UTF8.GetString(response.Body.Span));

        var anonymous = await new EchoFunction().HandleAsync(Request());
        Assert.Equal(401, anonymous.Status);
        Assert.Equal("""{"error":"unauthorized"}""", Encoding.UTF8.GetString(anonymous.Body.Span));
    }

    [Fact]
    public void Text_empty_and_error_responses()
    {
        var text = FunctionResponse.Text("héllo", 202);
        Assert.Equal((202, "text/plain; charset=utf-8"), (text.Status, text.Headers["Content-Type"]));
        Assert.Equal("héllo", Encoding.UTF8.GetString(text.Body.Span));

        var empty = FunctionResponse.Empty();
        Assert.Equal(204, empty.Status);
        Assert.Empty(empty.Headers);
        Assert.True(empty.Body.IsEmpty);

        // Each error helper wraps its message in an object with a single error property. Error
        // accepts any status.
        var errors = new[]
        {
            FunctionResponse.BadRequest("bad"), FunctionResponse.Unauthorized(), FunctionResponse.Forbidden(),
            FunctionResponse.NotFound(), FunctionResponse.Conflict("taken"), FunctionResponse.Error(418, "teapot"),
        };
        Assert.Equal([400, 401, 403, 404, 409, 418], errors.Select(e => e.Status));
        Assert.Equal(
            ["bad", "unauthorized", "forbidden", "not found", "taken", "teapot"],
            errors.Select(e => JsonDocument.Parse(e.Body).RootElement.GetProperty("error").GetString()));
    }
}
