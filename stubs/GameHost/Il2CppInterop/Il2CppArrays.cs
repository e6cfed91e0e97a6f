// Stand-in for Il2CppInterop's native arrays: a managed array behind an object pointer.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase : Il2CppObjectBase
    {
        /// <summary>
        /// Lets a pointer lead back to its managed array. Each array is held weakly under its
        /// pointer, so a lookup after collection finds nothing. In Il2CppInterop, the pointer is
        /// the native array itself.
        /// </summary>
        private static readonly Dictionary<IntPtr, WeakReference<Array>> Live = new();
        private static int _limit = 4096;

        protected void Register(Array items)
        {
            lock (Live)
            {
                if (Live.Count >= _limit)
                {
                    foreach (var key in new List<IntPtr>(Live.Keys))
                        if (!Live[key].TryGetTarget(out _)) Live.Remove(key);
                    _limit = Math.Max(4096, Live.Count * 2);
                }
                Live[Pointer] = new WeakReference<Array>(items);
            }
        }

        internal static Array Find(IntPtr pointer)
        {
            lock (Live) return Live.TryGetValue(pointer, out var found) && found.TryGetTarget(out var items) ? items : null;
        }

        // A pointer to an array of any rank, as the runtime hands one back from an internal call.
        internal static IntPtr PointerTo(Array items) => new Handed(items).Pointer;
        private sealed class Handed : Il2CppArrayBase { internal Handed(Array items) => Register(items); }
    }

    public class Il2CppArrayBase<T> : Il2CppArrayBase, IEnumerable<T>
    {
        private readonly T[] _items;
        protected Il2CppArrayBase(T[] items) { _items = items ?? throw new ArgumentNullException(nameof(items)); Register(_items); }
        public int Length => _items.Length;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public T[] ToArray() => (T[])_items.Clone();
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base((T[])items.Clone()) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new(items);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base((T[])items.Clone()) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new(items);
    }
}
