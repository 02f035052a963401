/*
 * JSON body pairing a player id with a 64-bit score and optional metadata, under snake_case names.
 */
using System.Text.Json.Serialization;

namespace VelbeTec.Sdk.Client.Protocol;

internal sealed record SubmitScoreRequest(
    [property: JsonPropertyName("player_id")] string PlayerId,
    [property: JsonPropertyName("score")] long Score,
    [property: JsonPropertyName("metadata")] object? Metadata);
