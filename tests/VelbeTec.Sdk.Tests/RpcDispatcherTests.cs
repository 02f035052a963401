/*
 * Tests RpcDispatcher, which maps the [Rpc] methods of a target type to names and invokes them
 * from a base64 string holding a JSON array of positional arguments. Game gathers the binding
 * cases: defaulted parameters, a trailing RpcContext filled by the dispatcher, and an object whose
 * PlayerId gets overwritten. It also covers async and RpcResult returns, a custom name, and a name
 * taken over by a derived type. Call encodes the JSON and dispatches with a fixed payload player
 * id and name and an optional caller.
 */
using System.Text;
using VelbeTec.Sdk.Rpc;

namespace VelbeTec.Sdk.Tests;

public class RpcDispatcherTests
{
    public sealed class Move
    {
        public string? PlayerId { get; set; }
        public int X { get; set; }
    }

    public class Game
    {
        /// <summary>
        /// context is not read from the JSON array; it carries the method name and caller. times
        /// uses its default when the array is shorter.
        /// </summary>
        [Rpc]
        public string Greet(string name, int times = 2, RpcContext? context = null) =>
            $"{string.Concat(Enumerable.Repeat(name, times))}|{context?.MethodName}|{context?.Player?.Id}|{context?.Caller?.ProjectId}";

        [Rpc]
        public Move Step(Move move) => move;

        [Rpc("score.get")]
        public async Task<int> Score(int a)
        {
            await Task.Yield();
            return a * 10;
        }

        [Rpc]
        public async Task Touch(bool flag) => await Task.Yield();

        [Rpc]
        public RpcResult<string> Ok() => RpcResult<string>.Ok("fine");

        [Rpc]
        public Task<RpcResult<int>> Fail(string? error) => Task.FromResult(RpcResult<int>.Fail(error));

        [Rpc]
        public virtual string Who() => "base";

        /// <summary>
        /// Without [Rpc] this method cannot be dispatched.
        /// </summary>
        public string NotExposed() => "hidden";
    }

    public class DerivedGame : Game
    {
        /// <summary>
        /// This registers under the base method's name Who, and for DerivedGame this method is the
        /// one dispatched.
        /// </summary>
        [Rpc("Who")]
        public string WhoDerived() => "derived";
    }

    public class NoRpcs
    {
        public void Plain() { }
    }

    private static readonly CallerInfo PlayerCaller = new(CallerKind.Player, "proj", "", "", "verified", []);

    private static Task<object?> Call<T>(T target, string method, string json, CallerInfo? caller = null) where T : notnull =>
        RpcDispatcher.For<T>().DispatchAsync(
            target, new RpcRequestContext(method, "payload-player", "Ada", B64(json), caller), CancellationToken.None);

    private static string B64(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json));

    [Fact]
    public async Task Dispatches_positional_base64_json_with_defaults_and_a_trailing_context()
    {
        // ["ab"] with times defaulting to 2 gives "abab", and the context supplies the method
        // name, the verified player id and the project.
        Assert.Equal("abab|Greet|verified|proj", await Call(new Game(), "Greet", """["ab"]""", PlayerCaller));
        // With no caller, the player and project parts are empty.
        Assert.Equal("zzz|Greet||", await Call(new Game(), "Greet", """["z", 3]"""));
    }

    [Fact]
    public async Task The_verified_player_id_is_written_over_a_bound_argument()
    {
        // The payload's playerId is replaced with the verified player id; without a player caller
        // it is kept as sent.
        var moved = (Move)(await Call(new Game(), "Step", """[{"playerId":"forged","x":4}]""", PlayerCaller))!;
        Assert.Equal(("verified", 4), (moved.PlayerId, moved.X));

        var anonymous = (Move)(await Call(new Game(), "Step", """[{"playerId":"forged","x":4}]"""))!;
        Assert.Equal("forged", anonymous.PlayerId);
    }

    [Fact]
    public async Task Task_results_and_rpc_results_are_unwrapped()
    {
        // Task<int> results are awaited and unwrapped. A plain Task gives null, and Ok gives its
        // value. Fail gives an RpcFailure whose blank error is replaced by DefaultError.
        Assert.Equal(70, await Call(new Game(), "score.get", "[7]"));
        Assert.Null(await Call(new Game(), "Touch", "[true]"));
        // An empty payload string binds a method that has no parameters.
        Assert.Equal("fine", await Call(new Game(), "Ok", ""));
        Assert.Equal("nope", Assert.IsType<RpcFailure>(await Call(new Game(), "Fail", """["nope"]""")).Error);
        Assert.Equal(RpcFailure.DefaultError, Assert.IsType<RpcFailure>(await Call(new Game(), "Fail", "[\" \"]")).Error);
    }

    [Fact]
    public async Task Method_keys_come_from_the_attribute_and_a_derived_method_wins()
    {
        var dispatcher = RpcDispatcher.For<DerivedGame>();
        Assert.True(dispatcher.HasMethod("score.get"));
        Assert.False(dispatcher.HasMethod("Score"));
        Assert.False(dispatcher.HasMethod("NotExposed"));
        Assert.False(dispatcher.IsEmpty);
        Assert.True(RpcDispatcher.For<NoRpcs>().IsEmpty);
        Assert.Equal("derived", await Call(new DerivedGame(), "Who", ""));
        Assert.Equal("base", await Call(new Game(), "Who", ""));
        // Method names are matched case-sensitively.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Call(new Game(), "who", ""));
    }

    [Fact]
    public async Task Payloads_that_do_not_bind_throw_a_bind_exception()
    {
        var game = new Game();
        var invalid = new Dictionary<string, string>
        {
            ["not valid base64"] = "not base64!",
            ["not valid JSON"] = B64("[1,"),
            ["must be a JSON array"] = B64("""{"a":1}"""),
            ["carries 2 positional argument(s)"] = B64("[1, 2]"),
        };
        // Each bad payload must throw RpcBindException with the key text in its message.
        foreach (var (message, payload) in invalid)
        {
            var ex = await Assert.ThrowsAsync<RpcBindException>(() => RpcDispatcher.For<Game>().DispatchAsync(
                game, new RpcRequestContext("score.get", "", "", payload), CancellationToken.None));
            Assert.Contains(message, ex.Message);
        }

        // The int parameter needs a usable element: an empty array, a null or a string each fail
        // to bind.
        Assert.Contains("is missing", (await Assert.ThrowsAsync<RpcBindException>(() => Call(game, "score.get", "[]"))).Message);
        Assert.Contains("cannot be null", (await Assert.ThrowsAsync<RpcBindException>(() => Call(game, "score.get", "[null]"))).Message);
        Assert.Contains("failed to bind", (await Assert.ThrowsAsync<RpcBindException>(() => Call(game, "score.get", """["x"]"""))).Message);
    }
}
