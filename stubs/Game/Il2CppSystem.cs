// Stand-in for the game's Il2CppSystem (mscorlib as Il2CppInterop exposes it): its base object,
// Type lookup by name, the Action delegate wrapper and the generic List.
using System.Collections;

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase { }

    public class Type : Object
    {
        public readonly System.Type Managed;
        private Type(System.Type managed) { Managed = managed; }
        public static Type From(System.Type managed) { return managed is null ? null : new Type(managed); }

        /// <summary>Resolves "Namespace.Name, Module" against the stand-in's own types; the
        /// module part is ignored.</summary>
        public static Type GetType(string typeName, bool throwOnError)
        {
            var name = typeName.Split(',')[0].Trim();
            var found = typeof(Type).Assembly.GetType(name, false);
            if (found is null && throwOnError) throw new TypeLoadException(typeName);
            return From(found);
        }
    }

    /// <summary>The wrapped delegate; + and - combine and remove wrappers as delegates do.</summary>
    public class Action : Object
    {
        private readonly System.Action action;
        private readonly Action[] parts;
        public Action(System.Action action) { this.action = action; parts = [this]; }
        private Action(Action[] parts) { this.parts = parts; }

        public void Invoke() { foreach (var part in parts) part.action(); }
        public static implicit operator Action(System.Action action) { return action is null ? null : new Action(action); }
        public static Action operator +(Action left, Action right)
        {
            return left is null ? right : right is null ? left : new Action([.. left.parts, .. right.parts]);
        }
        /// <summary>
        /// Each wrapper on the right is removed separately, at its last position on the left, and
        /// wrappers match only by reference. System.Delegate.Remove instead takes out the right
        /// side's whole invocation list, and only where it occurs as one contiguous run, comparing
        /// entries by method and target.
        /// </summary>
        public static Action operator -(Action left, Action right)
        {
            if (left is null || right is null) return left;
            var remaining = left.parts.ToList();
            foreach (var part in right.parts)
            {
                var index = remaining.LastIndexOf(part);
                if (index >= 0) remaining.RemoveAt(index);
            }
            return remaining.Count == 0 ? null : new Action([.. remaining]);
        }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> items = new();
        public List() { }
        public List(IEnumerable<T> source) { items.AddRange(source); }
        public int Count => items.Count;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Add(T item) { items.Add(item); }
        public System.Collections.Generic.IEnumerator<T> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }

    public class HashSet<T> : Object
    {
        private readonly System.Collections.Generic.HashSet<T> items = new();
        public int Count => items.Count;
        public bool Add(T item) { return items.Add(item); }
        public Enumerator GetEnumerator() { return new Enumerator(items.GetEnumerator()); }

        public class Enumerator : Object
        {
            private System.Collections.Generic.HashSet<T>.Enumerator inner;
            internal Enumerator(System.Collections.Generic.HashSet<T>.Enumerator inner) { this.inner = inner; }
            public T Current => inner.Current;
            public bool MoveNext() { return inner.MoveNext(); }
        }
    }

    public class Dictionary<TKey, TValue> : Object
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> items = new();
        public TValue this[TKey key] { get => items[key]; set => items[key] = value; }
        public bool TryGetValue(TKey key, out TValue value) { return items.TryGetValue(key, out value); }
    }
}
