namespace VelbeTec.Sdk.Hosting.Uplink;

/// <summary>Outcome of a write issued over the uplink.</summary>
internal enum UplinkWriteStatus
{
    /// <summary>The daemon accepted the write.</summary>
    Accepted,

    /// <summary>The daemon rejected the write.</summary>
    Rejected,

    /// <summary>The outcome of the write is not known.</summary>
    Unknown,

    /// <summary>The write was never sent.</summary>
    NotSent,

    /// <summary>The write was sent but not confirmed.</summary>
    Unconfirmed,
}
