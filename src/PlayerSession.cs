using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;

namespace VelbeTec.Sdk;

/// <summary>A live client session.
/// Sending: outbound frames go through a bounded queue drained by ONE background loop. WebSocket.SendAsync must not
/// overlap another send on the same socket; the queue is the guard: handlers can call SendTextAsync and
/// SendBinaryAsync concurrently and the loop serializes. A send attempt never outlives the session — Abort, a close,
/// and a failed send all end the loop. An operator close sends a policy-violation close and aborts the socket if the
/// close handshake has not finished within a bounded time.</summary>
public sealed class PlayerSession : IAsyncDisposable
{
    internal static readonly TimeSpan OperatorCloseHandshakeBound = TimeSpan.FromSeconds(2);

    private readonly WebSocket _socket;
    private readonly Channel<OutboundFrame> _outbox;
    private readonly CancellationTokenSource _cts;
    private readonly Task _sendLoop;
    private int _closed;
    private int _removedByOperator;

    public string Id { get; }
    public string? AdmittedRoomName { get; }
    /// <summary>Supplied by the client; advisory only.</summary>
    public string DisplayName { get; }
    /// <summary>The upgrade request headers, preserved exactly. Never logged.</summary>
    public IReadOnlyDictionary<string, string> Headers { get; }
    public DateTimeOffset ConnectedAt { get; }

    internal PlayerSession(
        string id,
        string displayName,
        IReadOnlyDictionary<string, string> headers,
        WebSocket socket,
        CancellationToken hostCt,
        string? admittedRoomName = null)
    {
        this.Id = id;
        this.AdmittedRoomName = admittedRoomName;
        this.DisplayName = displayName;
        this.Headers = headers;
        this.ConnectedAt = DateTimeOffset.UtcNow;
        _socket = socket;
        // Capacity 64 with Wait: awaiting senders park until the loop drains a frame. SingleReader
        // holds because only the send loop reads.
        _outbox = Channel.CreateBounded<OutboundFrame>(new BoundedChannelOptions(64)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = false,
        });
        // Linked to the host token, so host shutdown also cancels the send loop, as Abort and
        // CloseAsync do.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(hostCt);
        // Started here and never restarted. The one reader is what keeps SendAsync calls from
        // overlapping.
        _sendLoop = Task.Run(() => this.SendLoopAsync(_cts.Token));
    }

    /// <summary>Awaits queue space; the backpressure for every sender.</summary>
    public Task SendTextAsync(string text, CancellationToken ct = default)
    {
        var data = Encoding.UTF8.GetBytes(text);
        return this.EnqueueAsync(new OutboundFrame(data, IsText: true), ct);
    }

    /// <summary>Awaits queue space, like SendTextAsync.</summary>
    public Task SendBinaryAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default)
    {
        // Copied so the caller may reuse its buffer as soon as this returns, while the frame still
        // waits in the queue.
        return this.EnqueueAsync(new OutboundFrame(data.ToArray(), IsText: false), ct);
    }

    /// <summary>Fire-and-forget; false once the session is closed or the queue is full.</summary>
    public bool TrySendText(string text)
    {
        // A close racing past this check completes the writer, so TryWrite fails. Abort then
        // returns at once because _closed is already set.
        if (Volatile.Read(ref _closed) != 0)
            return false;

        if (_outbox.Writer.TryWrite(new OutboundFrame(Encoding.UTF8.GetBytes(text), IsText: true)))
            return true;
        // Queue full → the receiver is not keeping up: applying back-pressure would stall the caller (often a
        // broadcast loop). Treat a full outbound buffer as a dead link and drop it.
        this.Abort();
        return false;
    }

    internal bool RemovedByOperator => Volatile.Read(ref _removedByOperator) == 1;

    internal async Task CloseForOperatorAsync(string reason)
    {
        // The operator flag is claimed first. If a plain close already claimed _closed, the
        // session stays marked as operator-removed but sends nothing.
        if (Interlocked.Exchange(ref _removedByOperator, 1) == 1)
            return;
        if (Interlocked.Exchange(ref _closed, 1) == 1)
            return;

        // Completing the writer makes later enqueues fail and lets the loop end once the queue is
        // empty.
        _outbox.Writer.TryComplete();
        try
        {
            if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await _socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, reason, CancellationToken.None);
        }
        catch
        {
            _socket.Abort();
        }

        // Always waits the full bound, even when the handshake ends early. The socket is aborted
        // only if the peer has not finished closing by then.
        await Task.Delay(OperatorCloseHandshakeBound);
        if (_socket.State != WebSocketState.Closed)
            _socket.Abort();
    }

    public void Abort()
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0)
            return;

        _outbox.Writer.TryComplete();
        // Cancelling stops a send already in progress, not just the wait for the next frame.
        _cts.Cancel();
        _socket.Abort();
    }

    public Task CloseAsync(string? reason = null, CancellationToken ct = default) =>
        this.CloseAsync(WebSocketCloseStatus.NormalClosure, reason, ct);

    public async Task CloseAsync(WebSocketCloseStatus status, string? reason = null, CancellationToken ct = default)
    {
        if (Interlocked.Exchange(ref _closed, 1) == 1)
            return;

        _outbox.Writer.TryComplete();
        // Without a caller token the handshake gets the operator close's bound, so a peer that
        // never answers cannot hold the close (or DisposeAsync) open; the socket is then aborted.
        using var bound = ct.CanBeCanceled ? null : new CancellationTokenSource(OperatorCloseHandshakeBound);
        try
        {
            if (_socket.State == WebSocketState.Open)
                await _socket.CloseAsync(status, reason ?? "closed", bound?.Token ?? ct);
            else if (_socket.State == WebSocketState.CloseReceived)
                await _socket.CloseOutputAsync(status, reason ?? "closed", bound?.Token ?? ct);
        }
        catch
        {
            _socket.Abort();
        }

        // Cancelled after the close attempt, so the loop ends even if frames are still queued.
        _cts.Cancel();
    }

    public async ValueTask DisposeAsync()
    {
        // Returns at once if already closed, so disposing after Abort still waits for the loop and
        // disposes the token source.
        await this.CloseAsync();
        try
        {
            // Loop exceptions are swallowed here, so DisposeAsync does not throw because a send
            // failed.
            await _sendLoop;
        }
        catch
        {
        }

        _cts.Dispose();
    }

    private async Task EnqueueAsync(OutboundFrame frame, CancellationToken ct)
    {
        // A close that lands after this check makes WriteAsync throw instead, because the writer
        // is completed.
        if (Volatile.Read(ref _closed) == 1)
            throw new InvalidOperationException("Session is closed.");

        await _outbox.Writer.WriteAsync(frame, ct);
    }

    private async Task SendLoopAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var frame in _outbox.Reader.ReadAllAsync(ct))
            {
                // Any state other than Open ends the loop, and frames still queued are dropped.
                if (_socket.State != WebSocketState.Open)
                    return;

                await _socket.SendAsync(
                    new ArraySegment<byte>(frame.Data),
                    frame.IsText ? WebSocketMessageType.Text : WebSocketMessageType.Binary,
                    true,
                    ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (WebSocketException)
        {
            // A failed send closes the whole session, so later TrySendText calls return false and
            // pending writers see the completed queue.
            this.Abort();
        }
    }

    private readonly record struct OutboundFrame(byte[] Data, bool IsText);
}
