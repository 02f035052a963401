/*
 * Declares the JSON request and response records for host calls that verify sessions, call other
 * functions and read leaderboards. Each property is bound to a snake_case field name, which
 * System.Text.Json uses when it serializes and deserializes.
 */
using System.Text.Json.Serialization;

namespace VelbeTec.Sdk.Client.Protocol;

internal sealed record VerifySessionRequest(
    [property: JsonPropertyName("player_id")] string PlayerId,
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("function_id")] string FunctionId);

internal sealed record VerifySessionResponse(
    [property: JsonPropertyName("valid")] bool Valid,
    [property: JsonPropertyName("display_name")] string DisplayName);

/// <summary>
/// Unlike VerifySessionRequest, this request carries no function id.
/// </summary>
internal sealed record VerifyRuntimeSessionRequest(
    [property: JsonPropertyName("player_id")] string PlayerId,
    [property: JsonPropertyName("token")] string Token);

/// <summary>
/// Returns a reason string where VerifySessionResponse returns a display name.
/// </summary>
internal sealed record VerifyRuntimeSessionResponse(
    [property: JsonPropertyName("valid")] bool Valid,
    [property: JsonPropertyName("reason")] string Reason);

/// <summary>
/// TargetVersion defaults to null, and default serializer options still write it as a null
/// "target_version".
/// </summary>
internal sealed record CallFunctionRequest(
    [property: JsonPropertyName("target_slug")] string TargetSlug,
    [property: JsonPropertyName("body")] object Body,
    [property: JsonPropertyName("caller_function_id")] string CallerFunctionId,
    [property: JsonPropertyName("target_version")] string? TargetVersion = null);

internal sealed record LeaderboardResponse(
    [property: JsonPropertyName("entries")] IReadOnlyList<LeaderboardEntryDto> Entries);

/// <summary>
/// RecordedAt must arrive in a date format that System.Text.Json can parse as DateTimeOffset, such
/// as ISO 8601.
/// </summary>
internal sealed record LeaderboardEntryDto(
    [property: JsonPropertyName("rank")] int Rank,
    [property: JsonPropertyName("player_id")] string PlayerId,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("score")] long Score,
    [property: JsonPropertyName("recorded_at")] DateTimeOffset RecordedAt);
