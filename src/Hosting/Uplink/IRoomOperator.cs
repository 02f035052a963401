namespace VelbeTec.Sdk.Hosting.Uplink;

/// <summary>
/// Backing interface implemented by the SDK room registry.
/// The uplink calls into this to mutate the in-process room view.
/// </summary>
internal interface IRoomOperator
{
    /// <summary>
    /// Removes <paramref name="playerId"/> from the room identified by
    /// <paramref name="roomName"/>. Returns <see langword="true"/> when the
    /// room was present and the participant was removed; <see langword="false"/>
    /// when the room is unknown or the participant was not in it.
    /// </summary>
    bool RemoveParticipant(string roomName, string playerId);

    /// <summary>
    /// Closes the room identified by <paramref name="roomName"/>. Returns
    /// <see langword="true"/> when the room existed and was removed.
    /// </summary>
    bool CloseRoom(string roomName);
}
