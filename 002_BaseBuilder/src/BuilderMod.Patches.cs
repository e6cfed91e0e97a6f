/*
 * Holds part of BuilderMod's per-session state and the Harmony patches that route game events into
 * it. Game start and client join reset the session. The property, properties and deliveries
 * loaders can be skipped when PrepareNativeLoad returns false. Save calls are queued, or cancelled
 * when the mod refuses them, and save cleanup is told to keep the mod's files. While the mod is
 * building, it suppresses inventory, hotbar and interaction input. Most patches go through
 * BuilderMod.Instance with null-conditional calls, so the game behaves normally when no instance
 * exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;

namespace BaseBuilder;

public sealed partial class BuilderMod : MelonMod
{
    string _planKey = "", _planAnchorId = "";
    (float X, float Y, float Z, int Rotation) _planPose = (float.NaN, 0f, 0f, 0);
    readonly List<int> _planBad = new();
    string _captureAnchor = "", _captureShown = "";

    internal World State = new();
    string _savePath = "", _notice = "", _fatal = "";
    float _hintUntil = -1;
    int _propertyRevision = int.MinValue;
    PieceKind[] _visibleBuildShapes = [];
    /// <summary>
    /// One row for each PieceKind value and one column for each style in BuildQuickbar.Styles.
    /// </summary>
    readonly uint[,] _buildKitCounts = new uint[Enum.GetValues<PieceKind>().Length, BuildQuickbar.Styles.Length];
    readonly Dictionary<string, uint> _buildInventoryCounts = new(StringComparer.Ordinal);
    float _foundationHeight = 0.5f;
    string _reason = "Aim at the ground to place a floor.";
    bool _navigationAll = true;
    readonly HashSet<string> _navigationDirty = new(StringComparer.Ordinal);
    readonly HashSet<string> _navigationCodes = new(StringComparer.Ordinal);
    readonly List<Vector3> _navigationPoints = new();
    readonly List<(float x, float z, float radius)> _navigationAreas = new();
    readonly Dictionary<string, float> _subsystemWarnings = new(StringComparer.Ordinal);
    readonly Queue<float> _controlFailures = new();
    readonly Dictionary<string, int> _subsystemFailureCounts = new(StringComparer.Ordinal);
    RoadProtection _roads = new();

    string _paintColor = "D6D0C4";
    readonly EditHistory _history = new();
    string _queuedSavePath = "", _saveFailure = "", _saveBlockLogged = "", _saveBlockShown = "", _saveBlockLast = "";
    float _saveBlockedSince = -1;
    readonly HudState _hudState = new();
    string _toggleText = "F7";
    readonly Dictionary<string, float> _autoDoors = new();
    readonly HashSet<string> _manualDoorHolds = new();
    int _doorRevision = -1;
    readonly List<(Piece Door, string AnchorId, Vector3 Centre)> _doors = new();
    float _groundRadius = 2f;
    string _groundArmed = "";
    readonly List<LineRenderer> _patchRings = new();
    readonly List<BuildRenderer.GuideBox> _guideBoxes = new();
    readonly List<BuildRenderer.GuideBox> _stairGuides = new();
    int _stairGuideRevision = -1;
    string _basementHintAnchor = "";
    readonly HashSet<string> _basementHinted = new();

    static readonly string[,] BuildKitIds = MakeBuildKitIds();
    static readonly HashSet<string> LoggedOnce = new(StringComparer.Ordinal);
    internal static readonly List<string> Notes = new();
    string _yardRequested = "", _yardNotice = "";
    readonly Dictionary<string, float> _yardSeen = new(StringComparer.Ordinal);
    string _removeArmed = "", _previewKey = "", _previewRulesReason = "";
    static readonly Color GuideGood = new(.3f, .95f, .45f, 1f), GuideBad = new(.98f, .3f, .25f, 1f);
    static readonly HashSet<string> OutdoorFamilies = new(StringComparer.Ordinal) {"patiotable", "lounger", "pergola", "flowerbox", "birdbath",
        "gardenpath", "bench", "outdoorchair", "planter", "plant", "lamppost", "streetlight", "gardenspotlight", "metalbench", "patiochairs",
        "diningset", "roundpatiotable", "partytable", "beerpong", "pallet", "palletparcels", "palletboxes", "woodencrate", "largebox",
        "mediumbox", "smallbox", "drum", "drumpallet", "barrelstack", "generator", "chopper", "whitewallchopper", "bucket", "ladder", "tallladder"};
    string _joinBase = "";
    bool _urgentPublish = true;
    string _tidyNotice = "";
    void OnSaveCompleted()
    {
        CompleteSave();
    }

    /// <summary>
    /// The flag is set only when a save has already been queued, so a save the mod did not queue
    /// leaves it untouched.
    /// </summary>
    void OnSaveStarted()
    {
        if (_queuedSave is not null) _saveStarted = true;
    }
}

/// <summary>
/// Runs before StartGame and resets the session to the chosen save's folder. A failure is only
/// logged, so the game still loads.
/// </summary>
[HarmonyPatch(typeof(LoadManager), nameof(LoadManager.StartGame),
    typeof(SaveInfo), typeof(bool), typeof(bool))]
static class BeginSavePatch
{
    [HarmonyPrefix]
    static void Prefix(SaveInfo __0)
    {
        try { BuilderMod.Instance?.BeginGame(__0.SavePath); }
        catch (Exception e) { MelonLogger.Warning("Build-A-Base session reset: " + e.Message); }
    }
}

/// <summary>
/// A client has no local save folder, so the session is reset with an empty path.
/// </summary>
[HarmonyPatch(typeof(LoadManager), nameof(LoadManager.LoadAsClient))]
static class BeginClientPatch
{
    [HarmonyPrefix]
    static void Prefix()
    {
        try { BuilderMod.Instance?.BeginGame(""); }
        catch (Exception e) { MelonLogger.Warning("Build-A-Base client reset: " + e.Message); }
    }
}

[HarmonyPatch(typeof(Il2CppScheduleOne.Persistence.Loaders.PropertyLoader),
    nameof(Il2CppScheduleOne.Persistence.Loaders.PropertyLoader.Load),
    typeof(string))]
static class BeforePropertyLoadPatch
{
    [HarmonyPrefix]
    static void Prefix()
    {
        try { BuilderMod.Instance?.PrepareHost(); }
        catch (Exception e) { MelonLogger.Warning("Build-A-Base grid preparation: " + e.Message); }
    }
}
/// <summary>
/// Returning false skips the game's own PropertiesLoader.Load. BeginPropertyFiles receives the
/// folder first, whatever PrepareNativeLoad decides, and neither call is wrapped in try/catch.
/// </summary>
[HarmonyPatch(typeof(Il2CppScheduleOne.Persistence.Loaders.PropertiesLoader),
    nameof(Il2CppScheduleOne.Persistence.Loaders.PropertiesLoader.Load),
    typeof(string))]
static class BeforePropertiesLoadPatch
{
    static bool Prefix(string __0)
    {
        BuilderMod.Instance?.BeginPropertyFiles(__0);
        return BuilderMod.Instance?.PrepareNativeLoad() ?? true;
    }
}

[HarmonyPatch(typeof(Il2CppScheduleOne.Persistence.Loaders.PropertyLoader),
    nameof(Il2CppScheduleOne.Persistence.Loaders.PropertyLoader.Load),
    typeof(Il2CppScheduleOne.Persistence.Datas.PropertyData), typeof(string))]
static class BeforePropertyDataLoadPatch
{
    /// <summary>
    /// The &amp;&amp; short-circuits, so ShouldLoadProperty is asked only after PrepareNativeLoad
    /// allows native loading. __state records whether the original load actually ran.
    /// </summary>
    static bool Prefix(Il2CppScheduleOne.Persistence.Datas.PropertyData __0, string __1, out bool __state)
        => __state = (BuilderMod.Instance?.PrepareNativeLoad() ?? true)
            && (BuilderMod.Instance?.ShouldLoadProperty(__0?.PropertyCode, __1) ?? true);

    /// <summary>
    /// Harmony runs postfixes even when a prefix skipped the original, so __state limits
    /// PropertyLoaded to properties that really loaded.
    /// </summary>
    static void Postfix(Il2CppScheduleOne.Persistence.Datas.PropertyData __0, bool __state)
    { if (__state) BuilderMod.Instance?.PropertyLoaded(__0?.PropertyCode); }
}

[HarmonyPatch(typeof(Il2CppScheduleOne.Persistence.Loaders.DeliveriesLoader),
    nameof(Il2CppScheduleOne.Persistence.Loaders.DeliveriesLoader.Load),
    typeof(string))]
static class BeforeDeliveriesLoadPatch
{
    static bool Prefix() => BuilderMod.Instance?.PrepareNativeLoad() ?? true;
}

// Save the current house whenever the game writes a save. We do it here (not
// on our own timer) so the mod's data always matches the save being written.
[HarmonyPatch(typeof(SaveManager), "Save", new[] { typeof(string) })]
static class BuildingSavePatch
{
    // Returning false cancels the game's save. This happens when PermitGameSave says no, or when
    // queuing throws, so the game never writes a save without the mod's matching data.
    [HarmonyPrefix]
    static bool Prefix(SaveManager __instance, string __0)
    { try { if (BuilderMod.Instance?.PermitGameSave() == false) return false; BuilderMod.Instance?.QueueSave(__instance, __0); return true; }
      catch (Exception e) { MelonLogger.Error("Build-A-Base save preparation failed; game save was cancelled to preserve data: " + e); return false; } }

    // Runs after Save returns, to let the mod check whether its queued save got under way. Errors
    // here are only warned about.
    [HarmonyPostfix]
    static void Postfix(SaveManager __instance)
    { try { BuilderMod.Instance?.SaveCallReturned(__instance); }
      catch (Exception e) { MelonLogger.Warning("Build-A-Base save start check: " + e.Message); } }
}

/// <summary>
/// The parameterless Save overload is only gated: it never calls QueueSave.
/// </summary>
[HarmonyPatch(typeof(SaveManager), "Save", new Type[0])]
static class BuildingDefaultSaveGuard
{ static bool Prefix() => BuilderMod.Instance?.PermitGameSave() ?? true; }

[HarmonyPatch(typeof(PlayerInventory), nameof(PlayerInventory.UpdateHotbarSelection))]
static class BuildingHotbarPatch
{
    [HarmonyPrefix]
    static bool Prefix() => BuilderMod.Instance?.InputBlocked != true;
}
[HarmonyPatch(typeof(PlayerInventory), nameof(PlayerInventory.Update))]
static class BuildingInventoryInputPatch
{
    static bool Prefix() => BuilderMod.Instance?.InputBlocked != true;
}
[HarmonyPatch(typeof(InteractionManager), "IsAnythingBlockingInteraction")]
static class BuildingInteractionInputPatch
{
    /// <summary>
    /// Forcing the result to true makes the game treat interaction as blocked for as long as the
    /// mod is active.
    /// </summary>
    static void Postfix(ref bool __result)
        { if (BuilderMod.Instance?.Active == true) __result = true; }
}

// The game's save cleanup removes files it has not approved. Approve our data
// file, its backup and the identity file so they survive the cleanup.
[HarmonyPatch(typeof(SaveManager), nameof(SaveManager.ClearBaseLevelOutdatedSaves))]
static class BuildingSaveCleanupPatch
{
    /// <summary>
    /// Each of the three names is approved in three forms: the full path inside the save folder,
    /// the bare file name, and the name without its last extension. For example,
    /// "BaseBuilder.json.bak" also gives "BaseBuilder.json". The Contains check keeps the approved
    /// list free of repeats.
    /// </summary>
    static void Prefix(SaveManager __instance, string __0)
    {
        foreach (string name in new[] { "BaseBuilder.json", "BaseBuilder.json.bak", "BaseBuilder.identity" })
            foreach (string value in new[] { Path.GetFullPath(Path.Combine(__0, name)), name, Path.GetFileNameWithoutExtension(name) })
                if (!__instance.ApprovedBaseLevelPaths.Contains(value))
                    __instance.ApprovedBaseLevelPaths.Add(value);
    }
}

// Keep items outside a custom base from being culled when the mod still needs
// them visible.
[HarmonyPatch(typeof(BuildableItem), "SetCulled")]
static class CustomEquipmentCullingPatch
{
    [HarmonyPrefix]
    static void Prefix(BuildableItem __instance, ref bool __0)
    {
        // This only turns a cull request into a non-cull, never the reverse. It applies to items
        // outside a custom base that the mod still wants visible.
        if (__0 && !CustomFurnitureVisibility.InCustomBase(__instance)
            && BuilderMod.Instance?.KeepItemVisible(__instance) == true)
            __0 = false;
    }
}

// After the grid's own update, refresh the furnishing colliders on it.
[HarmonyPatch(typeof(Il2CppScheduleOne.Tiles.Grid), nameof(Il2CppScheduleOne.Tiles.Grid.LateUpdate))]
static class CustomFloorPlacementPatch
{
    [HarmonyPostfix]
    static void Postfix(Il2CppScheduleOne.Tiles.Grid __instance)
        => BuilderMod.Instance?.RefreshFurnishingColliders(__instance);
}
