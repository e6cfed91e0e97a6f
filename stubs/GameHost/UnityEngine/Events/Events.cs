// Stand-in for UnityEngine.Events: UnityAction delegates (classes made from managed delegates, as Il2CppInterop shows them) and UnityEvents that really call their listeners.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine.Events
{
    public sealed class UnityAction : Il2CppObjectBase
    {
        private readonly Action _call;
        public UnityAction(Action call) => _call = call;
        public void Invoke() => _call();
        public static implicit operator UnityAction(Action call) => call == null ? null : new UnityAction(call);
    }

    public sealed class UnityAction<T0> : Il2CppObjectBase
    {
        private readonly Action<T0> _call;
        public UnityAction(Action<T0> call) => _call = call;
        public void Invoke(T0 arg0) => _call(arg0);
        public static implicit operator UnityAction<T0>(Action<T0> call) => call == null ? null : new UnityAction<T0>(call);
    }

    public abstract class UnityEventBase : Il2CppObjectBase
    {
        private protected readonly List<object> Calls = new();
        private protected void Add(object call) { if (call != null) Calls.Add(call); }
        private protected void Remove(object call) => Calls.RemoveAll(c => ReferenceEquals(c, call));
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() { foreach (UnityAction call in Calls.ToArray()) call.Invoke(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        /// <summary>
        /// Unlike Unity's UnityEvent&lt;T0&gt;, this class has no RemoveListener, so once a
        /// listener is added it cannot be removed.
        /// </summary>
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in Calls.ToArray()) call.Invoke(arg0); }
    }
}
