using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelbeTec.Sdk.Hosting.Uplink;

/// <summary>One row in <c>data_changes_result.rows</c>. <see cref="Op"/> tags
/// the row (<c>upsert</c>/<c>tombstone</c>) and defaults to <c>upsert</c>.
/// <see cref="Data"/> is structured JSON. <see cref="Authority"/> carries the
/// row's authority stamp (see <see cref="UplinkAuthorityStamp"/>).</summary>
internal sealed record UplinkDataChangeRow
{
    /// <summary>Extension entity identifier.</summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    /// <summary>Row operation tag: "upsert" or "tombstone".</summary>
    [JsonPropertyName("op")]
    public string Op { get; init; } = "upsert";

    /// <summary>Row payload: a structured JSON object; an absent wire value
    /// is a default element.</summary>
    [JsonPropertyName("data")]
    public JsonElement Data { get; init; }

    /// <summary>The row's authority stamp; a new default stamp when
    /// absent.</summary>
    [JsonPropertyName("authority")]
    public UplinkAuthorityStamp Authority { get; init; } = new();
}

/// <summary>Typed <c>data_changes_result</c> with a flat body; an error reply
/// carries <see cref="Error"/> and <see cref="ErrorCode"/>.</summary>
internal sealed record UplinkDataChangesResult
{
    /// <summary>Reply discriminator.</summary>
    [JsonPropertyName("type")]
    public string Type { get; init; } = "data_changes_result";

    /// <summary>Echoed request id (empty allowed).</summary>
    [JsonPropertyName("request_id")]
    public string RequestId { get; init; } = "";

    /// <summary>Echoed row-set identity.</summary>
    [JsonPropertyName("entity")]
    public string Entity { get; init; } = "";

    /// <summary>Echoed client key.</summary>
    [JsonPropertyName("client_key")]
    public string ClientKey { get; init; } = "";

    /// <summary>Row-set epoch.</summary>
    [JsonPropertyName("epoch")]
    public string Epoch { get; init; } = "";

    /// <summary>Full-dump flag.</summary>
    [JsonPropertyName("full")]
    public bool Full { get; init; }

    /// <summary>Changed rows as structured row objects; empty when
    /// absent.</summary>
    [JsonPropertyName("rows")]
    public IReadOnlyList<UplinkDataChangeRow> Rows { get; init; } = [];

    /// <summary>Echoed delivery checkpoint.</summary>
    [JsonPropertyName("through")]
    public string Through { get; init; } = "";

    /// <summary>Continuation cursor.</summary>
    [JsonPropertyName("cursor")]
    public string Cursor { get; init; } = "";

    /// <summary>Error message of an error reply.</summary>
    [JsonPropertyName("error")]
    public string? Error { get; init; }

    /// <summary>Error code of an error reply.</summary>
    [JsonPropertyName("error_code")]
    public int? ErrorCode { get; init; }
}

/// <summary>
/// What the changes handler resolved for the uplink's per-set apply:
/// <c>Full</c>/<c>Rows</c>/<c>Through</c>/<c>Cursor</c> for the state apply,
/// <c>Epoch</c> for the row-set epoch, and <c>Error</c> for an error reply.
/// </summary>
internal sealed record UplinkChangesOutcome(
    string Epoch,
    bool Full,
    IReadOnlyList<UplinkDataChangeRow> Rows,
    string Through,
    string Cursor,
    string Error);

/// <summary>Result of a data query: whether the row was found, the row, and an error.</summary>
internal sealed record UplinkQueryOutcome(bool Found, JsonElement? Data, string? Error);

/// <summary>Result of a data write as handed back to the caller.</summary>
internal sealed record UplinkWriteOutcome(
    UplinkWriteStatus Status,
    string? OperationId = null,
    string? Epoch = null,
    string? Revision = null,
    bool Deleted = false,
    JsonElement? Data = null,
    string? Rejection = null,
    int? ErrorCode = null,
    string? Detail = null,
    string? RecordId = null)
{
    /// <summary>A write that was never sent, with its reason.</summary>
    public static UplinkWriteOutcome NotSent(string detail) =>
        new(UplinkWriteStatus.NotSent, Detail: detail);

    /// <summary>A write whose result was not confirmed.</summary>
    public static readonly UplinkWriteOutcome Unconfirmed = new(UplinkWriteStatus.Unconfirmed);
}
