/*
 * Turns a base64-encoded JSON array payload into typed values for an RPC method's parameters.
 * DecodePositional checks the payload's shape and returns one element slot for each expected
 * argument; when the array is shorter, the trailing slots stay Undefined. BindPositional then
 * converts each slot to its parameter's type and uses the parameter's default for a missing value,
 * or for a null that the type cannot hold. Shape errors and conversion errors both surface as
 * RpcBindException, with the method name at the start of the message.
 */
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelbeTec.Sdk.Rpc
{
    public static class RpcArgBinder
    {
        /// <summary>
        /// Web defaults match property names case-insensitively and use camelCase, so payload
        /// objects bind to PascalCase properties.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        public static JsonElement[] DecodePositional(string payloadBase64, int argCount, string methodName)
        {
            var result = new JsonElement[argCount];
            if (argCount == 0)
            {
                return result;
            }

            // A blank payload counts as no arguments: every slot keeps its default Undefined
            // value, and BindPositional later chooses between a default value and a
            // missing-argument error.
            if (string.IsNullOrWhiteSpace(payloadBase64))
            {
                return result;
            }

            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(payloadBase64);
            }
            catch (FormatException)
            {
                throw new RpcBindException(methodName + ": payload is not valid base64.");
            }

            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(bytes);
            }
            catch (JsonException ex)
            {
                throw new RpcBindException(methodName + ": payload is not valid JSON: " + ex.Message);
            }

            using (doc)
            {
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Array)
                {
                    // A non-array root is reported by its kind, for example "got object" for a
                    // JSON object payload.
                    throw new RpcBindException($"{methodName}: payload must be a JSON array of {argCount} positional argument(s), got {root.ValueKind.ToString().ToLowerInvariant()}.");
                }

                var length = root.GetArrayLength();
                // Fewer elements than expected is allowed: with argCount 3 and payload [1,2], slot
                // 2 stays Undefined.
                if (length > argCount)
                {
                    throw new RpcBindException($"{methodName}: payload carries {length} positional argument(s) but the method takes {argCount}.");
                }

                for (var i = 0; i < length; i += 1)
                {
                    // Clone detaches the element from the document, which is disposed when this
                    // using block ends.
                    result[i] = root[i].Clone();
                }
            }

            return result;
        }

        internal static object? BindPositional(string methodName, ParameterInfo parameter, int index, JsonElement element)
        {
            var label = $"{methodName}: argument {index} ({parameter.Name})";
            var type = parameter.ParameterType;

            // Undefined marks a slot that the payload did not supply.
            if (element.ValueKind == JsonValueKind.Undefined)
            {
                if (parameter.HasDefaultValue)
                {
                    return DefaultValueOf(parameter);
                }
                throw new RpcBindException(label + " is missing from the payload.");
            }

            if (element.ValueKind == JsonValueKind.Null)
            {
                // Reference types and Nullable<T> accept JSON null directly; a non-nullable value
                // type falls back to its default value or fails.
                if (!type.IsValueType || Nullable.GetUnderlyingType(type) != null)
                {
                    return null;
                }
                if (parameter.HasDefaultValue)
                {
                    return DefaultValueOf(parameter);
                }
                throw new RpcBindException(label + " is null but " + type.Name + " cannot be null.");
            }

            try
            {
                // Deserializing the raw text lets the shared options handle any parameter type.
                return JsonSerializer.Deserialize(element.GetRawText(), type, JsonOptions);
            }
            catch (Exception ex) when (ex is JsonException || ex is NotSupportedException)
            {
                throw new RpcBindException($"{label} failed to bind to {type.Name}: {ex.Message}");
            }
        }

        private static object? DefaultValueOf(ParameterInfo parameter)
        {
            var raw = parameter.DefaultValue;
            // When no concrete default is recorded, value types get a zeroed instance and
            // reference types get null.
            if (raw is Missing)
            {
                return parameter.ParameterType.IsValueType ? Activator.CreateInstance(parameter.ParameterType) : null;
            }
            return raw;
        }
    }
}
