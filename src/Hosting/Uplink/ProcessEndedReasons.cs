namespace VelbeTec.Sdk.Hosting.Uplink;

/// <summary>
/// String identifiers carried on the daemon-side <c>process_ended</c> frame.
/// </summary>
internal static class ProcessEndedReasons
{
    /// <summary>The SDK host shut down and the daemon should transition the instance.</summary>
    public const string Exited = "exited";
}
