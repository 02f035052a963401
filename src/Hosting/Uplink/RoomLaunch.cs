/*
 * Deployment identity and token for a room launch, with an optional image reference.
 */
namespace VelbeTec.Sdk.Hosting.Uplink
{
    internal sealed record RoomLaunch(
        string DeploymentId,
        string DeploymentToken,
        string? ImageRef = null);
}
