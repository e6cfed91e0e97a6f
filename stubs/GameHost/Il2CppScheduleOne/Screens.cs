// Stand-in for game screens the mod touches: TV interface, HUD, pause menu, tab controller, item UI, key prompts, main-menu rig and management canvas. Nothing is drawn.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Tools;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

namespace Il2CppScheduleOne.TV
{
    public class TVHomeScreen : MonoBehaviour
    {
        public GameObject AppButtonPrefab { get; set; }
    }

    public class TVInterface : MonoBehaviour
    {
        public Canvas Canvas { get; set; }
        public TVHomeScreen HomeScreen { get; set; }
        public bool IsOpen { get; private set; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Open() => IsOpen = true;
        [MethodImpl(MethodImplOptions.NoInlining)] public void Close() => IsOpen = false;
    }
}

namespace Il2CppScheduleOne.UI
{
    public class HUD : Singleton<HUD>
    {
        public RectTransform SlotContainer { get; set; }
    }

    public class PauseMenu : Singleton<PauseMenu>
    {
        public bool IsPaused { get; set; }
    }

    public class TabController : MonoBehaviour
    {
        public int SelectedTab { get; private set; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetTab(int index) => SelectedTab = index;
    }
}

namespace Il2CppScheduleOne.UI.Items
{
    public class ItemUI : MonoBehaviour
    {
        public ItemFramework.ItemInstance itemInstance { get; set; }
        public UnityEngine.UI.Image IconImg { get; set; }
    }
}

namespace Il2CppScheduleOne.UI.Management
{
    public class ManagementWorldspaceCanvas : Singleton<ManagementWorldspaceCanvas>
    {
        public Canvas Canvas { get; set; }
    }
}

namespace Il2CppScheduleOne.UI.MainMenu
{
    public class MainMenuRig : MonoBehaviour
    {
        public AvatarFramework.Avatar Avatar { get; set; }
        public Il2CppReferenceArray<CashPile> CashPiles { get; set; } = new(0);
    }
}

namespace Il2CppScheduleOne.UI.Input
{
    public enum EInputPromptPosition { BottomLeft, BottomRight }

    public class InputPromptsBindingData : ScriptableObject
    {
        public string ControlPath { get; set; }
        public string SpriteLabel { get; set; }
    }

    public class InputPromptData : Il2CppSystem.Object
    {
        public List<string> Descriptors { get; set; } = new();
    }

    // Binding data per descriptor, and the prompt panels shown (by name, with their shown state).
    public class InputPromptsManager : MonoBehaviour
    {
        public List<InputPromptData> _inputPromptDataList { get; set; } = new();
        public Dictionary<string, List<InputPromptsBindingData>> Bindings { get; } = new();
        public InputPromptsUI _inputPromptsUI { get; set; }
        public List<InputPromptsBindingData> GetAllBindingDataFromDescriptor(string descriptor, ref List<string> names) =>
            Bindings.TryGetValue(descriptor, out var list) ? list : null;
    }

    public class InputPromptsUI : MonoBehaviour
    {
        public Dictionary<string, bool> _activePrompts { get; set; } = new();
        public void AddPanel(string panel, EInputPromptPosition position) => _activePrompts[panel] = false;
        public void AddPrompt(string panel, string label, Color color, List<InputPromptsBindingData> bindings, bool hold, List<string> names) { }
        public void ShowHidePanel(string panel, bool show) { if (_activePrompts.ContainsKey(panel)) _activePrompts[panel] = show; }
        public void RemovePanel(string panel) => _activePrompts.Remove(panel);
    }
}
