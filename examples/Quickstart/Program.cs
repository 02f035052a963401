/*
 * Exercises three SDK paths in one process and prints each result. First it answers a cloud
 * function invocation that is built by hand from player headers and a JSON body. Next it
 * dispatches base64 JSON arguments to an attributed RPC method. Last it encodes a world frame to
 * bytes with a layout set and decodes it back to JSON. The RPC step reuses the caller parsed from
 * the first request's headers.
 */
using System.Text;
using System.Text.Json;
using VelbeTec.Sdk;
using VelbeTec.Sdk.Rpc;
using VelbeTec.Sdk.Wire;

// 1. A cloud function answers an invocation that a player made.
var headers = new Dictionary<string, string>
{
    ["X-Velbetec-Caller-Kind"] = "player",
    ["X-Velbetec-Player-Id"] = "player-42",
    ["X-Velbetec-Player-Providers"] = "google, steam",
};
var request = new FunctionRequest("POST", "/greet", new Dictionary<string, string>(), headers,
    Encoding.UTF8.GetBytes("""{"name":"Ada"}"""));
var response = await new Greeter().HandleAsync(request);
Console.WriteLine($"response {response.Status}: {Encoding.UTF8.GetString(response.Body.Span)}");

// 2. An RPC call: positional JSON arguments, base64-encoded.
var rpc = new RpcRequestContext("add", "player-42", "Ada",
    Convert.ToBase64String(Encoding.UTF8.GetBytes("[2, 3]")), request.Caller);
// The dispatcher binds the array [2, 3] by position to a and b, so the printed result is 5.
var result = await RpcDispatcher.For<Calculator>().DispatchAsync(new Calculator(), rpc, CancellationToken.None);
Console.WriteLine($"rpc add: {result}");

// 3. A state_sample world frame, encoded with the entity's layout and decoded back.
var layouts = new WireLayoutSet(
    [new WireLayout("ship", [new WireField(1, "x", WireKind.Number), new WireField(2, "name", WireKind.String)], wireId: 1)],
    []);
// JsonDocument rents pooled memory, so the parsed frame is disposed when the program ends.
using var frame = JsonDocument.Parse("""{"type":"state_sample","entity":"ship","seq":7,"data":{"x":1.5,"name":"Vega"}}""");
var bytes = WorldFrames.Encode(frame.RootElement, layouts, WorldFrames.UnreliableChannel);
Console.WriteLine($"frame ({bytes.Length} bytes): {Encoding.UTF8.GetString(WorldFrames.DecodeToJson(bytes, layouts))}");

sealed class Greeter : IPlatformFunction
{
    public Task<FunctionResponse> HandleAsync(FunctionRequest request, CancellationToken ct = default)
    {
        var body = request.GetJson<GreetBody>();
        // Only a caller of kind player with a non-blank id yields a Player. Any other caller gets
        // a 401 response.
        return Task.FromResult(request.Player is { } player
            ? FunctionResponse.Json(new { greeting = $"Hello, {body?.Name}", playerId = player.Id, player.Providers })
            : FunctionResponse.Unauthorized());
    }
}

sealed record GreetBody(string Name);

sealed class Calculator
{
    [Rpc("add")]
    public int Add(int a, int b) => a + b;
}
