using System.Text.Json;

namespace VelbeTec.Sdk.Hosting.Uplink;

/// <summary>
/// Reply frame for a room join. Ok false with Reason set marks a refused join; the string defaults
/// keep every field non-null when serialized.
/// </summary>
internal sealed record UplinkJoinAck
{
    [System.Text.Json.Serialization.JsonPropertyName("type")]
    public string Type { get; init; } = "join_ack";

    [System.Text.Json.Serialization.JsonPropertyName("room_name")]
    public string RoomName { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("player_id")]
    public string PlayerId { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("reservation_token")]
    public string ReservationToken { get; init; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("reason")]
    public string? Reason { get; init; }
}

internal interface ISdkUplink
{
    bool IsConnected { get; }

    /// <summary>Generation of the current mux connection. Default 0 = "never
    /// bumps" for fakes/local-dev where IsConnected is always false.</summary>
    public int ConnectionGeneration => 0;

    /// <summary>This instance's id. Default null for implementations that
    /// never adopt one.</summary>
    public string? InstanceId => null;

    /// <summary>Best-effort, fire-and-forget publication.</summary>
    void TryPublish(string group, string eventType, JsonElement data);

    /// <summary>Publication with a reliability flag. Default forwards to the
    /// best-effort overload.</summary>
    public void TryPublish(string group, string eventType, JsonElement data, bool reliable)
        => TryPublish(group, eventType, data);

    /// <summary>Structured execution log. Best-effort; returns whether it was
    /// accepted.</summary>
    bool TryLog(string message, string level, JsonElement? data) => false;

    /// <summary>Report a terminated execution unit to the mux. Best-effort;
    /// returns whether the frame was accepted.</summary>
    bool TryReportProcessEnded(UplinkProcessEnded ended) => false;

    /// <summary>Confirmed write lane. The default cannot honour an
    /// expected_revision (resolves NotSent) and otherwise forwards to
    /// TryWriteData, resolving Unconfirmed.</summary>
    Task<UplinkWriteOutcome> WriteDataAsync(string projectId, string entity, string op,
        string id, JsonElement data, string? actingPlayer, string? expectedRevision,
        CancellationToken ct)
    {
        // A conditional write cannot be expressed through the fire-and-forget lane, so it resolves
        // NotSent without sending anything rather than silently dropping the revision check.
        if (!string.IsNullOrEmpty(expectedRevision))
            return Task.FromResult(UplinkWriteOutcome.NotSent(
                "expected_revision needs a deployment with the state authority enabled"));
        // The write is sent unconditionally, but nothing comes back to confirm it, hence the
        // Unconfirmed outcome.
        TryWriteData(projectId, entity, op, id, data, actingPlayer);
        return Task.FromResult(UplinkWriteOutcome.Unconfirmed);
    }

    /// <summary>Query data by entity/id from the platform DB via mux → API roundtrip.</summary>
    Task<JsonElement?> TryQueryDataAsync(string projectId, string entity, string id, CancellationToken ct);

    /// <summary>
    /// Default bridge over the older query call: a found row becomes a success outcome, while "not
    /// found" and "failed" both collapse to null and cannot be told apart.
    /// </summary>
    async Task<UplinkQueryOutcome?> QueryDataAsync(string projectId, string entity, string id,
        CancellationToken ct)
    {
        var legacy = await TryQueryDataAsync(projectId, entity, id, ct);
        return legacy is { } data
            ? new UplinkQueryOutcome(true, data, null)
            : null;
    }

    /// <summary>Cursor-driven bulk read. Default resolves null.</summary>
    Task<UplinkChangesOutcome?> ChangesAsync(string projectId, string clientKey, string entity,
        string keyPath, string epoch, string? after, string? cursor, CancellationToken ct)
        => Task.FromResult<UplinkChangesOutcome?>(null);

    /// <summary>Answers to this instance's own subscriptions (data_sub_ack).</summary>
    void SetSubscribeAckHandler(Action<UplinkSubscribeDataAck> handler) { }

    /// <summary>Set the handler for incoming data_update messages from the mux.</summary>
    void SetDataUpdateHandler(Action<UplinkDataUpdate> handler);

    /// <summary>Ephemeral per-entity world-state sample.</summary>
    bool TrySendStateSample(string entity, string id, JsonElement data) => false;

    /// <summary>Handler for incoming world-state samples (mux → instance).</summary>
    void SetStateSampleHandler(Action<VelbeTec.Sdk.Wire.WorldStateSample> handler) { }

    /// <summary>
    /// Invoked after the link comes back, so a caller can redo its subscriptions. The default never
    /// calls it.
    /// </summary>
    void SetReconnectedHandler(Action handler) { }

    /// <summary>Subscribe to data updates of an entity by key path.</summary>
    void TrySubscribe(string projectId, string clientKey, string entity, string keyPath);

    /// <summary>
    /// The default drops rowDeletes, so implementations without this overload never subscribe to
    /// row deletions.
    /// </summary>
    void TrySubscribe(string projectId, string clientKey, string entity, string keyPath, bool rowDeletes)
        => TrySubscribe(projectId, clientKey, entity, keyPath);

    /// <summary>Remove a subscription.</summary>
    void TryUnsubscribe(string projectId, string clientKey, string entity);

    /// <summary>Authoritative room presence frame (room_presence). Best-effort;
    /// returns whether the frame was accepted.</summary>
    bool TrySendRoomPresence(string routeKey, UplinkRoomPresence frame) => false;

    /// <summary>True when the liveness push carries admission revocations.
    /// False by default.</summary>
    bool IsAdmissionPush => false;

    /// <summary>Sends the join and waits for the mux's room_join_ack.
    /// Resolves null on timeout / disconnect, and always by default.</summary>
    Task<UplinkJoinAck?> SendJoinAndAwaitAckAsync(string routeKey, string roomName, long seq,
        string playerId, string reservationToken, TimeSpan timeout, CancellationToken ct)
        => Task.FromResult<UplinkJoinAck?>(null);

    /// <summary>Release a reservation ticket. Best-effort; returns whether the
    /// frame was accepted.</summary>
    public bool TrySendTicketRelease(string reservationToken, string reason, string? detail = null)
        => false;

    /// <summary>Best-effort data write.</summary>
    void TryWriteData(string projectId, string entity, string op, string id, JsonElement data, string? actingPlayer = null);
}
