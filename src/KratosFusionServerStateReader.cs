/*
 * Reports whether Fusion currently has a server: true or false, or null when that cannot be found
 * out. Each assembly is bound once, lazily and thread-safely, to a delegate over the static
 * HasServer getter, after its name, exact version and getter shape are checked. Failures are
 * cached as Missing, and Clear swaps in an empty table so later reads bind again.
 */
using System.Collections.Concurrent;
using System.Reflection;

namespace KratosPunchCompanion;

internal static class KratosFusionServerStateReader
{
    private static readonly Version SupportedVersion = new(1, 14, 2, 0);
    /// <summary>
    /// Shared result for assemblies that cannot be bound, so each one is checked only once.
    /// </summary>
    private static readonly Binding Missing = new(null);

    private sealed class Binding(Func<bool>? getter)
    {
        internal readonly Func<bool>? Getter = getter;
    }

    private static ConcurrentDictionary<Assembly, Lazy<Binding>> NewTable()
    {
        return new(ReferenceEqualityComparer.Instance);
    }

    /// <summary>
    /// Clear replaces the whole table, and Read uses Volatile.Read, so each read sees either the
    /// old table or the new one.
    /// </summary>
    private static ConcurrentDictionary<Assembly, Lazy<Binding>> bindings = NewTable();

    internal static bool? Read(Assembly? fusion)
    {
        if (fusion is null)
            return null;
        // If GetOrAdd races, two Lazy wrappers may be built, but only the stored one is evaluated,
        // so Bind runs at most once per assembly.
        var getter = Volatile.Read(in bindings).GetOrAdd(
            fusion,
            assembly => new Lazy<Binding>(
                () => Bind(assembly),
                LazyThreadSafetyMode.ExecutionAndPublication)).Value.Getter;
        if (getter is null)
            return null;
        try
        {
            return getter();
        }
        catch
        {
            // A getter that throws yields null instead of passing the exception on.
            return null;
        }
    }

    private static Binding Bind(Assembly fusion)
    {
        try
        {
            var name = fusion.GetName();
            if (name.Name != "LabFusion" || name.Version != SupportedVersion)
                return Missing;

            var network = fusion.GetType("LabFusion.Network.NetworkInfo", throwOnError: true);
            var property = network!.GetProperty(
                "HasServer",
                BindingFlags.Public |
                BindingFlags.Static |
                BindingFlags.DeclaredOnly);
            var getter = property?.GetMethod;
            // Accepts only a declared, public, static, parameterless bool getter, matching the
            // Func<bool> the delegate needs.
            if (property?.PropertyType != typeof(bool) ||
                property.GetIndexParameters().Length != 0 ||
                getter is null ||
                !getter.IsPublic ||
                !getter.IsStatic ||
                getter.GetParameters().Length != 0 ||
                getter.ReturnType != typeof(bool))
                return Missing;

            return new Binding(getter.CreateDelegate<Func<bool>>());
        }
        catch
        {
            return Missing;
        }
    }

    internal static void Clear()
    {
        Interlocked.Exchange(ref bindings, NewTable());
    }
}
