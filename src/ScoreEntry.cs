namespace VelbeTec.Sdk;

/// <summary>One leaderboard row.</summary>
/// <param name="Rank">The row's rank.</param>
/// <param name="PlayerId">The player id.</param>
/// <param name="DisplayName">The player's display name, if any.</param>
/// <param name="Score">The submitted score.</param>
/// <param name="RecordedAt">When the score was recorded.</param>
public sealed record ScoreEntry(int Rank, string PlayerId, string? DisplayName, long Score, DateTimeOffset RecordedAt);
