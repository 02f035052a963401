/*
 * Immutable JSON body whose properties serialize under the snake_case names given by
 * JsonPropertyName; Message is its only non-nullable field.
 */
using System.Text.Json.Serialization;

namespace VelbeTec.Sdk.Client.Protocol;

internal sealed record LogRequest(
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("level")] string? Level,
    [property: JsonPropertyName("data")] object? Data,
    [property: JsonPropertyName("function_slug")] string? FunctionSlug,
    [property: JsonPropertyName("function_id")] string? FunctionId);
