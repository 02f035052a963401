/*
 * Defines the JSON shape of a room control action and the result sent back for it, with snake_case
 * wire names fixed per property by JsonPropertyName.
 */
using System.Text.Json.Serialization;

namespace VelbeTec.Sdk.Hosting.Uplink;

/// <summary>Room control action delivered inline on the deployment operator link.</summary>
internal sealed record UplinkOperatorRoomAction
{
    [JsonPropertyName("type")]
    public required string Type { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }

    [JsonPropertyName("room_name")]
    public required string RoomName { get; init; }

    [JsonPropertyName("player_id")]
    public required string PlayerId { get; init; }
}

internal sealed record UplinkOperatorRoomActionResult
{
    /// <summary>
    /// Being required, Type must be set in every object initializer and must be present when
    /// System.Text.Json deserializes, so the empty-string default is not what a normally built
    /// result carries.
    /// </summary>
    [JsonPropertyName("type")]
    public required string Type { get; init; } = "";

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; } = "";

    [JsonPropertyName("ok")]
    public required bool Ok { get; init; }

    /// <summary>
    /// When Reason is null it is left out of the JSON, so such a result serializes as type,
    /// request_id and ok alone.
    /// </summary>
    [JsonPropertyName("reason")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; init; }
}
