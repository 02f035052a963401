/*
 * Call details passed to an RPC method whose last parameter has this type.
 */
using System;

namespace VelbeTec.Sdk.Rpc
{
    public sealed record RpcContext(string MethodName, CallerInfo Caller, CallerPlayer Player, DateTimeOffset? ReceivedAt = null, bool OneWay = false);
}
