/*
 * Result of a room creation request: success, or a refusal with a reason and a detail capped at
 * 128 characters.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace VelbeTec.Sdk.Hosting.Uplink
{
    internal sealed record RoomCreateOutcome(
        bool Ok,
        string? Reason = null,
        string? Detail = null)
    {
        private const int DetailMaxChars = 128;

        public static readonly RoomCreateOutcome Accepted = new(true);

        /// <summary>
        /// Optional asynchronous callback carried with the outcome; this record never invokes it
        /// itself.
        /// </summary>
        public Func<Task>? AfterAnswer { get; init; }

        public static RoomCreateOutcome Refused(string reason, string? detail = null)
        {
            return new(false, reason, Truncate(detail));
        }

        private static string? Truncate(string? detail)
        {
            // Null and short details pass through unchanged, while a 200-character detail keeps
            // only its first 128.
            return detail is null || detail.Length <= DetailMaxChars
                ? detail
                : detail.Substring(0, DetailMaxChars);
        }
    }
}
