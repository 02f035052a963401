using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelbeTec.Sdk.Hosting.Uplink;

/// <summary>
/// Frame-type discriminator values carried in the <c>"t"</c> field of every
/// uplink envelope.
/// </summary>
internal static class UplinkFrameTypes
{
    /// <summary>SDK-emitted host-call request.</summary>
    public const string RpcCall = "rpc_call";

    /// <summary>Daemon-emitted host-call response (correlates by <c>"i"</c>).</summary>
    public const string RpcResult = "rpc_result";

    /// <summary>SDK-emitted telemetry / log line for the daemon to fan out.</summary>
    public const string Publish = "publish";

    /// <summary>Keepalive / RTT probe carrying a daemon-monotonic nonce.</summary>
    public const string Ping = "ping";

    /// <summary>Echo response to <see cref="Ping"/>.</summary>
    public const string Pong = "pong";

    /// <summary>Fire-and-ack durable write request (SDK→daemon).</summary>
    public const string DataWrite = "data_write";

    /// <summary>Daemon ack for an issued <see cref="DataWrite"/>.</summary>
    public const string DataWriteResult = "data_write_result";

    /// <summary>SDK request for authority fencing tokens.</summary>
    public const string AuthorityContextRequest = "authority_context_request";

    /// <summary>Daemon authority fencing-token response.</summary>
    public const string AuthorityContext = "authority_context";

    /// <summary>SDK request for authority scopes recovered by this instance.</summary>
    public const string AuthorityStatusRequest = "authority_status_request";

    /// <summary>Daemon authority scope status response.</summary>
    public const string AuthorityStatus = "authority_status";

    // Data-store reads/subscriptions (SDK→daemon and daemon→SDK).
    /// <summary>Keyed upsert (SDK→daemon, rides the fire-and-ack channel).</summary>
    public const string DataUpdate = "data_update";
    /// <summary>Bounded primary-key query (SDK→daemon, command/result).</summary>
    public const string DataQuery = "data_query";
    /// <summary>Daemon reply to a <see cref="DataQuery"/>.</summary>
    public const string DataResult = "data_result";
    /// <summary>Subscribe to row-change notifications for one partition.</summary>
    public const string SubscribeData = "subscribe_data";
    /// <summary>Cancel a prior <see cref="SubscribeData"/>.</summary>
    public const string UnsubscribeData = "unsubscribe_data";
    /// <summary>Daemon confirmation of a newly-established subscription.</summary>
    public const string SubscribeDataAck = "subscribe_data_ack";
    /// <summary>Daemon-pushed durable-either-way change with its event timestamp.</summary>
    public const string DataChanges = "data_changes";
    /// <summary>Application-supplied durable-either-way change from an authority thread.</summary>
    public const string DataChangesResult = "data_changes_result";

    // Bidirectional call batching (either peer) and session re-attach.
    /// <summary>Ordered grouping of multiple in-flight calls on one transport (either peer).</summary>
    public const string RpcBatch = "rpc_batch";
    /// <summary>First direct-uplink frame carrying instance-credential and room-presence proof.</summary>
    public const string UplinkHello = "uplink_hello";
    /// <summary>SDK confirmation that the uplink Hello completed room reconciliation.</summary>
    public const string UplinkHelloAck = "uplink_hello_ack";

    /// <summary>Daemon-minted 128-bit session token pushed after authentication.</summary>
    public const string SessionToken = "session_token";

    /// <summary>SDK-originated post-authentication existing-room membership replacement.</summary>
    public const string RoomPresence = "room_presence";

    /// <summary>Daemon-minted connection-ticket validation offer.</summary>
    public const string TicketOffer = "ticket_offer";

    /// <summary>SDK answer correlated to a ticket offer.</summary>
    public const string TicketResult = "ticket_result";

    /// <summary>Daemon invalidation for a delivered ticket when the transport session ends.</summary>
    public const string TicketRelease = "ticket_release";

    /// <summary>Room-listed client admitted after the SDK has created or joined host state.</summary>
    public const string JoinAck = "join_ack";

    // Room administration (platform → game server). Command-style: the
    // daemon issues a typed request on the authenticated content-server
    // transport and awaits the SDK's explicit result.
    /// <summary>Daemon-issued room-create setup message.</summary>
    public const string RoomCreate = "room_create";

    /// <summary>SDK response to <see cref="RoomCreate"/>.</summary>
    public const string RoomCreateResult = "room_create_result";

    /// <summary>Daemon-issued request to drop one participant from a room.</summary>
    public const string ParticipantRemove = "participant_remove";

    /// <summary>SDK response to <see cref="ParticipantRemove"/>.</summary>
    public const string ParticipantRemoveResult = "participant_remove_result";

    /// <summary>Daemon-issued request to tear down a single room.</summary>
    public const string RoomClose = "room_close";

    /// <summary>SDK response to <see cref="RoomClose"/>.</summary>
    public const string RoomCloseResult = "room_close_result";

    // Lifecycle (SDK → platform).

    /// <summary>SDK→daemon: this game-server process has exited and wants the engine to observe that state now.</summary>
    public const string ProcessEnded = "process_ended";

    /// <summary>Application log event forwarded through host logging as structured engine telemetry.</summary>
    public const string Log = "log";
}
