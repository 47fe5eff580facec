// Stand-in for Il2CppInterop: the managed wrappers the game's types derive from, with a
// per-object native pointer, casts and the array wrappers the mod reads.
using System.Collections;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long nextPointer;
        /// <summary>
        /// Each wrapper takes the next number from a shared counter; in Il2CppInterop, Pointer is
        /// the address of the native IL2CPP object.
        /// </summary>
        public IntPtr Pointer { get; } = (IntPtr)Interlocked.Increment(ref nextPointer);
        /// <summary>
        /// This stub uses a managed as-cast, while Il2CppInterop's TryCast checks the native
        /// object's class.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase { return this as T; }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] items;
        public Il2CppArrayBase(T[] items) { this.items = items; }
        public int Length => items.Length;
        public int Count => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public IEnumerator<T> GetEnumerator() { return ((IEnumerable<T>)items).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) { return new(items); }
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppStructArray(T[] items) : base(items) { }
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) { return new(items); }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() { return Il2CppSystem.Type.From(typeof(T)); }
    }
}

namespace Il2CppInterop.Runtime.Runtime
{
    // The mod imports this namespace and names no type in it.
    internal static class NamespaceAnchor { }
}
