/*
 * Marks a method as callable over RPC, optionally under another name; when MethodName is null, the
 * dispatcher registers the method under its own name.
 */
namespace VelbeTec.Sdk.Rpc
{
    [System.AttributeUsage(System.AttributeTargets.Method, AllowMultiple = false)]
    public sealed class RpcAttribute : System.Attribute
    {
        public RpcAttribute()
        {
        }

        public RpcAttribute(string methodName)
        {
            MethodName = methodName;
        }

        public string? MethodName { get; }
    }
}
