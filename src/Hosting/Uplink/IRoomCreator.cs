/*
 * Contract for creating a room by name with optional attributes, plus an overload that also takes
 * launch details.
 */
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VelbeTec.Sdk.Hosting.Uplink
{
    internal interface IRoomCreator
    {
        bool Holds(string roomName);

        Task<RoomCreateOutcome> CreateAsync(string roomName, JsonElement? attributes, CancellationToken ct);

        /// <summary>
        /// By default this overload passes launch over and calls the three-argument version, so
        /// implementers only need to override it when they use launch details.
        /// </summary>
        Task<RoomCreateOutcome> CreateAsync(string roomName, JsonElement? attributes, RoomLaunch launch, CancellationToken ct)
            => CreateAsync(roomName, attributes, ct);
    }
}
