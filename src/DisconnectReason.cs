namespace VelbeTec.Sdk;

/// <summary>Why a client connection ended.</summary>
public enum DisconnectReason
{
    /// <summary>The client closed the connection.</summary>
    ClientClosed,

    /// <summary>The server closed the connection.</summary>
    ServerClosed,

    /// <summary>The connection failed due to a network error.</summary>
    NetworkError,

    /// <summary>The connection handshake failed.</summary>
    HandshakeFailed,

    /// <summary>The host is shutting down.</summary>
    Shutdown,
}
