/*
 * Tests the HTTP platform client, its retry policy, the metadata identity token provider and the
 * local development client against fake message handlers, with no network. ApiHandler stands in
 * for the platform API: it records each request with its body read at send time, then answers
 * through a function the test supplies. The Client helper wires that handler into
 * HttpPlatformClient with a fixed deployment, a static provider token and an SDK version. Its
 * retry policy has two zero delays and a sleep that returns at once. Assertions read back the
 * method, URL, headers and exact JSON the client sent.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using VelbeTec.Sdk.Client;

namespace VelbeTec.Sdk.Tests;

public class PlatformClientTests
{
    /// <summary>Plays the platform API: records each request and answers from the responder.</summary>
    private sealed class ApiHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        /// <summary>
        /// SendAsync can run on several threads when calls overlap, as in the concurrent token
        /// test, so each add takes a lock on the list.
        /// </summary>
        public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The body is captured as a string at send time so tests can later compare the exact
            // JSON. A request without content records an empty string.
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
            lock (Requests)
                Requests.Add((request, body));
            return respond(request);
        }
    }

    private static HttpResponseMessage Reply(HttpStatusCode status, string json = "") =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    private static readonly Deployment Context = new("arena", "fn-1", FunctionKind.GameServer, "https://api.test/v1/");

    private static (HttpPlatformClient Client, ApiHandler Api) Client(
        Func<HttpRequestMessage, HttpResponseMessage> respond, IIdentityTokenProvider? tokens = null)
    {
        var api = new ApiHandler(respond);
        // Two delays allow up to three attempts, and the no-op sleep makes retries cost no time.
        var retry = new RetryPolicy([TimeSpan.Zero, TimeSpan.Zero], (_, _) => Task.CompletedTask);
        return (new HttpPlatformClient(new HttpClient(api), tokens ?? new StaticIdentityTokenProvider("provider-token"), retry, Context, "1.2.3"), api);
    }

    private static string Header(HttpRequestMessage request, string name) => string.Join(",", request.Headers.GetValues(name));

    [Fact]
    public async Task A_score_submit_posts_snake_case_and_reuses_one_idempotency_key_across_retries()
    {
        // The first attempt receives 503, so the client retries once and the second attempt
        // succeeds.
        var statuses = new Queue<HttpStatusCode>([HttpStatusCode.ServiceUnavailable, HttpStatusCode.OK]);
        var (client, api) = Client(_ => Reply(statuses.Dequeue()));
        await client.SubmitScoreAsync("p-1", 42, new { Mode = "duel" }, CancellationToken.None);

        Assert.Equal(2, api.Requests.Count);
        var (request, body) = api.Requests[1];
        Assert.Equal((HttpMethod.Post, "https://api.test/v1/internal/scores"), (request.Method, request.RequestUri!.ToString()));
        Assert.Equal("""{"player_id":"p-1","score":42,"metadata":{"mode":"duel"}}""", body);
        Assert.Equal("Bearer provider-token", request.Headers.Authorization!.ToString());
        Assert.Equal(("fn-1", "arena", "1.2.3"),
            (Header(request, "X-Platform-Function-Id"), Header(request, "X-Platform-Function-Slug"), Header(request, "X-Platform-Sdk-Version")));
        // The key is 32 lowercase hex characters, and both attempts carry the same one. This lets
        // the server see the retry as a repeat of one submit.
        var key = Header(api.Requests[0].Request, "Idempotency-Key");
        Assert.Matches("^[0-9a-f]{32}$", key);
        Assert.Equal(key, Header(request, "Idempotency-Key"));
    }

    [Fact]
    public async Task The_leaderboard_query_carries_top_and_the_escaped_viewer()
    {
        var (client, api) = Client(_ => Reply(HttpStatusCode.OK,
            """{"entries":[{"rank":1,"player_id":"p-9","display_name":"Ada","score":5000000000,"recorded_at":"2026-01-02T03:04:05Z"}]}"""));
        var rows = await client.GetLeaderboardAsync(5, "a b&c", CancellationToken.None);

        // The viewer is percent-encoded, with the space as %20 and & as %26, so it cannot break
        // the query apart.
        Assert.Equal("https://api.test/v1/internal/leaderboard?top=5&viewer=a%20b%26c", api.Requests[0].Request.RequestUri!.AbsoluteUri);
        Assert.Equal(HttpMethod.Get, api.Requests[0].Request.Method);
        Assert.Equal([new ScoreEntry(1, "p-9", "Ada", 5_000_000_000, new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero))], rows);

        // A JSON null reply reads as an empty list, and a blank viewer is left out of the query.
        var (empty, emptyApi) = Client(_ => Reply(HttpStatusCode.OK, "null"));
        Assert.Empty(await empty.GetLeaderboardAsync(3, " ", CancellationToken.None));
        Assert.EndsWith("leaderboard?top=3", emptyApi.Requests[0].Request.RequestUri!.ToString());
        // WithQuery with an empty string returns an equal route with nothing appended.
        Assert.Equal(new PlatformRoute(HttpMethod.Get, "x"), new PlatformRoute(HttpMethod.Get, "x").WithQuery(""));
    }

    [Fact]
    public async Task A_log_carries_its_wire_level_and_the_function()
    {
        var (client, api) = Client(_ => Reply(HttpStatusCode.OK));
        await client.LogAsync("boom", LogLevel.Critical, new { Code = 7 }, CancellationToken.None);
        Assert.EndsWith("/internal/log", api.Requests[0].Request.RequestUri!.ToString());
        // Critical goes out as "error", and the body also names the function by slug and id.
        Assert.Equal("""{"message":"boom","level":"error","data":{"code":7},"function_slug":"arena","function_id":"fn-1"}""", api.Requests[0].Body);

        // Trace folds into debug, Critical into error, and None into info.
        Assert.Equal(
            ["debug", "debug", "info", "warn", "error", "error", "info"],
            new[] { LogLevel.Trace, LogLevel.Debug, LogLevel.Information, LogLevel.Warning, LogLevel.Error, LogLevel.Critical, LogLevel.None }
                .Select(HttpPlatformClient.WireLevel));
    }

    [Fact]
    public async Task Session_verification_picks_the_runtime_or_internal_route_by_credential()
    {
        var valid = Reply(HttpStatusCode.OK, """{"valid":true}""");

        // With this studio key as the credential, verification uses the players route and sends
        // only player_id and token.
        var (studio, studioApi) = Client(_ => valid, new StaticIdentityTokenProvider("sk_studio"));
        Assert.True(await studio.VerifySessionAsync("p-1", "t", CancellationToken.None));
        Assert.EndsWith("/players/sessions:verify", studioApi.Requests[0].Request.RequestUri!.ToString());
        Assert.Equal("""{"player_id":"p-1","token":"t"}""", studioApi.Requests[0].Body);

        // A server credential also uses the players route while no callback token is set.
        var (server, serverApi) = Client(_ => Reply(HttpStatusCode.OK, """{"valid":true}"""), new StaticIdentityTokenProvider("srv", isServerCredential: true));
        Assert.True(await server.VerifySessionAsync("p-1", "t", CancellationToken.None));
        Assert.EndsWith("/players/sessions:verify", serverApi.Requests[0].Request.RequestUri!.ToString());

        // Once a callback token is set, the server credential switches to the internal route. It
        // authenticates with the callback token and adds the function id.
        InvocationCallbackToken.Current = "callback-token";
        try
        {
            Assert.True(await server.VerifySessionAsync("p-1", "t", CancellationToken.None));
        }
        finally
        {
            // Current is static, so it is cleared in finally; otherwise an assertion failure would
            // leave it set for later calls and tests.
            InvocationCallbackToken.Current = null;
        }
        Assert.EndsWith("/internal/sessions/verify", serverApi.Requests[1].Request.RequestUri!.ToString());
        Assert.Equal("Bearer callback-token", serverApi.Requests[1].Request.Headers.Authorization!.ToString());
        Assert.Equal("""{"player_id":"p-1","token":"t","function_id":"fn-1"}""", serverApi.Requests[1].Body);

        // The default provider token goes to the internal route, and {"valid":false} reads as
        // false.
        var (plain, plainApi) = Client(_ => Reply(HttpStatusCode.OK, """{"valid":false}"""));
        Assert.False(await plain.VerifySessionAsync("p-1", "t", CancellationToken.None));
        Assert.EndsWith("/internal/sessions/verify", plainApi.Requests[0].Request.RequestUri!.ToString());
        // A 401 or 403 answer reads as not valid instead of throwing.
        Assert.False(await Client(_ => Reply(HttpStatusCode.Unauthorized)).Client.VerifySessionAsync("p", "t", CancellationToken.None));
        Assert.False(await Client(_ => Reply(HttpStatusCode.Forbidden), new StaticIdentityTokenProvider("sk_x")).Client.VerifySessionAsync("p", "t", CancellationToken.None));
    }

    private sealed record Sum(int Total);

    [Fact]
    public async Task A_function_call_posts_the_target_and_reads_the_reply()
    {
        var (client, api) = Client(_ => Reply(HttpStatusCode.OK, """{"total":3}"""));
        InvocationCallbackToken.Current = "";
        // The body names the target, nests the argument under body, identifies the calling
        // function and carries the requested version.
        Assert.Equal(new Sum(3), await client.CallFunctionAsync<Sum>("adder", new { A = 1 }, "v2", CancellationToken.None));
        Assert.EndsWith("/internal/call-function", api.Requests[0].Request.RequestUri!.ToString());
        Assert.Equal("""{"target_slug":"adder","body":{"a":1},"caller_function_id":"fn-1","target_version":"v2"}""", api.Requests[0].Body);
        Assert.Equal("Bearer provider-token", api.Requests[0].Request.Headers.Authorization!.ToString());

        // A reply whose body is only whitespace gives null.
        Assert.Null(await Client(_ => Reply(HttpStatusCode.OK, " ")).Client.CallFunctionAsync<Sum>("adder", new { }, null, CancellationToken.None));
        // A 400 answer is not retried into success; it surfaces as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            Client(_ => Reply(HttpStatusCode.BadRequest)).Client.CallFunctionAsync<Sum>("adder", new { }, null, CancellationToken.None));
    }

    /// <summary>Never answers the first request, so HttpClient's own timeout ends it.</summary>
    private sealed class StallsOnceHandler : HttpMessageHandler
    {
        /// <summary>
        /// Counts sends so that only the first one stalls.
        /// </summary>
        private int _calls;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (++_calls == 1)
                await Task.Delay(Timeout.Infinite, ct);
            return Reply(HttpStatusCode.OK);
        }
    }

    /// <summary>
    /// Delays are 1, 2, … seconds, and the sleep only records them, so tests can check the back-off
    /// order without waiting.
    /// </summary>
    private static (RetryPolicy Policy, List<TimeSpan> Slept) Retry(int delays)
    {
        var slept = new List<TimeSpan>();
        var policy = new RetryPolicy(
            Enumerable.Range(1, delays).Select(i => TimeSpan.FromSeconds(i)).ToArray(),
            (delay, _) => { slept.Add(delay); return Task.CompletedTask; });
        return (policy, slept);
    }

    [Fact]
    public async Task Transient_statuses_are_retried_up_to_delays_plus_one_and_the_last_response_returned()
    {
        foreach (var status in new[] { HttpStatusCode.BadGateway, HttpStatusCode.RequestTimeout, HttpStatusCode.TooManyRequests })
        {
            var (policy, slept) = Retry(2);
            var attempts = 0;
            // Each reply body holds its attempt number, so reading "3" proves the last response is
            // the one returned.
            var response = await policy.ExecuteAsync(_ => Task.FromResult(Reply(status, $"{++attempts}")), CancellationToken.None);
            Assert.Equal((status, 3), (response.StatusCode, attempts));
            Assert.Equal("3", await response.Content.ReadAsStringAsync());
            Assert.Equal([TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2)], slept);
        }

        // 404 is not treated as transient: there is one try and no sleep.
        var (policy404, none) = Retry(3);
        var tries = 0;
        Assert.Equal(HttpStatusCode.NotFound,
            (await policy404.ExecuteAsync(_ => { tries++; return Task.FromResult(Reply(HttpStatusCode.NotFound)); }, CancellationToken.None)).StatusCode);
        Assert.Equal((1, 0), (tries, none.Count));
    }

    [Fact]
    public async Task Network_errors_are_retried_but_the_callers_cancellation_is_not()
    {
        var attempts = 0;
        // A connection error and a TaskCanceledException not tied to the caller's token are both
        // retried, and the third attempt succeeds.
        var recovered = await Retry(2).Policy.ExecuteAsync(_ => ++attempts switch
        {
            1 => throw new HttpRequestException("refused"),
            2 => throw new TaskCanceledException("timed out"),
            _ => Task.FromResult(Reply(HttpStatusCode.OK)),
        }, CancellationToken.None);
        Assert.Equal((HttpStatusCode.OK, 3), (recovered.StatusCode, attempts));

        attempts = 0;
        // With one delay there are two attempts; after that the last exception ("reset 2") is
        // rethrown.
        var failing = await Assert.ThrowsAsync<IOException>(() =>
            Retry(1).Policy.ExecuteAsync(_ => throw new IOException($"reset {++attempts}"), CancellationToken.None));
        Assert.Equal(("reset 2", 2), (failing.Message, attempts));

        // A transient status followed by a network error ends on the error, not on a disposed response.
        attempts = 0;
        await Assert.ThrowsAsync<HttpRequestException>(() => Retry(1).Policy.ExecuteAsync(_ => ++attempts == 1
            ? Task.FromResult(Reply(HttpStatusCode.ServiceUnavailable))
            : throw new HttpRequestException("refused"), CancellationToken.None));

        // The 50 ms HttpClient timeout cancels the stalled first request. Because the caller's
        // token is not cancelled, the policy retries, and the second request answers OK.
        using var timingOut = new HttpClient(new StallsOnceHandler()) { Timeout = TimeSpan.FromMilliseconds(50) };
        var afterTimeout = await Retry(1).Policy.ExecuteAsync(ct => timingOut.GetAsync("https://api.test/", ct), CancellationToken.None);
        Assert.Equal(HttpStatusCode.OK, afterTimeout.StatusCode);

        attempts = 0;
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // Once the caller's own token is cancelled, the cancellation is rethrown after the first
        // attempt with no retry.
        await Assert.ThrowsAsync<TaskCanceledException>(() =>
            Retry(2).Policy.ExecuteAsync(ct => { attempts++; throw new TaskCanceledException(null, null, ct); }, cancelled.Token));
        Assert.Equal(1, attempts);
        // An InvalidOperationException propagates out of ExecuteAsync.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Retry(2).Policy.ExecuteAsync(_ => throw new InvalidOperationException(), CancellationToken.None));
    }

    [Fact]
    public async Task The_metadata_token_is_fetched_once_under_concurrency_and_cached_until_55_minutes()
    {
        var release = new TaskCompletionSource();
        var fetched = 0;
        // Each fetch blocks until released, so all eight callers are waiting before any token
        // arrives. The counter numbers the tokens fetched.
        var api = new ApiHandler(_ =>
        {
            release.Task.Wait();
            return Reply(HttpStatusCode.OK, $" token-{Interlocked.Increment(ref fetched)}\n");
        });
        var now = new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);
        // The clock is a delegate over the local now, so the test moves time by assigning to it.
        var provider = new GcpIdentityTokenProvider(new HttpClient(api), () => now);

        var callers = Enumerable.Range(0, 8).Select(_ => Task.Run(() => provider.GetAsync("https://api.test/v1/?a=b", CancellationToken.None))).ToArray();
        // Gives the eight callers time to start and reach the provider before the fetch is let
        // through.
        await Task.Delay(100);
        release.SetResult();
        // Every caller gets token-1, with the surrounding space and newline trimmed, and only one
        // request is recorded, so concurrent callers share a single fetch.
        Assert.All(await Task.WhenAll(callers), token => Assert.Equal("token-1", token));

        var request = Assert.Single(api.Requests).Request;
        // The whole audience, including its own query, is escaped into the audience parameter.
        Assert.Equal(
            "http://metadata.google.internal/computeMetadata/v1/instance/service-accounts/default/identity?audience=https%3A%2F%2Fapi.test%2Fv1%2F%3Fa%3Db",
            request.RequestUri!.AbsoluteUri);
        Assert.Equal("Google", Header(request, "Metadata-Flavor"));

        // At 54 min 59 s after the fetch the cached token is still returned, even for a different
        // audience. One more second reaches 55 minutes and forces a second fetch.
        now = now.AddMinutes(54).AddSeconds(59);
        Assert.Equal("token-1", await provider.GetAsync("other", CancellationToken.None));
        now = now.AddSeconds(1);
        Assert.Equal("token-2", await provider.GetAsync("other", CancellationToken.None));

        // A non-success answer from the metadata endpoint throws HttpRequestException.
        var failing = new GcpIdentityTokenProvider(new HttpClient(new ApiHandler(_ => Reply(HttpStatusCode.NotFound))));
        await Assert.ThrowsAsync<HttpRequestException>(() => failing.GetAsync("a", CancellationToken.None));
    }

    [Fact]
    public async Task The_local_dev_client_prints_each_call_and_returns_sample_rows()
    {
        // The local client writes to Console.Out, so output is redirected to a StringWriter and
        // restored in finally.
        var client = new LocalDevPlatformClient(Context);
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            await client.SubmitScoreAsync("p-1", 9, null, CancellationToken.None);
            var two = await client.GetLeaderboardAsync(2, "me", CancellationToken.None);
            // A viewer missing from the top rows is appended with rank 99 and name You. A viewer
            // already listed adds nothing.
            Assert.Equal(["player-001", "player-002", "me"], two.Select(r => r.PlayerId));
            Assert.Equal((99, "You"), (two[2].Rank, two[2].DisplayName));
            Assert.Equal(["player-001", "player-002"], (await client.GetLeaderboardAsync(2, "player-002", CancellationToken.None)).Select(r => r.PlayerId));
            Assert.Equal(["player-003"], (await client.GetLeaderboardAsync(-1, "player-003", CancellationToken.None)).Select(r => r.PlayerId));
            Assert.Equal(3, (await client.GetLeaderboardAsync(10, null, CancellationToken.None)).Count);
            await client.LogAsync("hi", LogLevel.Warning, null, CancellationToken.None);
            Assert.True(await client.VerifySessionAsync("p-1", "t", CancellationToken.None));
            // Call results are default values here: null for a reference type and 0 for int.
            Assert.Null(await client.CallFunctionAsync<Sum>("adder", new { }, "v2", CancellationToken.None));
            Assert.Equal(0, await client.CallFunctionAsync<int>("adder", new { }, null, CancellationToken.None));
        }
        finally
        {
            Console.SetOut(console);
        }

        // Each of the nine calls prints one line, so the indices below follow call order.
        var lines = output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("[platform/local] submit_score slug=arena player=p-1 score=9", lines[0]);
        Assert.StartsWith("[platform/local] get_leaderboard slug=arena top=2 viewer=me", lines[1]);
        Assert.Contains("top=10 viewer=-", lines[4]);
        Assert.Equal("[platform/local] log slug=arena level=Warning msg=hi", lines[5]);
        Assert.Equal("[platform/local] verify_session player=p-1 (always allow)", lines[6]);
        // A requested version is reported as ignored locally.
        Assert.StartsWith("[platform/local] call_function target=adder version=v2 IGNORED", lines[7]);
        Assert.StartsWith("[platform/local] call_function target=adder (local dev", lines[8]);
        Assert.Equal(9, lines.Length);
    }
}
