/*
 * Pairs an HTTP method with a relative path, and WithQuery returns a copy with a query appended.
 */
namespace VelbeTec.Sdk.Client;

internal readonly record struct PlatformRoute(HttpMethod Method, string Path)
{
    internal PlatformRoute WithQuery(string query)
    {
        if (string.IsNullOrEmpty(query))
            return this;

        // For example, "a?top=5" plus "viewer=x" gives "a?top=5&viewer=x".
        return this with
        {
            Path = Path + (Path.Contains('?') ? "&" : "?") + query,
        };
    }

    public override string ToString() => $"{Method} /{Path}";
}
