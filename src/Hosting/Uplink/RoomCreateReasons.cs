namespace VelbeTec.Sdk.Hosting.Uplink;

/// <summary>
/// Reason-string vocabulary used by the uplink for the admission ack
/// (<c>room_create_result</c>) and participant signalling.
/// </summary>
internal static class RoomCreateReasons
{
    /// <summary>Room name already present in the local view.</summary>
    public const string RoomNameConflict = "room_name_conflict";

    /// <summary>Instance is draining; refuses new room admissions.</summary>
    public const string InstanceDraining = "instance_draining";

    /// <summary>In-process room cap reached.</summary>
    public const string RoomQuotaExceeded = "room_quota_exceeded";

    /// <summary>Generic host failure creating the room.</summary>
    public const string RoomCreateFailed = "room_create_failed";

    /// <summary>Daemon content policy refused the setup message.</summary>
    public const string ContentRefused = "content_refused";
}
