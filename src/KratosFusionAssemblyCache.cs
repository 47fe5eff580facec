/*
 * Caches whether the loaded assemblies include at most one assembly named LabFusion, and if they
 * do, whether its version is the supported one. Each load of an assembly with that name raises a
 * generation counter. TryGet returns the cached result when its generation still matches, and
 * otherwise rescans under a lock. A scan that overlaps a new load is thrown away and retried.
 * Dispose detaches from the load event and resets the cache.
 */
using System;
using System.Reflection;
using System.Threading;

namespace KratosPunchCompanion;

internal sealed class KratosFusionAssemblyCache : IDisposable
{
    /// <summary>
    /// Generation -1 never equals the counter, which starts at 0 and only goes up, so the first
    /// TryGet always scans.
    /// </summary>
    private static readonly CacheState Empty = new(null, false, -1);
    private readonly Version supported;
    private readonly Func<Assembly[]> snapshot;
    private readonly object gate = new();
    private int generation;
    private bool disposed;
    private CacheState state = Empty;

    internal KratosFusionAssemblyCache(Version supported, Func<Assembly[]>? snapshot = null)
    {
        this.supported = supported;
        this.snapshot = snapshot ?? AppDomain.CurrentDomain.GetAssemblies;
        // The subscription starts in the constructor, so Dispose must be called to detach it.
        AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
    }

    internal bool TryGet(out Assembly? fusion)
    {
        fusion = null;
        if (Volatile.Read(ref disposed)) return false;
        // The fast path takes no lock, because CacheState is immutable and is replaced as a whole.
        CacheState current = Volatile.Read(ref state);
        if (current.Generation == Volatile.Read(ref generation))
        {
            fusion = current.Fusion;
            return current.Eligible;
        }
        lock (gate)
        {
            if (disposed) return false;
            // The check is repeated because another thread may have rescanned while this one
            // waited for the lock.
            current = Volatile.Read(ref state);
            if (current.Generation == Volatile.Read(ref generation))
            {
                fusion = current.Fusion;
                return current.Eligible;
            }
            for (int attempt = 0; attempt < 3; attempt++)
            {
                int start = Volatile.Read(ref generation);
                bool eligible = Scan(out Assembly? discovered);
                // If a LabFusion load arrived during the scan, the result may be stale, so it is
                // discarded and the scan runs again.
                if (start != Volatile.Read(ref generation)) continue;
                Volatile.Write(ref state, new CacheState(discovered, eligible, start));
                fusion = discovered;
                return eligible;
            }
            // After three interrupted scans the method returns false without caching, so the next
            // call scans again.
            return false;
        }
    }

    private bool Scan(out Assembly? fusion)
    {
        fusion = null;
        try
        {
            foreach (Assembly assembly in snapshot())
            {
                string? name = assembly.FullName;
                // An assembly whose FullName is null is not skipped; it falls through to the
                // GetName check.
                if (name != null && !IsFusionName(name)) continue;
                AssemblyName candidate = assembly.GetName();
                if (candidate.Name != "LabFusion") continue;
                // A second LabFusion, or a version that does not match, makes the result
                // ineligible. If no LabFusion is loaded, the method returns true with fusion null.
                if (fusion != null || candidate.Version != supported)
                {
                    fusion = null;
                    return false;
                }
                fusion = assembly;
            }
            return true;
        }
        catch
        {
            fusion = null;
            return false;
        }
    }

    /// <summary>
    /// Matches the bare name or the full display name that begins "LabFusion,". A name such as
    /// "LabFusionExtras" does not match.
    /// </summary>
    private static bool IsFusionName(string fullName) =>
        fullName == "LabFusion" || fullName.StartsWith("LabFusion,", StringComparison.Ordinal);

    private void OnAssemblyLoad(object? sender, AssemblyLoadEventArgs args)
    {
        string? fullName = args.LoadedAssembly.FullName;
        if (fullName != null && IsFusionName(fullName)) Interlocked.Increment(ref generation);
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            // This write happens under the lock, so a slow-path rescan cannot store a result after
            // disposal.
            Volatile.Write(ref disposed, true);
            AppDomain.CurrentDomain.AssemblyLoad -= OnAssemblyLoad;
            Volatile.Write(ref state, Empty);
        }
    }

    private sealed class CacheState
    {
        internal readonly Assembly? Fusion;
        internal readonly bool Eligible;
        internal readonly int Generation;
        public CacheState(Assembly? fusion, bool eligible, int generation)
        {
            Fusion = fusion;
            Eligible = eligible;
            Generation = generation;
        }
    }
}
