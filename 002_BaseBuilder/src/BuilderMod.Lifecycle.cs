/*
 * Keeps the mod's build session in step with the world: scene hooks create or tear down the
 * per-session state, start-up registers preferences, and quickbar stock is recounted from the
 * player's inventory. Navigation updates are queued as marks (dirty anchor ids, property codes,
 * points, circular areas or a full flag). RebuildNavigation later consumes those marks and reworks
 * worker paths only for properties they touch. Failed or uninitialized properties are retried with
 * a doubling backoff. RefreshBuildShapes derives the visible quickbar shapes from kit counts and
 * pulls the current selection back onto something visible and owned.
 */
using Il2CppFishNet.Connection;
using Il2CppFishNet.Object;
using Il2CppRootMotion.FinalIK;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Construction;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.LevelManagement;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using MelonLoader;
using MelonLoader.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Grid = Il2CppScheduleOne.Tiles.Grid;
using Property = Il2CppScheduleOne.Property.Property;

namespace BaseBuilder;

public sealed partial class BuilderMod : MelonMod
{
    private void MarkGroundNavigation(World before, World after)
    {
        // Patches are compared by their encoded string, so a patch edited in place counts as one
        // removal plus one addition.
        var old = before.Groundwork.Select(Codec.Encode).ToHashSet(StringComparer.Ordinal);
        var now = after.Groundwork.Select(Codec.Encode).ToHashSet(StringComparer.Ordinal);
        // Patches present only before (removed) and only after (added) are gathered, so an edited
        // patch appears twice, once per version.
        var moved = before.Groundwork.Where(g => !now.Contains(Codec.Encode(g)))
            .Concat(after.Groundwork.Where(g => !old.Contains(Codec.Encode(g)))).ToList();
        if (moved.Count == 0) return;
        // Each changed patch queues its centre and influence radius as an area, which
        // NavigationTouches tests against property bounds.
        foreach (var patch in moved) _navigationAreas.Add((patch.X, patch.Z, GroundworkRules.Influence(patch)));
        // Clearing the ready flag and retry time lets the next RebuildNavigation run at once
        // instead of waiting out a backoff.
        _navigationReady = false;
        _navigationRetryAt = 0;
        var anchors = after.Anchors.ToDictionary(a => a.Id, StringComparer.Ordinal);
        // Pieces within the patch radius plus 12 units of a changed patch are collected. For
        // example, a radius-3 patch at (0,0) catches a piece at (10,8), because 100+64=164 is
        // below 15²=225. Pieces whose anchor is missing from the new world are skipped.
        var ids = after.Pieces.Where(p => anchors.TryGetValue(p.AnchorId, out var anchor)
            && moved.Any(g => { var (x, _, z) = Rules.Position(anchor, p); var dx = x - g.X; var dz = z - g.Z; return dx * dx + dz * dz < (g.Radius + 12f) * (g.Radius + 12f); }))
            .Select(p => p.Id).ToList();
        // Piece-level marking is only requested when at least one piece lies near a changed patch.
        if (ids.Count > 0) MarkNavigation(before, after, ids);
    }

    /// <summary>
    /// Returns true when a full rebuild is pending, the anchor id was marked, or its property code
    /// was marked. Otherwise the queued points and areas are tested against the property's
    /// navigation bounds.
    /// </summary>
    private bool NavigationTouches(Anchor anchor, Property property)
    {
        if (_navigationAll || _navigationDirty.Contains(anchor.Id) || _navigationCodes.Contains(anchor.PropertyCode)) return true;
        // With no points or areas queued, the bounds lookup is skipped entirely.
        if (_navigationPoints.Count == 0 && _navigationAreas.Count == 0) return false;
        var bounds = CustomProperties.NavigationBounds(property);
        // Points count when within 3 units of the box (squared distance against 9). Areas get the
        // same 3-unit margin added to their radius.
        return _navigationPoints.Any(p => bounds.SqrDistance(p) <= 3f * 3f)
            || _navigationAreas.Any(c => GroundworkRules.CircleNearBox(c.x, c.z, c.radius + 3f,
                bounds.min.x, bounds.min.z, bounds.max.x, bounds.max.z));
    }

    /// <summary>
    /// When immediate is true, paths are rebuilt synchronously through RebuildPaths; otherwise
    /// StartPaths begins them and later calls collect finished ones via FinishPaths.
    /// </summary>
    private void RebuildNavigation(bool immediate = false)
    {
        if (_properties == null) return;
        // Anchors handed back by FinishPaths are re-marked, and the ready flag is dropped so this
        // pass is not skipped.
        foreach (var deferred in _properties.FinishPaths()) { _navigationDirty.Add(deferred); _navigationReady = false; }
        // Once ready, nothing runs until new marks clear the flag. After a failed pass, the
        // backoff time gates the retry.
        if (_navigationReady || Time.realtimeSinceStartup < _navigationRetryAt) return;
        var pending = new List<string>();
        // Only anchors whose stored PropertyCode matches CustomProperties.Code are handled.
        // ToArray snapshots the list before iterating.
        foreach (var anchor in State.Anchors.Where(a => a.PropertyCode == CustomProperties.Code(a)).ToArray())
        {
            // A failure for one anchor is logged and deferred without stopping the rest of the
            // loop.
            try
            {
                // Properties not yet created or initialized go to pending rather than being
                // dropped, so they get another try.
                if (!_properties.Properties.TryGetValue(anchor.Id, out var property) || !CustomProperties.Initialized(property))
                {
                    pending.Add(anchor.Id);
                    continue;
                }
                // An untouched property keeps its existing paths.
                if (!NavigationTouches(anchor, property)) continue;
                if (immediate) _properties.RebuildPaths(property, State, anchor);
                else _properties.StartPaths(property, State, anchor);
            }
            catch (Exception error) { pending.Add(anchor.Id); SubsystemFailed("worker navigation", error); }
        }
        // Every mark is cleared even when some anchors were deferred. Deferred anchors are
        // re-marked by id below, so they match unconditionally next time.
        _navigationDirty.Clear();
        _navigationCodes.Clear();
        _navigationPoints.Clear();
        _navigationAreas.Clear();
        _navigationAll = false;
        // A fully successful pass resets the backoff, so the next failure starts again at 2
        // seconds.
        if (pending.Count == 0) { _navigationReady = true; _navigationBackoff = 0; return; }
        _navigationReady = false;
        foreach (var id in pending) _navigationDirty.Add(id);
        // The backoff doubles from 2 seconds and caps at 60: 2, 4, 8, 16, 32, then 60.
        _navigationBackoff = _navigationBackoff <= 0 ? 2f : Math.Min(60f, _navigationBackoff * 2f);
        _navigationRetryAt = Time.realtimeSinceStartup + _navigationBackoff;
    }
    private static string RecoveryRoot => Path.Combine(MelonEnvironment.UserDataDirectory, "BaseBuilder", "Recovery");
    internal CustomProperties? CustomBases => _properties;
    internal DeliverySpots? Deliveries => _deliveries;
    /// <summary>
    /// On the host, this follows the saved preference. On a client, or with no sync object, it is
    /// the inverse of the world's PurchasedKits flag.
    /// </summary>
    internal bool CreativeMode => _sync?.IsHost is true ? _creative?.Value is true : !State.PurchasedKits;
    internal void SetCreative(bool on)
    {
        // Only the host with a ready world may change the mode. The value is persisted and then
        // broadcast with the "creative" action.
        if (_creative == null || !IsHost || !WorldReady) return;
        _creative.Value = on;
        BuilderBalance.Save();
        Send(new() { Action = "creative", Desired = on });
    }
    /// <summary>
    /// This is the exact negation of CreativeMode on both branches; a null preference on the host
    /// counts as purchased kits.
    /// </summary>
    internal bool UsePurchasedKits => _sync?.IsHost is true ? _creative?.Value is not true : State.PurchasedKits;
    internal RoadProtection Roads => _roads;
    internal bool IsHost => _sync?.IsHost is true;
    internal bool InputBlocked => Active || _menu?.Open is true;
    internal BuildRenderer? Renderer => _renderer;
    internal bool ControlsAvailable => CanUseControls();
    internal string SessionId => _sync?.Session ?? "";
    internal bool KitTransactionsBusy => _sync?.HasLocalEdits is true;
    /// <summary>
    /// Without a sync object, every piece counts as present on the host.
    /// </summary>
    internal bool HostHasPiece(string id) => _sync?.HostHasPiece(id) ?? true;
    internal string? LoadedSavePath => _savePath;
    internal bool InventoriesBusy => KitTransactionsBusy;
    private void RotatePiece(int direction)
    {
        // The turn applies to the next placement and also to a locked piece, if one is held.
        _rotation = Rules.Turn(_rotation, direction);
        if (_lockedPiece != null) _lockedPiece.Rotation = Rules.Turn(_lockedPiece.Rotation, direction);
    }
    private void NudgeLocked(int x, int z, bool fine)
    {
        if (_lockedPiece == null) return;
        // Fine steps are 0.1 units and coarse steps 0.5. A new locked piece moves its anchor by
        // the step.
        var step = fine ? 0.1f : 0.5f;
        if (_lockedNew) { _lockedAnchor!.X += x * step; _lockedAnchor.Z += z * step; return; }
        // Free placement moves the piece's local X and Z by the step and keeps its height.
        if (FreePlacement)
        {
            var current = Rules.LocalPosition(_lockedPiece);
            FreeStructureGeometry.SetLocalPosition(_lockedPiece, current.X + x * step,
                current.Y, current.Z + z * step);
            return;
        }
        // Snapped pieces move whole grid cells, so the fine flag has no effect here.
        _lockedPiece.X += x;
        _lockedPiece.Z += z;
    }
    internal PieceKind SelectedKind => _kind;
    internal uint BuildKitCount(PieceKind kind, BuildStyle style) => _buildKitCounts[(int)kind, (int)style];
    private static string[,] MakeBuildKitIds()
    {
        // The first dimension is sized by every PieceKind value so (int)kind indexes directly.
        // Only quickbar shapes receive ids; other rows stay null.
        var ids = new string[Enum.GetValues<PieceKind>().Length, BuildQuickbar.Styles.Length];
        foreach (var kind in BuildQuickbar.Shapes) foreach (var style in BuildQuickbar.Styles) ids[(int)kind, (int)style] = CommerceCatalog.ItemId(kind, style);
        return ids;
    }
    /// <summary>
    /// Returns true only when counts, visibility or the kits mode changed, so callers can skip
    /// redrawing.
    /// </summary>
    internal bool RefreshBuildShapes(bool force = false)
    {
        var unlimited = !UsePurchasedKits;
        var stockChanged = !_buildStockKnown || _knownShowAll != ShowAllBuildPieces || _knownUnlimited != unlimited;
        // Without force or a mode or visibility change, rescans happen at most every 0.25 seconds.
        if (!force && !stockChanged && Time.realtimeSinceStartup < _nextBuildStock) return false;
        // Building mode and Tab menu are the only places these counts feed; the phone and panel look up stock themselves at draw time.
        if (!force && !stockChanged && !Active && _menu?.Open is not true) return false;
        _nextBuildStock = Time.realtimeSinceStartup + 0.25f;
        _buildInventoryCounts.Clear();
        var inventory = PlayerSingleton<PlayerInventory>.Instance;
        // Quantities are summed per item ID, so one kit split across several slots adds up.
        if (inventory != null)
            foreach (var slot in inventory.GetAllInventorySlots())
            {
                var instance = slot?.ItemInstance;
                if (instance == null || instance.Quantity <= 0) continue;
                _buildInventoryCounts.TryGetValue(instance.ID, out var count);
                _buildInventoryCounts[instance.ID] = count + (uint)instance.Quantity;
            }
        foreach (var kind in BuildQuickbar.Shapes)
            foreach (var style in BuildQuickbar.Styles)
            {
                // A kit absent from the inventory reads as 0 through TryGetValue's default.
                _buildInventoryCounts.TryGetValue(BuildKitIds[(int)kind, (int)style], out var count);
                if (_buildKitCounts[(int)kind, (int)style] == count) continue;
                _buildKitCounts[(int)kind, (int)style] = count;
                stockChanged = true;
            }
        if (!stockChanged) return false;
        _buildStockKnown = true;
        _knownShowAll = ShowAllBuildPieces;
        _knownUnlimited = unlimited;
        var visible = BuildQuickbar.VisibleShapes(ShowAllBuildPieces, unlimited, BuildKitCount);
        // The array is replaced only when its contents differ, so an unchanged list keeps the same
        // reference.
        if (!_visibleBuildShapes.SequenceEqual(visible)) _visibleBuildShapes = visible;
        // The version goes up on every real change so readers can tell the counts are new.
        BuildStockVersion++;
        // Selection is left alone while painting or moving a piece.
        if (!_painting && _moving == null)
        {
            var previousKind = _kind;
            var previousStyle = _style;
            // If the current kind is no longer visible, the first visible shape is chosen. The
            // style moves to an owned one, or stays when OwnedStyle returns null.
            if (_visibleBuildShapes.Length > 0 && !_visibleBuildShapes.Contains(_kind)) _kind = _visibleBuildShapes[0];
            _style = BuildQuickbar.OwnedStyle(_kind, _style, unlimited, BuildKitCount) ?? _style;
            if (previousKind != _kind || previousStyle != _style)
            {
                // A changed selection drops the locked preview, and zeroing the timer refreshes
                // the preview on the next update.
                UnlockPreview();
                _nextPreview = 0;
            }
        }
        // Zeroing the HUD timer forces a redraw.
        _nextHud = 0;
        return true;
    }
    internal void SelectBuildPiece(PieceKind kind, BuildStyle? preferred = null)
    {
        // A forced refresh makes the visibility check use current counts.
        RefreshBuildShapes(true);
        if (!_visibleBuildShapes.Contains(kind))
        { Notify("Order that kit on your phone from Big John's, or visit his yard (on your map). Tab shows all pieces.", 4); return; }
        UnlockPreview();
        _kind = kind;
        // Style falls back from an owned style, to the preferred one, to the current one.
        _style = BuildQuickbar.OwnedStyle(kind, preferred ?? _style, !UsePurchasedKits, BuildKitCount) ?? preferred ?? _style;
        _nextHud = 0;
        UpdatePreview();
    }
    internal void CycleBuildPage(int direction)
    {
        if (_visibleBuildShapes.Length == 0) return;
        // PageStart picks the kind to jump to; SelectBuildPiece still applies its own visibility
        // check.
        SelectBuildPiece(BuildQuickbar.PageStart(_visibleBuildShapes, _kind, direction));
    }
    internal void SelectHotbar(int slot)
    {
        // Only slots 0 to 9 are valid.
        if (slot is < 0 or >= 10) return;
        var kind = BuildHotbar.Pins[slot];
        // Entering build mode can fail, in which case the selection is abandoned.
        if (!Active) { EnterBuildMode(); if (!Active) return; }
        if (_painting) _painting = false;
        RefreshBuildShapes(true);
        if (!_visibleBuildShapes.Contains(kind))
        { Notify($"No {VanillaUi.PieceName(kind).ToLowerInvariant()} kits. Order them on your phone from Big John's, or press Tab to see every piece.", 4); return; }
        SelectBuildPiece(kind);
    }
    internal void TogglePlacementMode()
    {
        // The toggle works in this mod's build mode or while the game's BuildManager is building.
        if (!Active && BuildManager.Instance?.isBuilding != true) return;
        FreeBasePosition = !FreeBasePosition;
        UnlockPreview();
        _nextPreview = 0;
        _nextHud = 0;
        // The free height offset is reset on every switch between modes.
        _freeHeightOffset = 0;
        if (Active && _menu?.Open != true) UpdatePreview();
    }
    internal string ControlStatus
        => $"ready={GameplayReady()}, canLook={PlayerSingleton<PlayerCamera>.Instance?.CanLook}, ui={PlayerSingleton<PlayerCamera>.Instance?.ActiveUIElementCount}, saving={SaveManager.Instance?.IsSaving}, pause={PauseMenu.Instance?.IsPaused}, arrested={Player.Local?.IsArrested}";
    public override void OnInitializeMelon()
    {
        // On an edition mismatch, the Harmony patches are removed and a warning is shown.
        // _wrongEdition then makes the scene callbacks return early, and Instance and the
        // preferences are never set up.
        if (!GameApi.EditionMatches())
        {
            _wrongEdition = true;
            var message = GameApi.WrongEditionMessage(Application.version);
            LoggerInstance.Error($"Switched off on game version {Application.version}: {message}");
            HarmonyInstance.UnpatchSelf();
            EditionWarning.Show(message);
            return;
        }
        Instance = this;
        var config = MelonPreferences.CreateCategory("BaseBuilder", "Build-A-Base");
        _toggle = config.CreateEntry("ToggleKey", KeyCode.F7);
        _furnish = config.CreateEntry("EnableNativeFloorGrids", true);
        _creative = config.CreateEntry("CreativeMode", false);
        _suppliesTip = config.CreateEntry("ShownSuppliesTip", false, "Big John's tip shown", "Set once the first-time tip about Big John's has been shown.", true);
        _screenshotKey = config.CreateEntry("ScreenshotModeKey", KeyCode.F11, "Screenshot mode key", "Hides all on-screen UI for screenshots; press again (or open any menu) to bring it back.");
        // These two settings are read once here, so later changes to the entries are not picked up
        // by these assignments.
        BuildRenderer.Batching = config.CreateEntry("DrawNearbyPiecesTogether", true, "Draw nearby pieces together", "Draws the still parts of nearby building pieces together, for a better frame rate on big bases. Turn off only if building pieces look wrong.", true).Value;
        LipSync.Enabled = config.CreateEntry("TvLipSync", true, "TV lip sync", "Holds YouTube sound on TVs back so it matches the picture. Turn off if TV sound misbehaves.", true).Value;
        BuilderBalance.Initialize(config);
        BuilderUiScale.Initialize(config);
        BuildHotbar.Initialize(config);
        MenuBalcony.Initialize(config);
        YoutubeTelevision.Initialize(this);
        _sync = new LobbySync(this);
        LoggerInstance.Msg($"Build-A-Base 0.5.0 (build {DiagnosticsReport.BuildId}) initialized. F7: building; Tab/F9: build and paint menu; Q/E: rotate; G: snap/free placement; Ctrl+F7: save a diagnostics report; {_screenshotKey?.Value ?? KeyCode.F11}: screenshot mode (hide all UI).");
        // Log where the companion was found so players searching the log can see
        // which install it uses (vanilla game vs mod manager).
        var browserConnection = YoutubeBrowserConnection.Locate(MelonEnvironment.UserDataDirectory, MelonAssembly?.Location);
        // Three outcomes are logged: no companion, one in a non-standard folder (with its path),
        // or the standard location, which logs nothing.
        if (!File.Exists(browserConnection))
            LoggerInstance.Msg("YouTube TV companion not installed, so TVs won't play YouTube. It comes with the full download from Nexus Mods.");
        else if (browserConnection != YoutubeBrowserConnection.StandardLocation(MelonEnvironment.UserDataDirectory))
            LoggerInstance.Msg("YouTube TV companion found in the mod manager's folder: " + browserConnection);
    }
    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        if (_wrongEdition) return;
        // The menu scene only starts the balcony; only "Main" builds a session.
        if (sceneName == "Menu") { MenuBalcony.Begin(); return; }
        if (sceneName != "Main") return;
        // Leftovers from a previous session are cleared before the new renderer is created.
        ClearScene();
        _main = true;
        _renderer = new BuildRenderer { FurnishingEnabled = _furnish?.Value ?? false };
        _sync?.Reset();
        FurnitureCatalog.PrepareNetworkPrefabs();
        _joinDiagnosticsStarted = Time.realtimeSinceStartup;
        _nextJoinDiagnostic = 0;
        JoinErrors.Start();
    }
    public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
    {
        // The balcony ends on menu unload; only the "Main" scene's unload clears the session.
        if (!_wrongEdition && sceneName == "Menu") MenuBalcony.End();
        if (_wrongEdition || sceneName != "Main") return;
        ClearScene();
        _main = false;
        // The save path is cleared here and not in ClearScene, so a scene load keeps it.
        _savePath = "";
    }
    private void ClearScene()
    {
        // Restores hidden UI, then disposes every per-session subsystem and resets state so the
        // next "Main" load starts from scratch. It runs on both load and unload of "Main".
        ScreenshotMode.Show();
        QuietFailure.Clear();
        ConfigurationFieldDeferral.Clear();
        JoinErrors.Stop();
        ClientFurnishingRestore.Clear();
        DiagnosticsReport.ResetSession();
        _subsystemFailureCounts.Clear();
        YardDeliveryOrders.Clear();
        YardDeliveryDiagnostics.Clear();
        FurnitureSeating.Dispose();
        UsefulHomes.Dispose();
        YoutubeTelevision.Dispose();
        FurnitureTrader.Dispose();
        VegetationClearance.Dispose();
        _propertyRevision = int.MinValue;
        _maintainedWorld = null;
        _nextPropertyCheck = _nextPrefabCheck = 0;
        _weather?.Dispose();
        _weather = null;
        _menu?.Dispose(); _menu = null;
        _painting = false;
        CancelBlueprint(false);
        StopCapture(false);
        StopGroundwork(false);
        ShowAllBuildPieces = false;
        FreeBasePosition = false;
        _freeHeightOffset = 0;
        FreeFurnishingPlacement.Clear();
        _visibleBuildShapes = [];
        _buildStockKnown = false;
        _nextBuildStock = 0;
        BuildStockVersion++;
        _roads = new();
        DetachSaveManager();
        _queuedSave = null; _queuedPrevious = null; _queuedBackup = null; _saveStarted = false;
        _saveFailure = _saveBlockLogged = _saveBlockShown = _saveBlockLast = "";
        _nextSaveBlockLog = _nextSaveBlockCheck = 0;
        _saveBlockedSince = -1;
        LeaveBuildMode();
        _lighting?.Dispose(); _lighting = null;
        _renderer?.Dispose(); _renderer = null;
        _deliveries?.Dispose(); _deliveries = null;
        _properties?.Dispose(); _properties = null;
        _navigationReady = false;
        // The full flag makes the next session's first navigation pass treat every anchor as
        // touched.
        _navigationAll = true;
        _shapingSeen = null;
        _navigationDirty.Clear();
        _navigationCodes.Clear();
        _navigationPoints.Clear();
        _navigationAreas.Clear();
        _navigationRetryAt = _navigationBackoff = 0;
        _controlFailures.Clear();
        _hud?.Dispose(); _hud = null;
        _hudFailures = 0;
        _hudRetryAt = 0;
        _hintUntil = -1;
        _sync?.Reset();
        // State becomes an empty world and WorldReady is false until the world is read again.
        State = new(); WorldReady = false; _readFailure = false; _dirty = false; _disabled = false;
        _controlsPaused = false;
        _fatal = "";
        _tidyNotice = "";
        _candidate = null; _candidateAnchor = null; _hover = null; _moving = null;
        _history.Clear();
        _autoDoors.Clear();
        _manualDoorHolds.Clear();
        _nextDoorCheck = 0;
    }
    private bool GameplayReady()
    {
        var load = LoadManager.Instance;
        var player = Player.Local;
        // Ready requires the main scene, the mod enabled, the load manager finished loading, and
        // the local player spawned.
        return _main && !_disabled && load != null && load.IsGameLoaded && !load.IsLoading
               && player != null && player.IsSpawned;
    }

    internal bool KeepItemVisible(BuildableItem item)
        => GameplayReady() && (_renderer?.KeepItemVisible(item, Player.Local.transform.position) ?? false);
    internal void RefreshFurnishingColliders(Grid grid) => _renderer?.RefreshFurnishingColliders(grid);
    private bool CanUseControls()
    {
        var camera = PlayerSingleton<PlayerCamera>.Instance;
        // Controls need ready gameplay, no seat, no save in progress, a camera that can look with
        // no UI open, no pause, no arrest, and a live player; missing Health counts as alive.
        return GameplayReady() && !FurnitureSeating.IsSeated
            && (SaveManager.Instance == null || !SaveManager.Instance.IsSaving)
            && camera != null && camera.Camera != null && camera.CanLook && camera.ActiveUIElementCount == 0
            && (PauseMenu.Instance == null || !PauseMenu.Instance.IsPaused) && Player.Local.IsArrested != true
            && (Player.Local.Health == null || Player.Local.Health.IsAlive);
    }
}
