using System.Net;

namespace VelbeTec.Sdk.Client;

/// <summary>
/// SDK-side default retry: N attempts with capped exponential backoff. Retries transient
/// failures — 5xx statuses, 429 (rate-limited), request-timeout 408, and
/// network/timeout exceptions — but not other 4xx or the caller's own cancellation.
/// </summary>
internal sealed class RetryPolicy
{
    /// <summary>
    /// Each entry is the pause after one failed attempt, so three delays allow four attempts. The
    /// worst-case pauses total 5.25 seconds before the last result comes back.
    /// </summary>
    private static readonly TimeSpan[] DefaultDelays =
    [
        TimeSpan.FromMilliseconds(250),
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(4),
    ];

    private readonly IReadOnlyList<TimeSpan> _delays;
    private readonly Func<TimeSpan, CancellationToken, Task> _sleep;

    /// <summary>
    /// Both arguments are injectable so tests can shorten the delays or replace the sleep. An empty
    /// delay list means one attempt and no retry.
    /// </summary>
    public RetryPolicy(IReadOnlyList<TimeSpan>? delays = null, Func<TimeSpan, CancellationToken, Task>? sleep = null)
    {
        _delays = delays ?? DefaultDelays;
        _sleep = sleep ?? Task.Delay;
    }

    public int MaxAttempts => _delays.Count + 1;

    public async Task<HttpResponseMessage> ExecuteAsync(
        Func<CancellationToken, Task<HttpResponseMessage>> send, CancellationToken ct)
    {
        Exception? lastException = null;
        HttpResponseMessage? lastResponse = null;

        for (var attempt = 0; attempt < MaxAttempts; attempt++)
        {
            try
            {
                // Disposes the previous transient response before sending again, so only the most
                // recent response stays open for the caller, and a disposed one is never returned.
                lastResponse?.Dispose();
                lastResponse = null;
                lastResponse = await send(ct);
                // Any non-transient status, including 4xx errors, is returned at once for the
                // caller to handle.
                if (!IsTransientStatus(lastResponse.StatusCode))
                    return lastResponse;
            }
            catch (Exception ex) when (IsTransientException(ex))
            {
                lastException = ex;
            }

            // No sleep follows the final attempt; the loop ends and reports its result.
            if (attempt < _delays.Count)
            {
                try
                {
                    await _sleep(_delays[attempt], ct);
                }
                catch
                {
                    // A cancelled sleep ends the call, so the held transient response is released.
                    lastResponse?.Dispose();
                    throw;
                }
            }
        }

        // The last attempt decides: its transient response is returned, or, if it threw, its
        // exception is. An earlier 503 followed by a network error ends on the network error.
        if (lastResponse is not null)
            return lastResponse;

        throw lastException ?? new InvalidOperationException("Retry loop exited without a response.");
    }

    internal static bool IsTransientStatus(HttpStatusCode status)
        => (int)status >= 500 || status == HttpStatusCode.RequestTimeout || status == HttpStatusCode.TooManyRequests;

    /// <summary>
    /// A TaskCanceledException counts as transient when its token is not cancelled, or when it
    /// wraps a TimeoutException, which separates an HttpClient timeout from the caller cancelling.
    /// </summary>
    internal static bool IsTransientException(Exception ex) => ex is HttpRequestException or IOException or
        System.Net.Sockets.SocketException
        or TaskCanceledException
        // HttpClient wraps a timeout as TaskCanceledException("...timed out after ...") around a
        // TimeoutException, with its own already-cancelled token. A plain caller cancellation
        // must not be retried.
        { CancellationToken.IsCancellationRequested: false }
        or TaskCanceledException { InnerException: TimeoutException };
}
