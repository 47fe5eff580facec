/*
 * Answers whether a LabFusion assembly reports a running server, calling the static
 * NetworkInfo.HasServer getter through a cached delegate. Each assembly is bound once per table,
 * keyed by reference, and a failed bind is cached as Missing so it is not retried until Clear
 * swaps in a fresh table.
 */
namespace KratosPunchCompanion
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Threading;

    internal static class KratosFusionServerStateReader
    {
        private static readonly Version SupportedVersion = new(1, 14, 2, 0);
        private static readonly Binding Missing = new(null);
        private static ConcurrentDictionary<Assembly, Lazy<Binding>> bindings = NewTable();
        private sealed class Binding { internal readonly Func<bool>? Getter; public Binding(Func<bool>? getter) => Getter = getter; }

        private static ConcurrentDictionary<Assembly, Lazy<Binding>> NewTable() =>
            new(ReferenceEqualityComparer.Instance);

        internal static bool? Read(Assembly? fusion)
        {
            if (fusion is null) return null;
            ConcurrentDictionary<Assembly, Lazy<Binding>> current = Volatile.Read(ref bindings);
            // ExecutionAndPublication makes Bind run at most once per assembly in a table, even
            // when threads race in GetOrAdd.
            Binding binding = current.GetOrAdd(fusion, static assembly => new(() => Bind(assembly),
                LazyThreadSafetyMode.ExecutionAndPublication)).Value;
            Func<bool>? getter = binding.Getter;
            // Null means unknown: no assembly, an unsupported binding, or a getter that threw.
            if (getter is null) return null;
            try { return getter(); } catch { return null; }
        }

        private static Binding Bind(Assembly fusion)
        {
            try
            {
                AssemblyName name = fusion.GetName();
                if (name.Name != "LabFusion" || name.Version != SupportedVersion) return Missing;
                Type network = fusion.GetType("LabFusion.Network.NetworkInfo", true)!;
                PropertyInfo? property = network.GetProperty("HasServer", BindingFlags.DeclaredOnly |
                    BindingFlags.Public | BindingFlags.Static);
                MethodInfo? getter = property?.GetMethod;
                // The property must be a public, static, non-indexed bool with a parameterless
                // getter, so the Func<bool> delegate matches it exactly.
                if (property?.PropertyType != typeof(bool) || property.GetIndexParameters().Length != 0 ||
                    getter == null || !getter.IsPublic || !getter.IsStatic || getter.GetParameters().Length != 0 ||
                    getter.ReturnType != typeof(bool)) return Missing;
                return new(getter.CreateDelegate<Func<bool>>());
            }
            catch { return Missing; }
        }

        /// <summary>
        /// Readers take the table through Volatile.Read, so after the swap they bind afresh while
        /// calls already holding the old table finish with it.
        /// </summary>
        internal static void Clear() => Interlocked.Exchange(ref bindings, NewTable());
    }
}
