// Stand-in for smaller game parts: switches and lights, trash, tasks, time, audio, cash piles, heatmap, instanced foliage, map markers and namespaces the mod only imports.
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppSystem.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Il2CppScheduleOne.Misc
{
    public class ModularSwitch : MonoBehaviour { }
    public class InteractableToggleable : MonoBehaviour { }

    public class ToggleableLight : MonoBehaviour
    {
        public bool isOn { get; set; }
        public Il2CppReferenceArray<MeshRenderer> lightSurfacesMeshes { get; set; } = new(0);
        public void TurnOn() => isOn = true;
        public void TurnOff() => isOn = false;
    }

    // A light that may be switched off for distance culling; the light follows Enabled unless culled.
    public class OptimizedLight : MonoBehaviour
    {
        public Light _Light { get; set; }
        public bool Enabled { get; private set; } = true;
        public bool DisabledForOptimization { get; private set; }
        public void SetEnabled(bool enabled) => Enabled = enabled;
        /// <summary>
        /// UpdateCull does nothing in this stub, so DisabledForOptimization stays false and only
        /// Enabled decides the light; the game's version switches lights off by distance.
        /// </summary>
        public void UpdateCull() { }
        public void UpdateLightState() { if (_Light != null) _Light.enabled = Enabled && !DisabledForOptimization; }
    }
}

namespace Il2CppScheduleOne.Trash
{
    public class TrashItem : MonoBehaviour
    {
        public void DestroyTrash()
        {
            NetworkSingleton<TrashManager>.Instance?._trashItems.Remove(this);
            Destroy(gameObject);
        }
    }
    public class TrashBag : TrashItem { }

    public class TrashManager : NetworkSingleton<TrashManager>
    {
        public List<TrashItem> _trashItems { get; set; } = new();
    }

    public class TrashRemovalVolume : MonoBehaviour
    {
        public BoxCollider Collider { get; set; }
        public float RemovalChance { get; set; }
    }
}

namespace Il2CppScheduleOne.PlayerTasks
{
    public class Task : Il2CppSystem.Object
    {
        public bool TaskActive { get; protected set; } = true;
        public virtual void StopTask() { TaskActive = false; if (Singleton<TaskManager>.Instance is { } manager && manager.CurrentTask == this) manager.CurrentTask = null; }
    }

    public class FillableVisuals : MonoBehaviour
    {
        public ItemFramework.WaterContainerInstance Container { get; private set; }
        public void UnassignWaterContainer() => Container = null;
    }

    public class Fillable : MonoBehaviour
    {
        public FillableVisuals Visuals { get; set; }
    }

    public class FillWaterContainer : Task
    {
        public Property.Tap _tap { get; set; }
        public Fillable _fillable { get; set; }
        public void CancelTask() => StopTask();
    }

    public class TaskManager : Singleton<TaskManager>
    {
        public Task CurrentTask { get; set; }
        public bool IsTaskActive => CurrentTask?.TaskActive == true;
    }
}

namespace Il2CppScheduleOne.GameTime
{
    // The game's clock: ModHost's frames move it on, a game minute for each second played, and each passing minute is announced.
    public class TimeManager : NetworkSingleton<TimeManager>
    {
        public const float SecondsPerMinute = 1f;
        public int ElapsedDays { get; set; }
        public Action onMinutePass { get; set; }
        private float _seconds;
        public void Tick(float seconds) { for (_seconds += seconds; _seconds >= SecondsPerMinute; _seconds -= SecondsPerMinute) onMinutePass?.Invoke(); }
    }
}

namespace Il2CppScheduleOne.Audio
{
    public class AudioManager : Singleton<AudioManager>
    {
        public float _masterVolume { get; set; } = 1f;
        public float _fxVolume { get; set; } = 1f;
    }
}

namespace Il2CppScheduleOne.Tools
{
    // A pile showing a share of MAX_AMOUNT as that share of its cash instances.
    public class CashPile : MonoBehaviour
    {
        public const float MAX_AMOUNT = 1000f;
        public Il2CppReferenceArray<Transform> CashInstances { get; set; } = new(0);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetDisplayedAmount(float amount)
        {
            var shown = (int)Math.Round(Mathf.Clamp01(amount / MAX_AMOUNT) * CashInstances.Length);
            for (var i = 0; i < CashInstances.Length; i++) CashInstances[i]?.gameObject.SetActive(i < shown);
        }
    }
}

namespace Il2CppScheduleOne.Heatmap
{
    public class HeatmapManager : MonoBehaviour
    {
        public Dictionary<string, Texture2D> _propertyGridMasks { get; set; } = new();
        public Property.Property ActiveProperty { get; private set; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetHeatmapActive(Property.Property property, bool active) => ActiveProperty = active ? property : null;
    }
}

namespace Il2CppScheduleOne.Instancing
{
    public class InstanceObjectData : Il2CppSystem.Object
    {
        public Mesh Mesh { get; set; }
        public Texture2D PositionData { get; set; }
        public Texture2D RotationData { get; set; }
        public Vector3 PositionOffset { get; set; }
    }

    public class InstancingManager : MonoBehaviour
    {
        public List<InstanceObjectData> BackedInstanceObjects { get; set; } = new();
    }
}

namespace Il2CppScheduleOne.Map
{
    public class WaterCollider : MonoBehaviour { }
    public class FoliageRustleSound : MonoBehaviour { }

    // A map marker: its texts and settings; CreateUI clones UIPrefab and raises onUICreated.
    public class POI : MonoBehaviour
    {
        public enum TextShowMode { Off, Always, OnHover }
        public GameObject UIPrefab { get; set; }
        public bool AutoUpdatePosition { get; set; } = true;
        public bool Rotate { get; set; } = true;
        public string DefaultMainText { get; set; } = "";
        public string MainText { get; private set; } = "";
        public TextShowMode MainTextVisibility { get; set; }
        public UnityEvent onUICreated { get; set; } = new();
        public RectTransform UI { get; private set; }
        public RectTransform IconContainer { get; set; }
        public Text mainLabel { get; set; }
        public Vector3 MapPosition { get; private set; }
        public void SetMainText(string text) { MainText = text; if (mainLabel != null) mainLabel.text = text; }
        public void UpdatePosition() => MapPosition = transform.position;
        // A marker builds its map UI as it starts.
        public void Awake() => CreateUI();
        public void CreateUI()
        {
            if (UIPrefab == null) return;
            UI = Instantiate(UIPrefab).GetComponent<RectTransform>();
            onUICreated?.Invoke();
        }
    }
}

namespace Il2CppScheduleOne.UI.Phone.Map
{
    public class MapApp : PlayerSingleton<MapApp>
    {
        public RectTransform LabelGroup { get; set; }
    }
}
