/*
 * Error value produced from a failed RpcResult; a null, empty or whitespace error becomes
 * "rpc_failed".
 */
namespace VelbeTec.Sdk.Rpc
{
    public sealed class RpcFailure
    {
        public const string DefaultError = "rpc_failed";

        public RpcFailure(string? error)
        {
            Error = string.IsNullOrWhiteSpace(error) ? DefaultError : error!;
        }

        public string Error { get; }
    }
}
