/*
 * Class-level attribute that holds a slug and an optional version string; the constructor stores
 * both as given, with no checks.
 */
namespace VelbeTec.Sdk.Rpc
{
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public sealed class FunctionNameAttribute : System.Attribute
    {
        public FunctionNameAttribute(string slug, string? version = null)
        {
            Slug = slug;
            Version = version;
        }

        public string Slug { get; }

        public string? Version { get; }
    }
}
