using Microsoft.Extensions.Logging;

namespace VelbeTec.Sdk.Client;

/// <summary>Internal abstraction over the host-call transports the SDK supports.</summary>
internal interface IPlatformClient
{
    /// <summary>Submit a score for the player.</summary>
    Task SubmitScoreAsync(
        string playerId,
        long score,
        object? metadata,
        CancellationToken ct);

    /// <summary>Return the top N scores for the leaderboard.</summary>
    Task<IReadOnlyList<ScoreEntry>> GetLeaderboardAsync(
        int top,
        string? viewerPlayerId,
        CancellationToken ct);

    /// <summary>Emit a log entry from the game server.</summary>
    Task LogAsync(
        string message,
        LogLevel level,
        object? data,
        CancellationToken ct);

    /// <summary>Verify a player session token.</summary>
    Task<bool> VerifySessionAsync(
        string playerId,
        string token,
        CancellationToken ct);

    /// <summary>Call another cloud function and return the response.</summary>
    Task<T?> CallFunctionAsync<T>(
        string slug,
        object body,
        string? version,
        CancellationToken ct);
}
