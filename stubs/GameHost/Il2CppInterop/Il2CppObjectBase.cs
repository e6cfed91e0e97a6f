// Stand-in for Il2CppInterop's base of every wrapped game object: a distinct Pointer and casts.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next = 0x10000;
        public IntPtr Pointer { get; private set; } = new IntPtr(Interlocked.Add(ref _next, 16));

        public Il2CppObjectBase() { }
        public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer;

        // A member-wise copy with a pointer of its own.
        internal Il2CppObjectBase MemberwiseCopy()
        {
            var copy = (Il2CppObjectBase)MemberwiseClone();
            copy.Pointer = new IntPtr(Interlocked.Add(ref _next, 16));
            return copy;
        }

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        public T Cast<T>() where T : Il2CppObjectBase =>
            this as T ?? throw new InvalidCastException($"{GetType().Name} is not {typeof(T).Name}");

        public Il2CppSystem.Type GetIl2CppType() => new(GetType());
    }
}
