/*
 * Routes RPC calls by name to methods marked with [Rpc] on a target object. For keeps one
 * dispatcher per type, built by scanning that type and its base classes. DispatchAsync looks up
 * the method entry, binds arguments through RpcArgBinder, invokes the method and awaits any
 * returned task. It then turns an RpcResult<T> into its data or into an RpcFailure. While binding,
 * each argument object that has a writable string member named playerId gets the caller's player
 * id written into it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VelbeTec.Sdk.Rpc
{
    public sealed class RpcDispatcher
    {
        /// <summary>
        /// Shared across all callers; under contention GetOrAdd may run Build more than once for a
        /// type, but only one result is kept.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, RpcDispatcher> _cache = new ConcurrentDictionary<Type, RpcDispatcher>();
        /// <summary>
        /// Keyed by the exposed name with ordinal, case-sensitive comparison, and never changed
        /// after construction.
        /// </summary>
        private readonly Dictionary<string, MethodEntry> _byName;

        private RpcDispatcher(Dictionary<string, MethodEntry> byName)
        {
            _byName = byName;
        }

        public static RpcDispatcher For<T>()
        {
            return For(typeof(T));
        }

        public static RpcDispatcher For(Type t)
        {
            return _cache.GetOrAdd(t, Build);
        }

        public bool HasMethod(string methodName)
        {
            return _byName.ContainsKey(methodName);
        }

        public bool IsEmpty => _byName.Count == 0;

        public async Task<object?> DispatchAsync(object target, RpcRequestContext ctx, CancellationToken cancellationToken)
        {
            // An unknown name raises InvalidOperationException, which is separate from the
            // RpcBindException used for bad payloads.
            if (!_byName.TryGetValue(ctx.MethodName, out var entry))
            {
                throw new InvalidOperationException($"No [Rpc] method registered for '{ctx.MethodName}' on {target.GetType().FullName}.");
            }

            var args = entry.BindArgs(ctx);
            // An exception thrown synchronously by the method arrives wrapped in
            // TargetInvocationException; a fault in a returned task surfaces at the await below.
            var raw = entry.Method.Invoke(target, args);

            object? result;
            switch (raw)
            {
                case null:
                    result = null;
                    break;
                case Task task:
                    // A generic Task carries a value to read back. A plain Task completes with
                    // null; the declared type decides, since an async Task method's task is
                    // generic at run time.
                    if (entry.Method.ReturnType.IsGenericType)
                    {
                        result = await UnwrapTaskAsync(task);
                    }
                    else
                    {
                        result = await UnwrapVoidTaskAsync(task);
                    }
                    break;
                default:
                    // Synchronous return values, including an RpcResult<T>, go unchanged to
                    // UnwrapResult.
                    result = raw;
                    break;
            }

            return UnwrapResult(result);
        }

        /// <summary>
        /// Returns the value unchanged unless it is an RpcResult&lt;T&gt;; reflection is needed
        /// because T is known only at run time.
        /// </summary>
        private static object? UnwrapResult(object? value)
        {
            if (value == null)
            {
                return null;
            }

            var type = value.GetType();
            if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(RpcResult<>))
            {
                return value;
            }

            var success = (bool)(type.GetProperty(nameof(RpcResult<object>.Success))!.GetValue(value)!);
            // For example, RpcResult<int>.Fail(null) becomes an RpcFailure whose Error is
            // "rpc_failed", and Ok(5) becomes a boxed 5.
            if (!success)
            {
                var error = type.GetProperty(nameof(RpcResult<object>.Error))!.GetValue(value) as string;
                return new RpcFailure(error);
            }

            return type.GetProperty(nameof(RpcResult<object>.Data))!.GetValue(value);
        }

        private static async Task<object?> UnwrapVoidTaskAsync(Task task)
        {
            await task.ConfigureAwait(false);
            return null;
        }

        private static async Task<object?> UnwrapTaskAsync(Task task)
        {
            await task.ConfigureAwait(false);
            // The awaited task is generic, so Result is read through reflection; the await above
            // has already rethrown any fault.
            return task.GetType().GetProperty("Result")!.GetValue(task);
        }

        private static RpcDispatcher Build(Type t)
        {
            var map = new Dictionary<string, MethodEntry>(StringComparer.Ordinal);
            var seenNames = new HashSet<string>(StringComparer.Ordinal);
            // Walks from the most derived type toward object, so a derived class's method claims a
            // name first and a same-named base method is skipped.
            for (var current = t; current != null && current != typeof(object); current = current.BaseType)
            {
                // Non-public instance methods are included, so private methods can be exposed;
                // static methods are not.
                foreach (var method in current.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var rpcAttr = method.GetCustomAttribute<RpcAttribute>();
                    if (rpcAttr == null)
                    {
                        continue;
                    }

                    var key = rpcAttr.MethodName ?? method.Name;
                    // Whichever method claims a key first keeps it; later methods with the same
                    // key are dropped without error.
                    if (!seenNames.Add(key))
                    {
                        continue;
                    }

                    map[key] = MethodEntry.Build(method);
                }
            }

            return new RpcDispatcher(map);
        }

        /// <summary>
        /// Per-method data kept in the cache: the MethodInfo, its parameters, and whether the final
        /// parameter takes an RpcContext instead of payload data.
        /// </summary>
        private sealed class MethodEntry
        {
            public required MethodInfo Method { get; init; }

            public required ParameterInfo[] Parameters { get; init; }

            public required bool HasContextLast { get; init; }

            public static MethodEntry Build(MethodInfo m)
            {
                var ps = m.GetParameters();
                // Only the final parameter is checked for the RpcContext type.
                var withContext = ps.Length != 0 && ps[ps.Length - 1].ParameterType == typeof(RpcContext);
                return new MethodEntry
                {
                    Method = m,
                    Parameters = ps,
                    HasContextLast = withContext
                };
            }

            public object?[] BindArgs(RpcRequestContext ctx)
            {
                // For example, (string name, int score, RpcContext ctx) expects a two-element
                // array, and the context slot is filled separately.
                var wirePositional = HasContextLast ? Parameters.Length - 1 : Parameters.Length;
                var elements = RpcArgBinder.DecodePositional(ctx.PayloadBase64, wirePositional, ctx.MethodName);
                var args = new object?[Parameters.Length];
                for (var i = 0; i < wirePositional; i += 1)
                {
                    args[i] = RpcArgBinder.BindPositional(ctx.MethodName, Parameters[i], i, elements[i]);
                    // Runs after each bind, so when the request carries a player id it replaces
                    // any playerId value that came from the payload.
                    OverwritePlayerIdIfPresent(args[i], ctx.Player?.Id);
                }

                if (HasContextLast)
                {
                    // A new RpcContext is built from the request on every call.
                    args[args.Length - 1] = new RpcContext(ctx.MethodName, ctx.Caller, ctx.Player, ctx.ReceivedAt, ctx.OneWay);
                }

                return args;
            }

            /// <summary>
            /// Writes the id into the first public writable string property named playerId, in any
            /// letter case; failing that, into the first such non-readonly public field. Does
            /// nothing when the id is null or empty or when no member matches.
            /// </summary>
            private static void OverwritePlayerIdIfPresent(object? target, string? validatedPlayerId)
            {
                if (target == null || string.IsNullOrEmpty(validatedPlayerId))
                {
                    return;
                }

                var type = target.GetType();
                foreach (var prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (!IsPlayerIdMember(prop.Name) || prop.PropertyType != typeof(string) || !prop.CanWrite)
                    {
                        continue;
                    }

                    prop.SetValue(target, validatedPlayerId);
                    // Returning at the first match means at most one member is written, and fields
                    // are skipped once a property has matched.
                    return;
                }

                foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (!IsPlayerIdMember(field.Name) || field.FieldType != typeof(string) || field.IsInitOnly)
                    {
                        continue;
                    }

                    field.SetValue(target, validatedPlayerId);
                    return;
                }
            }

            private static bool IsPlayerIdMember(string name)
            {
                // Case-insensitive, so PlayerId and PLAYERID also match.
                return string.Equals(name, "playerId", StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
