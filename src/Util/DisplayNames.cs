/*
 * String helpers for player names, choice values, keys and room scoping. Blank input gives a
 * fallback, null or false rather than an exception. The normalizers trim surrounding whitespace
 * before comparing or measuring.
 */
using System;

namespace VelbeTec.Sdk.Util
{
    public static class DisplayNames
    {
        public static string NormalizeName(string name, string fallback, int maxLength = 20, string defaultName = "Player")
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                // A blank fallback is passed over in favour of defaultName.
                return !string.IsNullOrWhiteSpace(fallback) ? fallback : defaultName;
            }

            var trimmed = name.Trim();
            // Length is measured after trimming; with the default maxLength of 20, a 25-character
            // trimmed name keeps its first 20 characters.
            return trimmed.Length <= maxLength ? trimmed : trimmed.Substring(0, maxLength);
        }

        public static string NormalizeChoice(string value, string[] allowed, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return fallback;
            }

            // The lowercased input is compared ordinally, so an allowed entry can only match if it
            // is already lowercase and trimmed.
            var normalized = value.Trim().ToLowerInvariant();
            if (allowed == null)
            {
                return fallback;
            }

            for (var i = 0; i < allowed.Length; i += 1)
            {
                if (allowed[i] == normalized)
                {
                    return normalized;
                }
            }

            return fallback;
        }

        public static string NormalizeKey(string value, string fallback)
        {
            return !string.IsNullOrWhiteSpace(value) ? value.Trim() : fallback;
        }

        public static string? ExtractClientKey(string? roomName)
        {
            if (string.IsNullOrEmpty(roomName))
            {
                return null;
            }

            // Returns everything from the first "pk_" onward; for example, "lobby-pk_abc" gives
            // "pk_abc".
            var idx = roomName.IndexOf("pk_", StringComparison.Ordinal);
            if (idx < 0)
            {
                return null;
            }

            return roomName.Substring(idx);
        }

        public static bool IsClientKeyHandle(string? value)
        {
            // Only the prefixes "pk_" and "sk_" count, compared case-sensitively.
            return !string.IsNullOrWhiteSpace(value)
                   && (value.StartsWith("pk_", StringComparison.Ordinal) || value.StartsWith("sk_", StringComparison.Ordinal));
        }

        public static string RoomScope(string? projectId, string? clientRoomName)
        {
            var roomName = NormalizeKey(clientRoomName, "default");
            // For example, project "p1" with room " lobby " gives "p1:lobby"; with no project, a
            // blank room name gives "default".
            return !string.IsNullOrWhiteSpace(projectId) ? projectId + ":" + roomName : roomName;
        }
    }
}
