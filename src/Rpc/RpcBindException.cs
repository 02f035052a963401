/*
 * Thrown when an RPC payload cannot be decoded or bound to method parameters; the messages name
 * the method and, where relevant, the argument.
 */
using System;

namespace VelbeTec.Sdk.Rpc
{
    public sealed class RpcBindException : Exception
    {
        public RpcBindException(string message)
            : base(message)
        {
        }

        public RpcBindException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
