namespace VelbeTec.Sdk.Wire;

/// <summary>
/// The datagram form of world frames: a session id, the frame bytes and
/// a truncated HMAC-SHA256 over both.
/// </summary>
public static class WorldDatagrams
{
    /// <summary>Session id length in bytes.</summary>
    public const int SessionIdLength = 16;

    /// <summary>HMAC key length in bytes.</summary>
    public const int KeyLength = 32;

    /// <summary>MAC length: the first 16 bytes of HMAC-SHA256.</summary>
    public const int MacLength = 16;

    /// <summary>The safe datagram ceiling in bytes.</summary>
    public const int MaxDatagramBytes = 1200;

    /// <summary>
    /// Seal <paramref name="frame"/> (frame bytes) into a
    /// datagram under the bound session and key.
    /// </summary>
    public static byte[] Seal(ReadOnlySpan<byte> sessionId, ReadOnlySpan<byte> key, ReadOnlySpan<byte> frame)
    {
        if (sessionId.Length != SessionIdLength)
        {
            throw new ArgumentException("a session id is 16 bytes", nameof(sessionId));
        }

        // Layout: 16 session bytes, then the frame, then 16 MAC bytes; an empty frame gives 32
        // bytes.
        var datagram = new byte[SessionIdLength + frame.Length + MacLength];
        sessionId.CopyTo(datagram);
        frame.CopyTo(datagram.AsSpan(SessionIdLength));
        // The MAC covers the session id and the frame, so changing either one changes the MAC.
        var mac = System.Security.Cryptography.HMACSHA256.HashData(
            key, datagram.AsSpan(0, SessionIdLength + frame.Length));
        mac.AsSpan(0, MacLength).CopyTo(datagram.AsSpan(SessionIdLength + frame.Length));
        return datagram;
    }

    /// <summary>
    /// The session id a datagram names (its first 16 bytes), or empty
    /// when the datagram is too short.
    /// </summary>
    public static ReadOnlySpan<byte> SessionOf(ReadOnlySpan<byte> datagram) =>
        datagram.Length < SessionIdLength + MacLength
            ? ReadOnlySpan<byte>.Empty
            : datagram[..SessionIdLength];
}
