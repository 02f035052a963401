/*
 * Defines the JSON shapes of message frames, with each record mapping its properties to snake_case
 * keys through System.Text.Json attributes. Each record's Type is preset to its frame name, so an
 * instance serializes with the right type value even when the initializer never sets it. Members
 * marked WhenWritingNull are left out of the output while null rather than written as null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelbeTec.Sdk.Hosting.Uplink;

internal sealed record UplinkSessionTokenFrame
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "session_token";

    [JsonPropertyName("session_token")]
    public string SessionToken { get; init; } = "";

    /// <summary>
    /// With no initializer this stays 0 unless set, and 0 is written out.
    /// </summary>
    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; init; }
}

internal sealed record UplinkDataUpdate
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "data_update";

    [JsonPropertyName("project_id")]
    public string ProjectId { get; init; } = "";

    [JsonPropertyName("client_key")]
    public string ClientKey { get; init; }

    [JsonPropertyName("entity")]
    public string Entity { get; init; } = "";

    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("op")]
    public string Op { get; init; } = "upsert";

    /// <summary>
    /// Held as a JsonElement so the payload's JSON passes through as-is, without a typed model.
    /// </summary>
    [JsonPropertyName("data")]
    public JsonElement Data { get; init; }

    /// <summary>
    /// Omitted from the output while null, whereas a value of 0 is still written.
    /// </summary>
    [JsonPropertyName("version")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? Version { get; init; }

    [JsonPropertyName("authority")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public UplinkAuthorityStamp? Authority { get; init; }
}

internal sealed record UplinkAuthorityStamp
{
    [JsonPropertyName("epoch")]
    public string Epoch { get; init; } = "";

    /// <summary>
    /// Carried as a string rather than a number, with "0" as its default.
    /// </summary>
    [JsonPropertyName("revision")]
    public string Revision { get; init; } = "0";

    /// <summary>
    /// Left out when null, unlike the Through of the subscribe ack, which is always written and
    /// defaults to "0".
    /// </summary>
    [JsonPropertyName("through")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Through { get; init; }
}

internal sealed record UplinkSubscribeDataAck
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "subscribe_data_ack";

    [JsonPropertyName("project_id")]
    public string ProjectId { get; init; } = "";

    [JsonPropertyName("client_key")]
    public string ClientKey { get; init; }

    [JsonPropertyName("entity")]
    public string Entity { get; init; } = "";

    [JsonPropertyName("epoch")]
    public string Epoch { get; init; } = "";

    [JsonPropertyName("through")]
    public string Through { get; init; } = "0";
}

internal sealed record UplinkDataChanges
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "data_changes";

    [JsonPropertyName("request_id")]
    public string RequestId { get; init; } = "";

    [JsonPropertyName("project_id")]
    public string ProjectId { get; init; } = "";

    [JsonPropertyName("client_key")]
    public string ClientKey { get; init; }

    [JsonPropertyName("entity")]
    public string Entity { get; init; } = "";

    [JsonPropertyName("key_path")]
    public string KeyPath { get; init; } = "";

    [JsonPropertyName("epoch")]
    public string Epoch { get; init; } = "";

    [JsonPropertyName("after")]
    public string After { get; init; } = "0";

    /// <summary>
    /// Omitted while null, so the frame carries only After as its starting point.
    /// </summary>
    [JsonPropertyName("cursor")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Cursor { get; init; }
}

/// <summary>
/// The frame has no fields beyond its type.
/// </summary>
internal sealed record UplinkRoomPresence
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "room_presence";
}
