/*
 * Builds immutable HTTP responses from a status code, a header map and a byte body, with factories
 * that encode an object as JSON, a string as UTF-8 text, or nothing at all. Every error helper
 * routes through Json, so each error body is an object with a single "error" field, serialized
 * with the shared options.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelbeTec.Sdk;

/// <summary>An HTTP response returned by a function.</summary>
public sealed class FunctionResponse
{
    public FunctionResponse(int status, IReadOnlyDictionary<string, string> headers, ReadOnlyMemory<byte> body)
    {
        this.Status = status;
        this.Headers = headers;
        this.Body = body;
    }

    public int Status { get; }
    public IReadOnlyDictionary<string, string> Headers { get; }
    public ReadOnlyMemory<byte> Body { get; }

    /// <summary>Serializes the function's own object to JSON (web defaults, null values omitted). A caller that
    /// already holds its encoded body uses the raw constructor instead.</summary>
    public static FunctionResponse Json(object payload, int status = 200)
    {
        // The web defaults write camelCase property names, and null properties are dropped, so
        // Error(400, null) produces the body "{}".
        var body = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);
        return new FunctionResponse(status, new Dictionary<string, string> { ["Content-Type"] = "application/json" }, body);
    }

    public static FunctionResponse Text(string text, int status = 200) =>
        new(status, new Dictionary<string, string> { ["Content-Type"] = "text/plain; charset=utf-8" },
            Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Sends no Content-Type header, since the body has zero bytes.
    /// </summary>
    public static FunctionResponse Empty(int status = 204) => new(status, new Dictionary<string, string>(), ReadOnlyMemory<byte>.Empty);

    public static FunctionResponse Error(int status, string message) => Json(new { error = message }, status);
    public static FunctionResponse BadRequest(string message) => Error(400, message);
    public static FunctionResponse Unauthorized(string message = "unauthorized") => Error(401, message);
    public static FunctionResponse Forbidden(string message = "forbidden") => Error(403, message);
    public static FunctionResponse NotFound(string message = "not found") => Error(404, message);
    public static FunctionResponse Conflict(string message) => Error(409, message);

    /// <summary>
    /// One shared options instance lets the serializer reuse its cached type metadata across calls.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
