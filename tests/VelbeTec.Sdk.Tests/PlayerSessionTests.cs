/*
 * Tests PlayerSession over a real loopback TCP connection, wrapped on each end as a raw WebSocket
 * so that sends, closes and aborts reach a live peer. ConnectAsync returns the session built
 * around the server socket together with both sockets. Tests read frames on the client side and
 * inspect the server socket's state. They cover ordering under concurrent senders, normal and
 * operator close handshakes, abort, and disposal when the peer never answers a close.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;

namespace VelbeTec.Sdk.Tests;

public class PlayerSessionTests
{
    /// <summary>
    /// Each read creates a fresh 30-second token, so a hung receive fails the test instead of
    /// blocking it.
    /// </summary>
    private static CancellationToken Timeout => new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    private static async Task<(PlayerSession Session, WebSocket Client, WebSocket Server)> ConnectAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var accepted = await listener.AcceptTcpClientAsync();
        // Only one connection is needed, so the listener stops after accepting; the accepted
        // connection stays open.
        listener.Stop();
        // CreateFromStream skips the HTTP upgrade, and the infinite keep-alive interval turns off
        // pings, so no extra frames mix into the data.
        var server = WebSocket.CreateFromStream(accepted.GetStream(), isServer: true, subProtocol: null, System.Threading.Timeout.InfiniteTimeSpan);
        var clientSocket = WebSocket.CreateFromStream(client.GetStream(), isServer: false, subProtocol: null, System.Threading.Timeout.InfiniteTimeSpan);
        return (new PlayerSession("p-1", "Ada", new Dictionary<string, string>(), server, CancellationToken.None), clientSocket, server);
    }

    private static async Task<(WebSocketReceiveResult Result, byte[] Data)> ReceiveAsync(WebSocket socket)
    {
        var data = new MemoryStream();
        var buffer = new byte[256];
        WebSocketReceiveResult result;
        // Reads until EndOfMessage so a message split across 256-byte reads comes back whole.
        do
        {
            result = await socket.ReceiveAsync(buffer, Timeout);
            data.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return (result, data.ToArray());
    }

    [Fact]
    public async Task Frames_from_concurrent_senders_arrive_whole_and_in_each_senders_order()
    {
        var (session, client, _) = await ConnectAsync();
        const int senders = 4, perSender = 25;
        var sending = Enumerable.Range(0, senders).Select(s => Task.Run(async () =>
        {
            for (var i = 0; i < perSender; i++)
                await (i % 2 == 0
                    ? session.SendTextAsync($"{s}:{i}")
                    : session.SendBinaryAsync(new byte[] { (byte)s, (byte)i }));
        })).ToArray();

        var next = new int[senders];
        for (var n = 0; n < senders * perSender; n++)
        {
            var (result, data) = await ReceiveAsync(client);
            var (sender, index) = result.MessageType == WebSocketMessageType.Text
                ? (int.Parse(Encoding.UTF8.GetString(data).Split(':')[0]), int.Parse(Encoding.UTF8.GetString(data).Split(':')[1]))
                : (data[0], data[1]);
            // Senders may interleave, but each sender's indices must arrive in order. Each message
            // must also parse as one whole frame of the expected type.
            Assert.Equal(next[sender]++, index);
            Assert.Equal(index % 2 == 0 ? WebSocketMessageType.Text : WebSocketMessageType.Binary, result.MessageType);
        }

        await Task.WhenAll(sending);
        Assert.All(next, count => Assert.Equal(perSender, count));
        session.Abort();
    }

    [Fact]
    public async Task Close_sends_a_normal_closure_and_later_sends_are_refused()
    {
        var (session, client, server) = await ConnectAsync();
        Assert.True(session.TrySendText("hello"));
        Assert.Equal("hello", Encoding.UTF8.GetString((await ReceiveAsync(client)).Data));

        // The session's close cannot finish, with the socket Closed, until the client answers the
        // close below.
        var closing = session.CloseAsync("bye");
        var (close, _) = await ReceiveAsync(client);
        Assert.Equal((WebSocketMessageType.Close, WebSocketCloseStatus.NormalClosure, "bye"),
            (close.MessageType, close.CloseStatus, close.CloseStatusDescription));
        await client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", Timeout);
        await closing;

        Assert.Equal(WebSocketState.Closed, server.State);
        // After the close, TrySendText reports false while SendTextAsync throws.
        Assert.False(session.TrySendText("late"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.SendTextAsync("late"));
        await session.DisposeAsync();
    }

    [Fact]
    public async Task Abort_drops_the_socket_and_dispose_still_completes()
    {
        var (session, client, server) = await ConnectAsync();
        // Abort acts at once: the server socket is Aborted and the client's read fails.
        session.Abort();
        Assert.Equal(WebSocketState.Aborted, server.State);
        Assert.False(session.TrySendText("late"));
        await Assert.ThrowsAnyAsync<Exception>(() => ReceiveAsync(client));
        await session.DisposeAsync();
    }

    [Fact]
    public async Task Dispose_ends_within_the_bound_when_the_peer_never_answers_the_close()
    {
        var (session, _, server) = await ConnectAsync();
        // The client never answers the close, so disposal must end by itself; the 10-second wait
        // bounds the test.
        await session.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.NotEqual(WebSocketState.Open, server.State);
    }

    [Fact]
    public async Task An_operator_close_sends_a_policy_violation()
    {
        var (session, client, _) = await ConnectAsync();
        // An operator close sends PolicyViolation instead of NormalClosure and sets
        // RemovedByOperator.
        var closing = session.CloseForOperatorAsync("kicked");
        var (close, _) = await ReceiveAsync(client);
        Assert.Equal((WebSocketCloseStatus.PolicyViolation, "kicked"), (close.CloseStatus, close.CloseStatusDescription));
        await client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", Timeout);
        await closing;

        Assert.True(session.RemovedByOperator);
        Assert.False(session.TrySendText("late"));
        await session.DisposeAsync();
    }
}
