/*
 * Caches whether the loaded assemblies hold at most one LabFusion assembly, and whether any such
 * assembly has the supported version. An AssemblyLoad handler raises a generation counter for each
 * LabFusion-named load. TryGet returns the cached result while its generation matches and
 * otherwise rescans under a lock. Dispose unsubscribes and resets the state.
 */
using System;
using System.Reflection;
using System.Threading;

namespace KratosPunchCompanion;

/// Cheap, per-instance Fusion provenance cache. There is no process singleton or static memo.
internal sealed class KratosFusionAssemblyCache : IDisposable
{
    /// <summary>
    /// Generation −1 differs from the counter's starting zero, so the first TryGet scans.
    /// </summary>
    private static readonly CacheState Empty = new(null, false, -1);
    private readonly Version supported;
    private readonly Func<Assembly[]> snapshot;
    private readonly object gate = new();
    private int generation;
    private bool disposed;
    private CacheState state = Empty;

    internal KratosFusionAssemblyCache(Version supported, Func<Assembly[]> snapshot = null)
    {
        this.supported = supported;
        this.snapshot = snapshot ?? AppDomain.CurrentDomain.GetAssemblies;
        AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
    }

    internal bool TryGet(out Assembly fusion)
    {
        fusion = null;
        if (Volatile.Read(ref disposed)) return false;
        var current = Volatile.Read(ref state);
        // Lock-free fast path; the state object is immutable, so its three fields are read
        // consistently.
        if (current.Generation == Volatile.Read(ref generation))
        {
            fusion = current.Fusion;
            return current.Eligible;
        }

        lock (gate)
        {
            if (disposed) return false;
            current = Volatile.Read(ref state);
            if (current.Generation == Volatile.Read(ref generation))
            {
                fusion = current.Fusion;
                return current.Eligible;
            }

            // A Fusion load during a scan invalidates it. Retry instead of publishing
            // a stale result as fresh for the new generation.
            for (int attempt = 0; attempt < 3; ++attempt)
            {
                int observed = Volatile.Read(ref generation);
                bool eligibleScan = Scan(out var found);
                // A LabFusion load during the scan makes the result stale; after three such
                // retries false is returned without caching, so the next call scans again.
                if (observed != Volatile.Read(ref generation)) continue;
                Volatile.Write(ref state, new CacheState(found, eligibleScan, observed));
                fusion = found;
                return eligibleScan;
            }
            return false;
        }
    }

    private bool Scan(out Assembly fusion)
    {
        fusion = null;
        try
        {
            foreach (var assembly in snapshot())
            {
                var fullName = assembly.FullName;
                // A null FullName falls through to the GetName check.
                if (fullName != null && !IsFusionName(fullName)) continue;
                var name = assembly.GetName();
                if (name.Name != "LabFusion") continue;
                // A second LabFusion or an unsupported version ends eligibility.
                if (fusion != null || name.Version != supported) { fusion = null; return false; }
                fusion = assembly;
            }
            // Finding no LabFusion assembly still counts as eligible, with fusion null.
            return true;
        }
        catch
        {
            fusion = null;
            return false;
        }
    }

    private static bool IsFusionName(string fullName)
    {
        return fullName == "LabFusion" || fullName.StartsWith("LabFusion,", StringComparison.Ordinal);
    }

    private void OnAssemblyLoad(object sender, AssemblyLoadEventArgs args)
    {
        var fullName = args.LoadedAssembly.FullName;
        // Interlocked keeps concurrent loads from losing increments.
        if (fullName != null && IsFusionName(fullName)) Interlocked.Increment(ref generation);
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            Volatile.Write(ref disposed, true);
            AppDomain.CurrentDomain.AssemblyLoad -= OnAssemblyLoad;
            // Disposed is set under the lock first, so no scan can publish a state after this
            // reset.
            Volatile.Write(ref state, Empty);
        }
    }

    private sealed class CacheState(Assembly fusion, bool eligible, int generation)
    {
        internal readonly Assembly Fusion = fusion;
        internal readonly bool Eligible = eligible;
        internal readonly int Generation = generation;
    }
}
