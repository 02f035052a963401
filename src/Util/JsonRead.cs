/*
 * Lenient readers for fields of a JSON object. TryGet first tries an exact property name, then the
 * first name that matches ignoring case. The typed helpers build on TryGet and return null or the
 * caller's fallback for absent, mistyped or unparsable values. Numbers written as strings are
 * accepted and parsed with the invariant culture.
 */
using System;
using System.Globalization;
using System.Text.Json;

namespace VelbeTec.Sdk.Util
{
    public static class JsonRead
    {
        public static bool TryGet(JsonElement obj, string name, out JsonElement value)
        {
            value = default;
            // A non-object input, including a default element, gives false instead of throwing
            // from TryGetProperty.
            if (obj.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (obj.TryGetProperty(name, out value))
            {
                return true;
            }

            // The fallback is a linear scan that takes the first property whose name matches
            // ignoring case.
            foreach (var property in obj.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }

            return false;
        }

        public static string? Str(JsonElement obj, string name)
        {
            // Only JSON strings count; a number or null under the name gives null.
            return TryGet(obj, name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }

        public static int? Int(JsonElement obj, string name)
        {
            if (!TryGet(obj, name, out var value))
            {
                return null;
            }

            if (value.ValueKind == JsonValueKind.Number)
            {
                // Non-integers and values outside the int range, such as 2.5 or 3000000000, give
                // null rather than a rounded value.
                return value.TryGetInt32(out var asInt) ? asInt : null;
            }

            // A string like "42" parses, but "4.0" does not, because only integer style is
            // allowed.
            if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            {
                return parsed;
            }

            return null;
        }

        public static int Int(JsonElement obj, string name, int fallback)
        {
            return Int(obj, name) ?? fallback;
        }

        public static float Flt(JsonElement obj, string name, float fallback)
        {
            if (!TryGet(obj, name, out var value))
            {
                return fallback;
            }

            if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var asDouble))
            {
                // Narrowed to float, so a very large double becomes infinity.
                return (float)asDouble;
            }

            return value.ValueKind == JsonValueKind.String && float.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : fallback;
        }

        /// <summary>
        /// Returns the first name that resolves to an object; otherwise returns a default element
        /// with ValueKind Undefined, which the other helpers treat as absent.
        /// </summary>
        public static JsonElement Obj(JsonElement parent, params string[] names)
        {
            if (parent.ValueKind != JsonValueKind.Object)
            {
                return default;
            }

            foreach (var name in names)
            {
                if (TryGet(parent, name, out var element) && element.ValueKind == JsonValueKind.Object)
                {
                    return element;
                }
            }

            return default;
        }
    }
}
