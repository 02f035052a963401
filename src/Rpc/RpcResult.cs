/*
 * Return wrapper for RPC methods: Ok sets Success and Data, and Fail sets Error; RpcDispatcher
 * turns it into the data or into an RpcFailure.
 */
namespace VelbeTec.Sdk.Rpc
{
    public sealed class RpcResult<T>
    {
        public bool Success { get; init; }

        public string? Error { get; init; }

        public T? Data { get; init; }

        public static RpcResult<T> Ok(T data)
        {
            return new RpcResult<T> { Success = true, Data = data };
        }

        public static RpcResult<T> Fail(string? error)
        {
            return new RpcResult<T> { Success = false, Error = error };
        }
    }
}
