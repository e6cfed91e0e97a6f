// Stand-in for the game's interaction objects, money, management configuration and player input.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;
using UnityEngine.Events;

namespace Il2CppScheduleOne.Interaction
{
    public class InteractableObject : MonoBehaviour
    {
        public enum EInteractionType { Key_Press }
        public enum EInteractableState { Default, Disabled }
        public string message { get; set; } = "";
        public EInteractionType interactionType { get; set; }
        public EInteractableState interactionState { get; set; }
        public int Priority { get; set; }
        public float MaxInteractionRange { get; set; } = 5f;
        public bool RequiresUniqueClick { get; set; } = true;
        public bool LimitInteractionAngle { get; set; }
        public Collider displayLocationCollider { get; set; }
        public Transform displayLocationPoint { get; set; }
        public UnityEvent onHovered { get; set; } = new();
        public UnityEvent onInteractStart { get; set; } = new();
        public UnityEvent onInteractEnd { get; set; } = new();
        public void SetMessage(string text) => message = text;
        public void SetInteractionType(EInteractionType type) => interactionType = type;
        public void SetInteractableState(EInteractableState state) => interactionState = state;
    }

    public class InteractionManager : Singleton<InteractionManager>
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public bool IsAnythingBlockingInteraction() => false;
    }
}

namespace Il2CppScheduleOne.Money
{
    public class MoneyManager : NetworkSingleton<MoneyManager>
    {
        public float onlineBalance { get; set; }
        public float cashBalance { get; set; }
        public void ChangeCashBalance(float change, bool visualizeChange = true, bool playCashSound = false) => cashBalance += change;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateOnlineTransaction(string _transaction_Name, float _unit_Amount, float _quantity, string _transaction_Note) =>
            onlineBalance += _unit_Amount * _quantity;
    }
}

namespace Il2CppScheduleOne.Management
{
    public class IConfigurable : Il2CppSystem.Object { }

    // Whether the local player is picking a route destination; set by the game's route editor.
    public static class RouteSelection
    {
        public static bool SelectingDestination { get; set; }
    }
    public class EntityConfiguration : Il2CppSystem.Object { }

    // Networked settings of a configurable entity: settings that arrive before Configuration exists wait in the mod.
    public class ConfigurationReplicator : Il2CppFishNet.Object.NetworkBehaviour
    {
        public EntityConfiguration Configuration { get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void RpcLogic___ReceiveNumberField_1293284095(int fieldIndex, float value) { }
        public sealed class __c__DisplayClass0_0 : Il2CppSystem.Object
        {
            public int recipeIndex { get; set; }
            [MethodImpl(MethodImplOptions.NoInlining)] public void Method_Internal_Void_0() { }
        }
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public class ExitAction : Il2CppSystem.Object
    {
        public bool Used { get; private set; }
        public void Use() => Used = true;
    }

    // Buttons answer from the keys of this frame (Jump is Space); on Escape the exit listeners get one exit action, highest priority first.
    public static class GameInput
    {
        static GameInput() => Input.FrameStarted += () => { if (Input.GetKeyDown(KeyCode.Escape)) Exit(); };
        public enum ButtonCode { Jump }
        public sealed class ExitDelegate
        {
            public readonly System.Action<ExitAction> Method;
            private ExitDelegate(System.Action<ExitAction> method) => Method = method;
            public static implicit operator ExitDelegate(System.Action<ExitAction> method) => method == null ? null : new(method);
        }
        public static List<(ExitDelegate Listener, int Priority)> ExitListeners { get; } = new();
        public static bool GetButtonDown(ButtonCode button) => button == ButtonCode.Jump && Input.GetKeyDown(KeyCode.Space);
        private static void Exit()
        {
            var action = new ExitAction();
            foreach (var (listener, _) in ExitListeners.ToArray()) listener.Method(action);
        }
        public static void RegisterExitListener(ExitDelegate listener, int priority = 0)
        {
            ExitListeners.Add((listener, priority));
            ExitListeners.Sort((a, b) => b.Priority.CompareTo(a.Priority));
        }
        public static void DeregisterExitListener(ExitDelegate listener) => ExitListeners.RemoveAll(e => e.Listener == listener);
    }
}
