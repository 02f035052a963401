/*
 * Defines the JSON messages for a room's lifecycle: a notice that the workload process ended, the
 * room create command with optional launch details, and the reply to that command. Each record
 * presets its own type string, so callers fill in only the payload. Fields marked WhenWritingNull
 * are dropped from the output when null, while the rest are always written.
 */
using System.Text.Json.Serialization;

namespace VelbeTec.Sdk.Hosting.Uplink;

/// <summary>Root workload ended after connect; SDK owns stderr and exit details.</summary>
internal sealed record UplinkProcessEnded
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "process_ended";

    [JsonPropertyName("room_name")]
    public string RoomName { get; init; } = "";

    [JsonPropertyName("deployment_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DeploymentId { get; init; }

    /// <summary>
    /// Reason is "exited" unless set, and it is always written.
    /// </summary>
    [JsonPropertyName("reason")]
    public string Reason { get; init; } = "exited";

    [JsonPropertyName("detail")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Detail { get; init; }

    /// <summary>
    /// ExitCode is nullable so that an unknown code is omitted rather than sent as 0.
    /// </summary>
    [JsonPropertyName("exit_code")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ExitCode { get; init; }

    [JsonPropertyName("signal")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Signal { get; init; }

    /// <summary>
    /// OomKilled is a plain bool that is always written, false unless set.
    /// </summary>
    [JsonPropertyName("oom_killed")]
    public bool OomKilled { get; init; }
}

/// <summary>First JSON command the operator sends after TCP connect.</summary>
internal sealed record UplinkRoomCreate
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "room_create";

    [JsonPropertyName("room_name")]
    public string RoomName { get; init; } = "";

    /// <summary>
    /// Attributes is kept as raw JSON instead of a typed object. It has no ignore condition, so a
    /// null value is written as null.
    /// </summary>
    [JsonPropertyName("attributes")]
    public System.Text.Json.JsonElement? Attributes { get; init; }

    /// <summary>
    /// Launch may be absent. If it is present, all three of its members are required, so
    /// deserialization fails when any one of them is missing.
    /// </summary>
    [JsonPropertyName("launch")]
    public UplinkRoomLaunch? Launch { get; init; }
}

internal sealed record UplinkRoomLaunch
{
    [JsonPropertyName("deployment_id")]
    public required string DeploymentId { get; init; }

    [JsonPropertyName("deployment_token")]
    public required string DeploymentToken { get; init; }

    [JsonPropertyName("image_ref")]
    public required string ImageRef { get; init; }
}

/// <summary>Reply after operator RoomCreate (inside the same JSON line session).</summary>
internal sealed record UplinkRoomCreateResult
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "room_create_result";

    [JsonPropertyName("room_name")]
    public string RoomName { get; init; } = "";

    /// <summary>
    /// Ok stays false unless it is set explicitly.
    /// </summary>
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("reason")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; init; }

    [JsonPropertyName("detail")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Detail { get; init; }
}
