// Stand-in for Il2CppSystem's core types: Object (with boxed values), Type, Int32, Guid, Nullable, Action and Array.
using System;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        internal object Boxed;
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
        /// <summary>
        /// Reads the managed Boxed value here and throws InvalidCastException when it is not a T;
        /// the interop version reads the value from the object's IL2CPP memory.
        /// </summary>
        public T Unbox<T>() where T : unmanaged => Boxed is T value ? value : throw new InvalidCastException($"Not a boxed {typeof(T).Name}");
        public override string ToString() => Boxed?.ToString() ?? GetType().Name;
    }

    public class Type : Object
    {
        internal readonly System.Type Managed;
        internal Type(System.Type managed) => Managed = managed;
        public string Name => Managed.Name;
        public string Namespace => Native(Managed.Namespace);
        public string FullName => Native(Managed.FullName);
        public override string ToString() => FullName;
        // Wrapped game namespaces carry an "Il2Cpp" prefix that the native names lack.
        private static string Native(string name) =>
            name != null && name.Length > 6 && name.StartsWith("Il2Cpp", StringComparison.Ordinal) && char.IsUpper(name[6]) ? name.Substring(6) : name;
    }

    public struct Int32
    {
        public int m_value;
        public Object BoxIl2CppObject() => new() { Boxed = m_value };
    }

    public readonly struct Guid : IEquatable<Guid>
    {
        private readonly System.Guid _value;
        public Guid(string value) => _value = System.Guid.Parse(value);
        public bool Equals(Guid other) => _value == other._value;
        public override bool Equals(object obj) => obj is Guid other && Equals(other);
        public override int GetHashCode() => _value.GetHashCode();
        public override string ToString() => _value.ToString();
        public static bool operator ==(Guid a, Guid b) => a.Equals(b);
        public static bool operator !=(Guid a, Guid b) => !a.Equals(b);
    }

    public struct Nullable<T> where T : struct
    {
        public Nullable(T value) { Value = value; HasValue = true; }
        public bool HasValue { get; }
        public T Value { get; }
    }

    public class Action<T> : Object
    {
        private readonly System.Action<T> _method;
        private Action(System.Action<T> method) => _method = method;
        public void Invoke(T obj) => _method?.Invoke(obj);
        public static implicit operator Action<T>(System.Action<T> method) => method == null ? null : new(method);
        public static Action<T> operator +(Action<T> a, Action<T> b) => (System.Action<T>)System.Delegate.Combine(a?._method, b?._method);
        public static Action<T> operator -(Action<T> a, Action<T> b) => (System.Action<T>)System.Delegate.Remove(a?._method, b?._method);
    }

    public class Array : Object
    {
        private readonly System.Array _items;
        /// <summary>
        /// Looks the pointer up among the stub's managed arrays and throws ArgumentException when
        /// none is found there; the interop Array only wraps the native pointer.
        /// </summary>
        public Array(IntPtr pointer) : base(pointer) =>
            _items = Il2CppArrayBase.Find(pointer) ?? throw new ArgumentException("No array lives at 0x" + pointer.ToString("x"), nameof(pointer));
        public int Rank => _items.Rank;
        public int GetLength(int dimension) => _items.GetLength(dimension);
        public Object GetValue(params int[] indices) => _items.GetValue(indices) is { } v ? v as Object ?? new Object { Boxed = v } : null;
        public void SetValue(Object value, params int[] indices) => _items.SetValue(value?.Boxed ?? value, indices);
    }
}
