// Stand-in for Il2CppInterop's runtime helpers: type handles, delegate conversion and the native lookups (no native runtime exists here: the terrain detail layer internal calls answer from the terrain data, other lookups find nothing).
using System;
using System.Linq;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TerrainData = UnityEngine.TerrainData;

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }

    public static class DelegateSupport
    {
        public static T ConvertDelegate<T>(Delegate method) where T : class =>
            method == null ? null
            : typeof(Delegate).IsAssignableFrom(typeof(T)) ? (T)(object)Delegate.CreateDelegate(typeof(T), method.Target, method.Method)
            // A delegate class shown as a type made from the managed delegate (UnityAction from an Action).
            : typeof(T).GetConstructor(new[] { method.GetType() }) is { } make ? (T)make.Invoke(new object[] { method })
            : throw new NotSupportedException($"{typeof(T).Name} is not a delegate type");
    }

    public static class IL2CPP
    {
        public static T ResolveICall<T>(string signature) where T : Delegate => signature switch
        {
            "UnityEngine.TerrainData::GetDetailLayer" => As<T>((Func<IntPtr, int, int, int, int, int, IntPtr>)GetDetailLayer),
            "UnityEngine.TerrainData::Internal_SetDetailLayer" => As<T>((Action<IntPtr, int, int, int, int, int, IntPtr>)SetDetailLayer),
            _ => null,
        };
        private static T As<T>(Delegate call) where T : Delegate => (T)Delegate.CreateDelegate(typeof(T), call.Method);

        // The internal calls take the terrain data by its pointer and hand the [z, x] density array over by pointer.
        private static IntPtr GetDetailLayer(IntPtr terrain, int x, int z, int width, int height, int layer) =>
            Il2CppArrayBase.PointerTo(Data(terrain).GetDetailLayer(x, z, width, height, layer));
        private static void SetDetailLayer(IntPtr terrain, int x, int z, int width, int height, int layer, IntPtr array) =>
            Data(terrain).SetDetailLayer(x, z, width, height, layer, (int[,])Il2CppArrayBase.Find(array));
        private static TerrainData Data(IntPtr terrain) => UnityEngine.Object.LiveOf<TerrainData>().First(d => d.Pointer == terrain);
        public static IntPtr il2cpp_class_get_method_from_name(IntPtr klass, string name, int argsCount) => IntPtr.Zero;
    }

    public static class Il2CppClassPointerStore<T>
    {
        public static readonly IntPtr NativeClassPtr = ClassPointers.Next();
    }

    internal static class ClassPointers
    {
        private static long _next = 0x7000_0000;
        internal static IntPtr Next() => new(Interlocked.Add(ref _next, 16));
    }

    public class Il2CppException : Exception
    {
        public IntPtr NativeException { get; }
        public Il2CppException(IntPtr exception) : base("Native exception 0x" + exception.ToString("x")) => NativeException = exception;
        public static void RaiseExceptionIfNecessary(IntPtr exception)
        {
            if (exception != IntPtr.Zero) throw new Il2CppException(exception);
        }
    }
}
