// Stand-in for the game's saving and loading: save/load managers with their events, save data and loaders.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence.Datas;
using UnityEngine.Events;

namespace Il2CppScheduleOne.Persistence
{
    public class SaveInfo : Il2CppSystem.Object
    {
        public string SavePath { get; set; } = "";
    }

    // Save raises onSaveStart, then onSaveComplete; the files themselves are the mod's business.
    public class SaveManager : Singleton<SaveManager>
    {
        public static bool SaveError { get; set; }
        public bool IsSaving { get; private set; }
        public UnityEvent onSaveStart { get; set; } = new();
        public UnityEvent onSaveComplete { get; set; } = new();
        public Il2CppSystem.Collections.Generic.List<string> ApprovedBaseLevelPaths { get; set; } = new();
        public static void ReportSaveError() => SaveError = true;
        [MethodImpl(MethodImplOptions.NoInlining)] public void Save() => Save(Singleton<LoadManager>.Instance?.LoadedGameFolderPath ?? "");
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save(string saveFolderPath)
        {
            IsSaving = true;
            onSaveStart?.Invoke();
            IsSaving = false;
            onSaveComplete?.Invoke();
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void ClearBaseLevelOutdatedSaves(string saveFolderPath) { }
    }

    // Loading a save or joining a host takes the next LoadFrames frames (the loading screen's): IsLoading through them, then IsGameLoaded.
    public class LoadManager : Singleton<LoadManager>
    {
        public const int LoadFrames = 6;
        private int _lastLoadingFrame = int.MinValue;
        public bool IsLoading => UnityEngine.Time.frameCount <= _lastLoadingFrame;
        public bool IsGameLoaded => _lastLoadingFrame != int.MinValue && !IsLoading;
        public SaveInfo ActiveSaveInfo { get; set; }
        public string LoadedGameFolderPath { get; set; } = "";
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartGame(SaveInfo info, bool allowLoadStacking = false, bool allowSaveLoad = true)
        {
            ActiveSaveInfo = info;
            LoadedGameFolderPath = info?.SavePath ?? "";
            _lastLoadingFrame = UnityEngine.Time.frameCount + LoadFrames;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void LoadAsClient(string steamId64) => _lastLoadingFrame = UnityEngine.Time.frameCount + LoadFrames;
    }

    public class SavePoint : UnityEngine.MonoBehaviour
    {
        public Interaction.InteractableObject IntObj { get; set; }
        public UnityEvent onSaveStart { get; set; }
        public UnityEvent onSaveComplete { get; set; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Hovered() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Interacted() => Singleton<SaveManager>.Instance?.Save();
    }
}

namespace Il2CppScheduleOne.Persistence.Datas
{
    public class ItemData : Il2CppSystem.Object
    {
        public string ID { get; set; }
        public int Quantity { get; set; }
        public string GetJson(bool prettyPrint = true) =>
            System.Text.Json.JsonSerializer.Serialize(new { ID, Quantity }, new System.Text.Json.JsonSerializerOptions { WriteIndented = prettyPrint });
    }

    public class PropertyData : Il2CppSystem.Object
    {
        public string PropertyCode { get; set; }
    }

    public class DeliveriesData : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<Delivery.DeliveryInstance> ActiveDeliveries { get; set; }
        public Il2CppSystem.Collections.Generic.List<Delivery.DeliveryInstance> DeliveryHistory { get; set; }
        public Il2CppSystem.Collections.Generic.List<Delivery.DeliveryInstance> DisplayedDeliveryHistory { get; set; }
    }
}

namespace Il2CppScheduleOne.Persistence.Loaders
{
    public class Loader : Il2CppSystem.Object
    {
        /// <summary>
        /// These loaders read nothing in this stub; the game's loaders read the saved data under
        /// mainPath.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void Load(string mainPath) { }
    }

    public class PropertiesLoader : Loader
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public override void Load(string mainPath) { }
    }

    public class PropertyLoader : Loader
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public override void Load(string mainPath) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Load(PropertyData data, string containerPath) { }
    }

    public class DeliveriesLoader : Loader
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public override void Load(string mainPath) { }
    }
}
