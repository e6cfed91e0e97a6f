// Stand-in for the game's GUID registry and its keyboard/controller navigation parts (screens, panels, selectables).
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

namespace Il2Cpp
{
    public static class GUIDManager
    {
        public static Dictionary<Il2CppSystem.Guid, Il2CppObjectBase> guidToObject { get; set; } = new();
        public static bool IsGUIDAlreadyRegistered(Il2CppSystem.Guid guid) => guidToObject.ContainsKey(guid);
        public static void RegisterObject(IGUIDRegisterable obj, GameObject gameObject) => guidToObject[obj.GUID] = obj;
        public static void DeregisterObject(IGUIDRegisterable obj) => guidToObject.Remove(obj.GUID);
        public static T GetObject<T>(Il2CppSystem.Guid guid) where T : Il2CppObjectBase =>
            guidToObject.TryGetValue(guid, out var found) ? found?.TryCast<T>() : null;
    }
}

namespace Il2CppScheduleOne
{
    public class UISelectable : MonoBehaviour
    {
        public bool addToPanelOnAwake { get; set; } = true;
        public BuildGridSystem.UIPanel ParentPanel { get; private set; }
        public void SetParentPanel(BuildGridSystem.UIPanel panel) => ParentPanel = panel;
    }
}

namespace BuildGridSystem
{
    public class UIPanel : MonoBehaviour
    {
        public List<UISelectable> selectables { get; set; } = new();
        public UISelectable defaultSelectable { get; set; }
        public UISelectable CurrentSelectedSelectable { get; set; }
        public UIScreen ParentScreen { get; private set; }
        public void AddSelectable(UISelectable selectable) { if (!selectables.Contains(selectable)) selectables.Add(selectable); }
        public void RemoveSelectable(UISelectable selectable, bool resetNavigation)
        {
            selectables.Remove(selectable);
            if (CurrentSelectedSelectable == selectable) DeselectSelectable();
        }
        public void DeselectSelectable() => CurrentSelectedSelectable = null;
        public void ResetNavigationData() { }
        public void SetParentScreen(UIScreen screen) => ParentScreen = screen;
    }

    public class UIScreen : MonoBehaviour
    {
        public List<UIPanel> panels { get; set; } = new();
        public UIPanel currentSelectedPanel { get; set; }
        public UIPanel _lastSelectedPanel { get; set; }
        public void AddPanel(UIPanel panel) { if (!panels.Contains(panel)) panels.Add(panel); }
        public void RemovePanel(UIPanel panel)
        {
            panels.Remove(panel);
            if (currentSelectedPanel == panel) currentSelectedPanel = null;
        }
    }
}
