// Stand-in for Il2CppSystem.Collections.Generic: List and Dictionary kept in managed collections.
using System.Collections;
using System.Collections.Generic;
using Sys = System.Collections.Generic;

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object, IEnumerable<T>
    {
        /// <summary>
        /// Items live in a managed list here, not in IL2CPP memory as in the game's interop types.
        /// </summary>
        private readonly Sys.List<T> _items = new();
        public int Count => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(T item) => _items.Add(item);
        public void Insert(int index, T item) => _items.Insert(index, item);
        public bool Remove(T item) => _items.Remove(item);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public bool Contains(T item) => _items.Contains(item);
        public int IndexOf(T item) => _items.IndexOf(item);
        public void Clear() => _items.Clear();
        public T[] ToArray() => _items.ToArray();
        public Enumerator GetEnumerator() => new(_items);
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

        public class Enumerator : Object
        {
            private Sys.List<T>.Enumerator _inner;
            internal Enumerator(Sys.List<T> items) => _inner = items.GetEnumerator();
            public T Current => _inner.Current;
            public bool MoveNext() => _inner.MoveNext();
        }
    }

    public class Dictionary<TKey, TValue> : Object, IEnumerable<KeyValuePair<TKey, TValue>>
    {
        private readonly Sys.Dictionary<TKey, TValue> _items = new();
        public int Count => _items.Count;
        public TValue this[TKey key] { get => _items[key]; set => _items[key] = value; }
        /// <summary>
        /// Keys and Values give the managed dictionary's own views here; the interop dictionary
        /// returns its Il2CppSystem collection types.
        /// </summary>
        public Sys.Dictionary<TKey, TValue>.KeyCollection Keys => _items.Keys;
        public Sys.Dictionary<TKey, TValue>.ValueCollection Values => _items.Values;
        public void Add(TKey key, TValue value) => _items.Add(key, value);
        public bool Remove(TKey key) => _items.Remove(key);
        public bool ContainsKey(TKey key) => _items.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value);
        public void Clear() => _items.Clear();
        public Sys.Dictionary<TKey, TValue>.Enumerator GetEnumerator() => _items.GetEnumerator();
        IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
