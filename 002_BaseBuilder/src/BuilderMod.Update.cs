/*
 * Runs the mod's per-frame work, wrapping most subsystem ticks in its own try/catch so that one
 * failure is reported through SubsystemFailed while the rest of the frame goes on. OnUpdate runs
 * title-screen and diagnostic ticks first, then world subsystems. When the State revision changes,
 * or about once a second, it reapplies base properties, worker navigation, grids, lighting and
 * weather, and last it reads building-mode keys and mouse buttons. Errors that escape the input
 * section leave building mode and count toward a 60-second window that can pause the controls. The
 * finally block refreshes the HUD through UpdateHud on a 0.1-second timer, and UpdateHud backs off
 * after failures. EnterBuildMode, LeaveBuildMode and PlacePreview start and end building and turn
 * the preview into a request submitted through _sync.
 */
using HarmonyLib;
using Il2CppFishNet;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Transporting;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.FX;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Lighting;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.DeliveryApp;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using Il2CppScheduleOne.NPCs.Others;
using Il2CppScheduleOne.NPCs.Visuals;
using Il2CppScheduleOne.NPCs.Scheduling;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.ObjectScripts.WateringCan;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.Trash;
using Il2CppScheduleOne.Trash.Items;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.MainMenu;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.UI.Phone.ProductManager;
using Il2CppScheduleOne.UI.Store;
using Il2CppSteamworks;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.Net.Http;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Action = System.Action;
using Array = System.Array;
using Convert = System.Convert;
using DateTime = System.DateTime;
using Enum = System.Enum;
using File = System.IO.File;
using Guid = System.Guid;
using KeyCode = UnityEngine.KeyCode;
using MeshRenderer = UnityEngine.MeshRenderer;
using Object = UnityEngine.Object;
using MelonLoader;
using NPC = Il2CppScheduleOne.NPCs.NPC;
using Path = System.IO.Path;
using Stream = System.IO.Stream;
using String = System.String;
using Text = UnityEngine.UI.Text;
using Type = System.Type;
using Int32 = System.Int32;

namespace BaseBuilder;
public sealed partial class BuilderMod : MelonMod
{
    /// <summary>
    /// Order matters here: the title-screen and diagnostic ticks come first, then world subsystems,
    /// then property maintenance, then input. An open build menu cuts the frame short before
    /// maintenance and input, but the finally block still refreshes the HUD.
    /// </summary>
    public override void OnUpdate()
    {
        // Returning before the try means not even the HUD refresh in finally runs for this
        // edition.
        if (_wrongEdition) return;
        try
        {
        // Real time since startup is not scaled by the game's time scale, so this once-a-second
        // prefab check keeps its pace while game time is paused or sped up.
        if (Time.realtimeSinceStartup >= _nextPrefabCheck) { _nextPrefabCheck = Time.realtimeSinceStartup + 1f; CustomProperties.EnsurePrefab(); }
        // The fold-down title-screen balcony must work before a
        // save is loaded, so it runs ahead of every gameplay check.
        if (!_main) try { MenuBalcony.Tick(); }
            catch (Exception exception) { SubsystemFailed("balcony main menu", exception); }
        // These main-scene ticks come before the _disabled return, so diagnostics, screenshots and
        // held settings keep working after the mod has stopped.
        if (_main) try { DiagnosticsReport.Tick(this); }
            catch (Exception exception) { SubsystemFailed("diagnostics", exception); }
        // When the screenshot key setting is missing, the key falls back to F11.
        if (_main) try { ScreenshotMode.Tick(
            this, _screenshotKey?.Value ?? KeyCode.F11,
            CtrlHeld); }
            catch (Exception exception) { SubsystemFailed("screenshot mode", exception); }
        if (_main) try { ConfigurationFieldDeferral.Tick(); }
            catch (Exception exception) { SubsystemFailed("held furniture settings", exception); }
        // A return inside the try still runs the finally block, so a stopped mod keeps updating
        // the HUD, which then shows the stop notice built from _fatal.
        if (!_main || _disabled) return;
        // Watch for native error notices through the join.
        // It stops at world-ready (runtime health covers
        // play), on a failed join (success never comes), and
        // when this copy is the host - host-side error notices
        // belong to the player's own session, not a join.
        if (JoinErrors.Watching) try
        {
            // Outside the host case, Tick is told on each frame whether a local player exists yet.
            if (_sync?.IsHost == true) JoinErrors.Stop();
            else JoinErrors.Tick(Player.Local != null);
        }
        catch (Exception exception) { SubsystemFailed("join error copying", exception); }
        try { TickJoinDiagnostics(); }
        catch (Exception exception) { SubsystemFailed("join diagnostics", exception); }
        try { YardDeliveryDiagnostics.Tick(); }
        catch (Exception exception) { SubsystemFailed("delivery diagnostics", exception); }
        try { ReturnLentClipboard(); }
        catch (Exception exception)
        {
            // The lent flag is cleared before the failure is reported, so a failed return is not
            // treated as still outstanding on later frames.
            _clipboardLent = false;
            SubsystemFailed("worker clipboard", exception);
        }
        try { TickYardPatches(); SweepYardPatches(); }
        catch (Exception exception) { SubsystemFailed("outdoor furniture ground", exception); }
        // This call has no guard of its own; an exception from it reaches the outer catch, leaves
        // building mode and counts toward the control-pause window.
        _sync?.Tick();
        try { CheckQueuedSaveStarted(); }
        catch (Exception exception) { SubsystemFailed("save recovery", exception); }
        try { CheckPropertyFiles(); }
        catch (Exception exception) { SubsystemFailed("base save files", exception); }
        try { ShowTidyNotice(); }
        catch (Exception exception) { SubsystemFailed("base name notice", exception); }
        try { ClientFurnishingRestore.Tick(); }
        catch (Exception exception) { SubsystemFailed("furnishing restoration", exception); }
        try { FreeFurnishingPlacement.Tick(); }
        catch (Exception exception) { SubsystemFailed("free furnishing placement", exception); }
        try { YardDeliveryOrders.Tick(); }
        catch (Exception exception) { SubsystemFailed("delivery orders", exception); }
        try { CommerceCatalog.Tick(); }
        catch (Exception exception) { SubsystemFailed("catalogue", exception); }
        // These furniture ticks need both a ready world and a ready gameplay state, because they
        // work on live furniture and the local player.
        if (WorldReady && GameplayReady())
        {
            try { UsefulHomes.Tick(State); }
            catch (Exception exception) { SubsystemFailed("home furnishings", exception); }
            try { FurnitureCatalog.EnsureVisible(); }
            catch (Exception exception) { SubsystemFailed("furniture visibility", exception); }
            try { FurnitureCulling.Tick(); }
            catch (Exception exception) { SubsystemFailed("furniture distance culling", exception); }
            try { FurnitureSeating.Tick(); }
            catch (Exception exception) { SubsystemFailed("seating", exception); }
        }
        // The television, door, batch, showroom and route ticks below run whether or not the world
        // is ready.
        try { YoutubeTelevision.Tick(); }
        catch (Exception exception) { SubsystemFailed("televisions", exception); }
        try { _renderer?.TickDoors(); }
        catch (Exception exception) { SubsystemFailed("doors", exception); }
        try { _renderer?.TickBatches(); }
        catch (Exception exception) { SubsystemFailed("building batches", exception); }
        try { MerchantShowroom.FrameTick(); }
        catch (Exception exception) { SubsystemFailed("showroom", exception); }
        try { MerchantRoom.FrameTick(); }
        catch (Exception exception) { SubsystemFailed("finding room for Big John's", exception); }
        try { _deliveries?.SyncRoutePicker(); }
        catch (Exception exception) { SubsystemFailed("delivery bay route picking", exception); }
        if (WorldReady && GameplayReady())
        try { TickAutomaticDoors(); }
        catch (Exception exception) { SubsystemFailed("automatic doors", exception); }
        // The menu ticks every frame, including while it is open; the check on the next line then
        // skips maintenance and input for as long as it stays open.
        try { _menu?.Tick(); }
        catch (Exception exception) { SubsystemFailed("build menu", exception); }
        if (_menu?.Open == true) return;
        // PrepareHost runs every frame while this copy is the host, before any property
        // maintenance.
        if (_sync?.IsHost == true) PrepareHost();
        // When DoorsOnly reports that only doors differ between the last maintained snapshot and
        // the current State, the revision counts as handled, so opening and closing doors does not
        // trigger a property reapply. A diff is only tried when the two are distinct objects.
        if (WorldReady && _propertyRevision != State.Revision
            && _maintainedWorld != null && !ReferenceEquals(_maintainedWorld, State)
            && WorldDiff.DoorsOnly(_maintainedWorld, State, null, true))
            _propertyRevision = State.Revision;
        // Keep base properties correct as the world changes.
        if (WorldReady && (_propertyRevision != State.Revision || Time.realtimeSinceStartup >= _nextPropertyCheck))
        {
            // The timer is reset on both triggers, so a revision change also pushes the next timed
            // check one second later.
            _nextPropertyCheck = Time.realtimeSinceStartup + 1f;
            // Ground shaping changes the effective zone, so ready
            // worker navigation is stale when it switches state.
            if (_shapingSeen != null && _shapingSeen.Value != GroundShaper.Enabled)
            {
                // Navigation is marked unready with _navigationAll set, and the retry time is
                // zeroed, so the rebuild condition further down passes on this same frame once the
                // game is loaded.
                _navigationReady = false;
                _navigationAll = true;
                _navigationRetryAt = 0f;
            }
            // On the first pass _shapingSeen is null, so the state is only recorded and no rebuild
            // is forced.
            _shapingSeen = GroundShaper.Enabled;
            try
            {
                // Both helpers are created on first use and then reused for every later apply.
                _properties ??= new CustomProperties();
                // Apply is told whether this copy is the host, so host and client can treat the
                // same State differently.
                _properties.Apply(State, _sync?.IsHost == true);
                _deliveries ??= new DeliverySpots();
                _deliveries.Apply(State);
                // The revision and the maintained snapshot are recorded only after both Apply
                // calls succeed. If either throws, the revision stays stale and the whole apply is
                // retried on the next frame instead of a second later. Vegetation and ground
                // shaping run after this point, so a failure there does not force a retry.
                _propertyRevision = State.Revision;
                _maintainedWorld = State;
                VegetationClearance.Apply(State);
                GroundShaper.Apply(State);
            }
            catch (Exception exception) { SubsystemFailed("base properties", exception); }
            // Each worker step is guarded on its own and runs even when the apply above threw. The
            // ?. covers the case where _properties was never created.
            try { _properties?.WaitAtLockers(); }
            catch (Exception exception) { SubsystemFailed("worker waiting spots", exception); }
            try { _properties?.KeepOnWalkMaps(); }
            catch (Exception exception) { SubsystemFailed("workers' walking areas", exception); }
            try { _properties?.PlaceWasteSpots(this); }
            catch (Exception exception) { SubsystemFailed("waste spots", exception); }
        }
        // The rebuild runs when navigation is unready and its retry time has passed, or when the
        // properties report pending paths. It also waits until the game has finished loading and
        // no load is in progress.
        if (WorldReady && _properties != null && ((!_navigationReady && Time.realtimeSinceStartup >= _navigationRetryAt) || _properties.PathsPending)
            && LoadManager.Instance?.IsGameLoaded == true && !LoadManager.Instance.IsLoading)
        {
            try { RebuildNavigation(false); }
            catch (Exception exception) { SubsystemFailed("worker navigation", exception); }
        }
        // Grid, lighting and weather refreshes run at most every two seconds, and only when the
        // furnishing option is on.
        if (WorldReady && (_furnish?.Value ?? false) && Time.realtimeSinceStartup > _nextGridCheck)
        {
            _nextGridCheck = Time.realtimeSinceStartup + 2f;
            try
            {
                _renderer?.EnsureGrids(State);
                // GameplayReady is checked first, and the null-forgiving Player.Local use on the
                // next line relies on it.
                if (GameplayReady())
                    _renderer?.RefreshItemVisibility(Player.Local!.transform.position);
                // Lighting refreshes against the renderer, so lighting and weather are skipped
                // until a renderer exists.
                if (_renderer != null)
                {
                    _lighting ??= new BaseLighting();
                    _lighting.Refresh(_renderer, State);
                    _weather ??= new BaseWeather();
                    _weather.Apply(State);
                }
            }
            catch (Exception exception) { SubsystemFailed("grids, lighting and weather", exception); }
        }
        // Losing control permission while building logs the reason once and leaves building mode;
        // on every other frame it returns quietly.
        if (!CanUseControls())
        {
            if (Active)
            {
                LoggerInstance.Msg($"Building controls suspended: {ControlStatus}");
                LeaveBuildMode();
            }
            return;
        }
        // Once repeated errors have paused the controls, every frame returns here, so building
        // cannot be entered again in this session.
        if (_controlsPaused)
        {
            if (Active) LeaveBuildMode();
            return;
        }
        // The toggle key is ignored while Ctrl is held, which leaves Ctrl combinations with that
        // key free. Entering with no visible build shapes opens the palette straight away.
        if (Input.GetKeyDown(_toggle!.Value) && !CtrlHeld)
        {
            if (Active) LeaveBuildMode();
            else
            {
                EnterBuildMode();
                if (Active && _visibleBuildShapes.Length == 0) OpenPalette();
            }
        }
        // The management, palette, rename and all building keys below need a loaded world.
        if (!WorldReady) return;
        // F10 opens the management panel; F9, or Tab while
        // building, opens the palette.
        if (Input.GetKeyDown(KeyCode.F10)) OpenManagement();
        if (Input.GetKeyDown(KeyCode.F9) || (Active && Input.GetKeyDown(KeyCode.Tab)))
            OpenPalette();
        // A key press above may have just opened the menu; returning keeps the remaining keys from
        // acting behind it.
        if (_menu?.Open == true) return;
        // Pressing F2 at a piece of an own base renames that base.
        if (!Active && Input.GetKeyDown(KeyCode.F2) && Look(out RaycastHit selectHit, 12f))
        {
            // Hit maps the struck collider back to a rendered piece and gives null for anything
            // that is not one.
            var selected = _renderer?.Hit(selectHit.collider);
            if (selected != null)
            {
                // First throws when no anchor has the piece's AnchorId; that exception reaches the
                // outer handler like any other control error.
                Anchor anchor = State.Anchors.First(x => x.Id == selected.Data.AnchorId);
                // Only bases whose property code starts with "bb_" can be renamed this way; aiming
                // at any other piece does nothing.
                if (anchor.PropertyCode.StartsWith("bb_"))
                {
                    // The piece id is taken into a local now, so the dialog callback submits for
                    // this piece even if the aim moves before the name is confirmed.
                    string target = selected.Data.Id;
                    _menu ??= new BuilderMenu();
                    // NameBase receives the current name, a callback that submits a "rename"
                    // request, and a check that returns Rules.BaseNameProblem's verdict for the
                    // base's property code.
                    _menu.NameBase(anchor.BaseName, name =>
                    {
                        var request = NewRequest("rename", target, null, null);
                        request.BaseName = name;
                        _sync?.Submit(request);
                    }, name => Rules.BaseNameProblem(State, name, anchor.PropertyCode));
                }
            }
        }
        if (Active)
        {
            // Blueprint, groundwork and capture each take over input completely, in that order of
            // precedence, and skip every key below including Escape.
            if (_plan != null)
            {
                BlueprintInput();
                return;
            }
            if (_groundwork)
            {
                GroundworkInput();
                return;
            }
            if (_capturing)
            {
                CaptureInput();
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape)) { LeaveBuildMode(); return; }
            // changedChoice makes the preview update on this frame instead of waiting for its
            // 0.05-second timer.
            bool changedChoice = false;
            if (Input.GetKeyDown(KeyCode.G))
            {
                TogglePlacementMode();
                changedChoice = true;
            }
            // Slots 0 to 8 map to keys 1 to 9, using the consecutive Alpha key codes, and slot 9
            // maps to 0; slot 3, for example, is KeyCode.Alpha1 + 3, which is the 4 key.
            for (int slot = 0; slot < 10; slot++)
                if (Input.GetKeyDown(slot == 9 ? KeyCode.Alpha0
                    : KeyCode.Alpha1 + slot))
                { SelectHotbar(slot); changedChoice = true; }
            float scroll = Input.GetAxis("Mouse ScrollWheel");
            // The scroll wheel wins when it moves more than 0.01; otherwise [ steps back and ]
            // steps forward, and 0 means no step on this frame.
            int step = Mathf.Abs(scroll) > 0.01f ? BuildQuickbar.WheelDirection(scroll)
                : Input.GetKeyDown(KeyCode.LeftBracket) ? -1
                : Input.GetKeyDown(KeyCode.RightBracket) ? 1 : 0;
            if (step != 0)
            {
                // Only shapes currently visible count as stepping targets. A negative result from
                // Step means none was found, and the selection stays as it is.
                var visible = new HashSet<PieceKind>(_visibleBuildShapes);
                int found = BuildHotbar.Step(_kind, step, visible.Contains);
                if (found >= 0) { SelectHotbar(found); changedChoice = true; }
            }
            if (Input.GetKeyDown(KeyCode.T))
            {
                // T locks the preview in place, or releases it.
                if (_lockedPiece != null) UnlockPreview();
                else if (_candidate != null && _candidateAnchor != null)
                {
                    // The lock keeps Copy() results of the candidate and its anchor. _lockedNew
                    // records whether placing it would have created a new anchor.
                    _lockedPiece = _candidate.Copy();
                    _lockedAnchor = _candidateAnchor.Copy();
                    _lockedNew = _newAnchor != null;
                }
                changedChoice = true;
            }
            if (_lockedPiece != null)
            {
                // Each axis is one press minus its opposite, so it gives -1, 0 or 1; pressing both
                // arrows on one axis cancels to 0.
                int nudgeX = (Input.GetKeyDown(KeyCode.RightArrow) ? 1 : 0)
                    - (Input.GetKeyDown(KeyCode.LeftArrow) ? 1 : 0);
                int nudgeZ = (Input.GetKeyDown(KeyCode.UpArrow) ? 1 : 0)
                    - (Input.GetKeyDown(KeyCode.DownArrow) ? 1 : 0);
                if (nudgeX != 0 || nudgeZ != 0)
                {
                    // Holding either Shift key asks NudgeLocked for a fine nudge.
                    bool fine = Input.GetKey(KeyCode.LeftShift)
                        || Input.GetKey(KeyCode.RightShift);
                    NudgeLocked(nudgeX, nudgeZ, fine);
                    changedChoice = true;
                }
            }
            // Ctrl+Z takes back the last change.
            if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                && Input.GetKeyDown(KeyCode.Z))
                { Undo(); return; }
            // M starts a move and refreshes the preview. U upgrades the aimed piece and ends input
            // for the frame.
            if (Input.GetKeyDown(KeyCode.M)) { BeginMove(); changedChoice = true; }
            if (Input.GetKeyDown(KeyCode.U))
            { UpgradeHovered(); return; }
            // Q rotates one step back; E and R both rotate one step forward.
            if (Input.GetKeyDown(KeyCode.Q)) { RotatePiece(-1); changedChoice = true; }
            if (Input.GetKeyDown(KeyCode.E) || Input.GetKeyDown(KeyCode.R)) { RotatePiece(1); changedChoice = true; }
            if (Input.GetKeyDown(KeyCode.F8))
            {
                // Cycle to the next style that has kits for this
                // piece, or to any style when kits are not needed.
                RefreshBuildShapes(true);
                // The offset runs from 1 to the style count, so the current style is tried last.
                // With four styles and the current one at 2, the order is 3, 0, 1, 2. If none
                // qualifies, the style stays unchanged.
                for (int offset = 1; offset <= BuildQuickbar.Styles.Length; offset++)
                {
                    BuildStyle style = (BuildStyle)(((int)_style + offset)
                        % BuildQuickbar.Styles.Length);
                    // A style qualifies when all pieces are shown, when kits are not in use, or
                    // when at least one kit of this piece and style is held.
                    if (ShowAllBuildPieces || !UsePurchasedKits
                        || BuildKitCount(_kind, style) > 0)
                    { _style = style; break; }
                }
                changedChoice = true;
            }
            if (Input.GetKeyDown(KeyCode.PageUp))
            {
                // Holding Shift passes the fine flag, so the height steps by a smaller amount.
                AdjustPlacementHeight(1, Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
                changedChoice = true;
            }
            if (Input.GetKeyDown(KeyCode.PageDown))
            {
                AdjustPlacementHeight(-1, Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
                changedChoice = true;
            }
            if (Input.GetKeyDown(KeyCode.Home))
            {
                // Back to placing on the ground under the cursor
                // rather than lifting or lowering the tile.
                UnlockPreview();
                // Home clears the storey and free-height offsets and returns the foundation height
                // to 0.5.
                _levelOffset = 0;
                _freeHeightOffset = 0f;
                _foundationHeight = 0.5f;
                changedChoice = true;
            }
            // The preview is recomputed at once after a choice changes, and otherwise at most
            // every 0.05 seconds, about twenty times a second.
            if (changedChoice || Time.realtimeSinceStartup >= _nextPreview) { UpdatePreview(); _nextPreview = Time.realtimeSinceStartup + 0.05f; }
            // A left click over a UI element is ignored, so clicking panels does not place or
            // paint.
            if (Input.GetMouseButtonDown(0) && !(EventSystem.current?.IsPointerOverGameObject() ?? false))
            {
                if (_painting) PaintHovered();
                else PlacePreview();
            }
            if (Input.GetMouseButtonDown(1))
            {
                // Right-click leaves painting, or removes the aimed
                // piece on a second click.
                if (_painting) { _painting = false; Notify("Building mode."); }
                else { UnlockPreview(); UpdatePreview();
                    // Removal takes two right-clicks. The first arms the aimed piece for 2.5
                    // seconds, and a second click on the same piece id inside that window submits
                    // "remove". Aiming at a different piece, or clicking too late, re-arms the new
                    // target.
                    if (_hover == null) Notify("Aim at a building piece to remove it.");
                    else if (_removeArmed == _hover.Data.Id && Time.realtimeSinceStartup < _removeArmedUntil)
                    { _removeArmed = ""; Submit("remove", _hover.Data.Id); }
                    else { _removeArmed = _hover.Data.Id; _removeArmedUntil = Time.realtimeSinceStartup + 2.5f;
                        Notify("Right-click again to remove this " + (_hover.Data.Kind == PieceKind.DeliverySpot ? "delivery bay" : VanillaUi.PieceName(_hover.Data.Kind).ToLowerInvariant()) + ". Ctrl+Z undoes a removal."); } }
            }
            // A middle click on a piece selects its kind and style, with rotation and storey reset
            // to zero.
            if (Input.GetMouseButtonDown(2) && _hover != null)
            {
                SelectBuildPiece(_hover.Data.Kind, _hover.Data.Style);
                _rotation = 0;
                _levelOffset = 0;
                UpdatePreview();
            }
        }
        }
        catch (Exception exception)
        {
            // Leaving building mode is tried first; if that throws as well, the second error is
            // logged only once.
            try { LeaveBuildMode(); } catch (Exception cleanup) { QuietFailure.Once("Leaving building mode after an error", cleanup); }
            // Failure times form a sliding 60-second window. With ten failures at seconds 0 to 9,
            // the tenth pauses the controls; failures spaced more than about six and a half
            // seconds apart never pile up to ten.
            float now = Time.realtimeSinceStartup;
            _controlFailures.Enqueue(now);
            while (_controlFailures.Count > 0 && now - _controlFailures.Peek() > 60f) _controlFailures.Dequeue();
            // Once paused, later failures still join the queue but fail this test and are reported
            // through SubsystemFailed.
            if (_controlFailures.Count >= 10 && !_controlsPaused)
            {
                _controlsPaused = true;
                // _fatal keeps the message, but UpdateHud shows it only when _disabled is set.
                _fatal = exception.Message;
                LoggerInstance.Error("Build-A-Base building controls paused after repeated errors; world sync and saving continue: " + exception);
                Notify("Building controls paused after repeated errors. Restart the game to use them again; your base is safe.");
            }
            else SubsystemFailed("building controls", exception);
        }
        finally
        {
            // Refresh the HUD on a short timer whatever happened above.
            if (Time.realtimeSinceStartup >= _nextHud)
            {
                // EnterBuildMode and LeaveBuildMode zero _nextHud, which forces a refresh on the
                // next frame after the mode changes.
                _nextHud = Time.realtimeSinceStartup + 0.1f;
                UpdateHud();
            }
            // Animate runs on every frame, while the state refresh above runs only every 0.1
            // seconds.
            try { _hud?.Animate(); }
            catch (Exception exception) { SubsystemFailed("building HUD", exception); }
        }
    }

    /// <summary>
    /// Only a joining client logs here, while the game is still loading: at most one line every
    /// five seconds, and none in the first 15 seconds after _joinDiagnosticsStarted.
    /// </summary>
    private void TickJoinDiagnostics()
    {
        // This is true both when _sync is null and when this copy is the host.
        if (_sync?.IsHost != false)
        {
            return;
        }

        LoadManager? loader = LoadManager.Instance;
        if (loader == null || !loader.IsLoading
            || Time.realtimeSinceStartup < _nextJoinDiagnostic)
        {
            return;
        }

        // The timer advances before the 15-second test. With a start at 100 s, the checks fall at
        // 100, 105, 110 and 115, and the first line is logged at 115.
        _nextJoinDiagnostic = Time.realtimeSinceStartup + 5f;
        if (Time.realtimeSinceStartup - _joinDiagnosticsStarted < 15f)
        {
            return;
        }

        try
        {
            string replication = "unavailable";
            // InstanceExists is checked before Instance, so a missing replication queue shows up
            // as "unavailable".
            if (NetworkSingleton<ReplicationQueue>.InstanceExists)
            {
                ReplicationQueue queue = NetworkSingleton<ReplicationQueue>.Instance;
                replication = $"task={queue.CurrentReplicationTask}, " +
                    $"done={queue.ReplicationDoneForLocalPlayer}, " +
                    $"timedOut={queue.LocalPlayerReplicationTimedOut}";
            }
            // The _sync! on ClientReady relies on the IsHost test at the top of the method, which
            // passed only because _sync was not null.
            LoggerInstance.Msg($"Join still loading after {Time.realtimeSinceStartup - _joinDiagnosticsStarted:F0}s: " +
                $"replication {replication}; " +
                $"localPlayer={Player.Local != null}, " +
                $"playerSpawned={Player.Local?.IsSpawned}, " +
                $"buildingSnapshot={_sync!.ClientReady}, worldReady={WorldReady}, " +
                $"furnitureCatalogue={FurnitureCatalog.Ready}, prefabLayout={FurnitureCatalog.NetworkLayout()}, " +
                $"furnishingsWaiting={ClientFurnishingRestore.PendingCount}, " +
                $"furnishingFailures={ClientFurnishingRestore.HasFailure}, " +
                $"setupErrorsKept={ClientFurnishingRestore.ContainedCount}, " +
                $"heldSettings={ConfigurationFieldDeferral.PendingCount} " +
                $"(for {ConfigurationFieldDeferral.Describe()}), " +
                $"workersWaiting={ClientWorkerRestore.PendingCount}" +
                (ClientWorkerRestore.PendingCount > 0
                    ? $" ({ClientWorkerRestore.Describe()})" : "") + "; " +
                $"{ClientFurnishingRestore.LastReason}; {_sync.LobbyDiagnostic}");
        }
        catch (Exception exception)
        {
            // Any failure while reading this state still leaves a shorter log line that carries
            // the exception message.
            LoggerInstance.Msg("Join still loading; native replication state unavailable: " +
                exception.Message);
        }
    }
    /// <summary>
    /// These run after every Update of the frame, so lamp states, rain cover and seat poses use
    /// this frame's final positions.
    /// </summary>
    public override void OnLateUpdate()
    {
        if (_wrongEdition) return;
        try { _lighting?.Tick(); } catch (Exception exception) { SubsystemFailed("lamp states", exception); }
        try { RainHeightOverlay.Tick(); } catch (Exception exception) { SubsystemFailed("rain cover", exception); }
        try { FurnitureSeating.LateTick(); } catch (Exception exception) { SubsystemFailed("seat pose", exception); }
        // The title-screen balcony's late tick has no guard of its own and only runs outside the
        // main scene.
        if (!_main)
            MenuBalcony.LateTick();
    }
    /// <summary>
    /// The same _hudState object is refilled on each call. Failures push the next attempt back by
    /// the smaller of 30 seconds and twice the run of failures: 2 s, then 4 s, up to 30 s from the
    /// fifteenth. From the third failure on, the HUD is disposed so the next try builds a fresh
    /// one, and a success resets the count.
    /// </summary>
    private void UpdateHud()
    {
        if (!_main || Time.realtimeSinceStartup < _hudRetryAt) return;
        try
        {
            _hud ??= new BuilderHud();
            RefreshBuildShapes(false);
            bool controls = CanUseControls();
            string reason = PlayerText.Show(_reason);
            var state = _hudState;
            state.Active = Active;
            state.Available = controls;
            state.Selected = _kind;
            state.Style = _style;
            // A current candidate's level wins; without one, the chosen storey offset is shown.
            state.Storey = _candidate?.Level ?? _levelOffset;
            state.Dirty = _dirty;
            state.Host = _sync?.IsHost == true;
            state.Valid = _valid;
            state.Reason = reason;
            // Info repeats the reason only while the placement is valid, so an invalid reason is
            // not shown as information.
            state.Info = _valid ? reason : "";
            // A stopped mod shows its stop message permanently; other notices show until
            // _noticeUntil.
            state.Notice = _disabled ? "Build-A-Base stopped: " + _fatal : _notice;
            state.ShowNotice = _disabled || Time.realtimeSinceStartup < _noticeUntil;
            // Cache the key's display name; it only changes
            // when the key does.
            KeyCode hudKey = _toggle?.Value ?? KeyCode.F7;
            if (hudKey != _toggleShown)
            {
                _toggleShown = hudKey;
                _toggleText = hudKey.ToString();
            }
            state.ToggleKey = _toggleText;
            state.Hint = ShowBuildHint(controls);
            state.Purchased = UsePurchasedKits;
            state.Stock = BuildKitCount(_kind, _style);
            state.Painting = _painting;
            state.Paint = _paint;
            state.Color = _paintColor;
            state.StockVersion = BuildStockVersion;
            state.ShowAll = ShowAllBuildPieces;
            state.Free = FreeBasePosition;
            state.SaveBlocked = SaveBanner();
            // The first active mode wins, in this order: blueprint, groundwork, capture, painting,
            // moving, locked, and placing last.
            if (_plan != null) state.Mode = HudMode.Blueprint;
            else if (_groundwork) state.Mode = HudMode.Groundwork;
            else if (_capturing) state.Mode = HudMode.Capture;
            else if (_painting) state.Mode = HudMode.Painting;
            else if (_moving != null) state.Mode = HudMode.Moving;
            else if (_lockedPiece != null) state.Mode = HudMode.Locked;
            else state.Mode = HudMode.Placing;
            // The hover display appears only in plain placing mode, never while painting.
            state.Hovering = _hover != null && !_painting
                && state.Mode == HudMode.Placing;
            // A foundation aimed at a ground-level foundation
            // can go below it as a basement.
            state.Basement = state.Hovering && _kind == PieceKind.Foundation
                && _levelOffset >= 0 && _hover!.Data.Kind == PieceKind.Foundation
                && _hover.Data.Level == 0 && !_hover.Data.FreePlaced;
            // The kit-count delegate is set once and kept in the reused state object.
            if (state.Count == null) state.Count = BuildKitCount;
            // Without a menu, the drawer width is 0.
            state.Drawer = _menu?.DrawerWidth ?? 0f;
            _hud.Update(state);
            _hudFailures = 0;
        }
        catch (Exception exception)
        {
            _hudFailures++;
            _hudRetryAt = Time.realtimeSinceStartup + Math.Min(30, 2 * _hudFailures);
            if (_hudFailures >= 3) { try { _hud?.Dispose(); } catch { } _hud = null; }
            SubsystemFailed("building HUD", exception);
        }
    }

    /// <summary>
    /// Leaving the world sets the deadline to -1, so the next world shows the hint again for its
    /// first 12 seconds. The hint is never shown while building or when controls are unavailable.
    /// </summary>
    private bool ShowBuildHint(bool controls)
    {
        if (!WorldReady)
        {
            _hintUntil = -1f;
            return false;
        }
        if (Active || !controls) return false;
        float now = Time.realtimeSinceStartup;
        if (_hintUntil < 0f) _hintUntil = now + 12f;
        if (now < _hintUntil) return true;
        // After the first few seconds the hint shows only while a
        // building kit is in hand.
        HotbarSlot? slot = PlayerSingleton<PlayerInventory>.Instance?.equippedSlot;
        // After the first 12 seconds, the hint needs a selected hotbar slot holding an item whose
        // ID starts with "basebuilder_", compared ordinally.
        if (slot == null || !slot.IsSelected) return false;
        return slot.ItemInstance?.ID?.StartsWith("basebuilder_", StringComparison.Ordinal) ?? false;
    }

    /// <summary>
    /// Entry is refused until the world is ready and the save was read. A client also waits for the
    /// host's snapshot; a null _sync passes that test. The game's own build placement must also be
    /// idle.
    /// </summary>
    private void EnterBuildMode()
    {
        _nextHud = 0f;
        if (!WorldReady || _readFailure || (_sync?.IsHost == false && !_sync.ClientReady))
        {
            Notify(_readFailure ? "Building save is protected; see the log." : "Waiting for the host's building data. Everyone needs Build-A-Base.");
            return;
        }
        BuildManager? buildManager = NetworkSingleton<BuildManager>.Instance;
        if (buildManager != null && buildManager.isBuilding)
        {
            Notify("Finish placing your current item first.");
            return;
        }
        Active = true;
        _levelOffset = 0;
        _freeHeightOffset = 0f;
        _rotation = 0;
        PlayerSingleton<PlayerCamera>.Instance.LockMouse(false);
        RefreshBuildShapes(true);
        // On an empty base, the first visible shape is preselected.
        if (State.Pieces.Count == 0 && _visibleBuildShapes.Length != 0) _kind = _visibleBuildShapes[0];
        // When OwnedStyle returns null, the current style is kept.
        _style = BuildQuickbar.OwnedStyle(_kind, _style, !UsePurchasedKits, BuildKitCount) ?? _style;
        // The held item is hidden while building, and its earlier active state is kept so
        // LeaveBuildMode restores it only if it was shown.
        _hiddenEquip = PlayerSingleton<PlayerInventory>.Instance?.Equippable;
        if (_hiddenEquip != null)
        {
            _equipWasActive = _hiddenEquip.gameObject.activeSelf;
            _hiddenEquip.gameObject.SetActive(false);
        }
        // The kit tip appears once: its flag is set and saved at once, and the notice stays for 12
        // seconds.
        if (UsePurchasedKits && _suppliesTip?.Value == false)
        {
            _suppliesTip.Value = true;
            BuilderBalance.Save();
            Notify("Building kits come from Big John's Junk. His yard is on your map, and his phone shop delivers to your base's delivery spot.", 12f);
        }
        else Notify("Building. Press H to see every key.");
        UpdatePreview();
        LoggerInstance.Msg("Building enabled. " + ControlStatus);
    }

    /// <summary>
    /// Any sub-mode is ended and the preview and guides are hidden. Because the error handler in
    /// OnUpdate calls this too, the renderer and menu are reached through ?. here.
    /// </summary>
    private void LeaveBuildMode()
    {
        _nextHud = 0f;
        UnlockPreview();
        CancelBlueprint(false);
        StopCapture(false);
        StopGroundwork(false);
        Active = false;
        _moving = null;
        _joinBase = "";
        _renderer?.HidePreview();
        _renderer?.HideGuides();
        // The held item is shown again only if it was active before building. The reference is
        // dropped either way, so a failed restore is not retried.
        if (_hiddenEquip != null)
        {
            try
            {
                if (_equipWasActive) _hiddenEquip.gameObject.SetActive(true);
            }
            catch (Exception exception) { QuietFailure.Once("Showing the held item again after building", exception); }
        }
        _hiddenEquip = null;
    }

    private void PlacePreview()
    {
        // The preview is recomputed first, so the click acts on where the player is aiming now and
        // not on the last timed update.
        UpdatePreview();
        if (!_valid || _candidate == null)
        {
            Notify(_reason);
            return;
        }
        // Placing a basement deck remembers its anchor for 0.6 seconds.
        if (InBasementMode && Rules.IsDeck(_candidate) && Rules.IsBasement(_candidate) && _candidateAnchor != null)
        {
            _basementHintAnchor = _candidateAnchor.Id;
            _basementHintAt = Time.realtimeSinceStartup + 0.6f;
        }
        // A fresh placement sends a "place" request; a move sends an "edit" of the moved piece's
        // id. Both carry copies of the candidate and of any new anchor.
        BuildRequest request = _moving == null
            ? PlaceRequest(_candidate.Copy(), _newAnchor?.Copy())
            : NewRequest("edit", _moving.Id, _candidate.Copy(), _newAnchor?.Copy());
        UnlockPreview();
        if (_moving != null)
        {
            // The hash of the moved piece's encoding is taken before _moving is cleared on the
            // next line.
            request.Expected = Codec.Hash(Codec.Encode(_moving));
            _moving = null;
        }
        Anchor anchor = _candidateAnchor!;
        // A deck on fresh ground starts a new base, which asks first.
        if (request.Action == "place" && request.Anchor != null && request.Piece != null
            && Rules.IsDeck(request.Piece) && request.Anchor.PropertyCode == CustomProperties.Code(request.Anchor))
        {
            // AskNewBase takes over the request here; nothing is submitted in this method on this
            // path.
            AskNewBase(request);
            return;
        }
        if (_candidate.Kind == PieceKind.DeliverySpot && anchor.PropertyCode.StartsWith("bb_"))
        {
            // The dialog opens with the name from any anchor of the same property that already has
            // one, or empty when none does.
            string baseName = State.Anchors.FirstOrDefault(x => x.PropertyCode == anchor.PropertyCode
                && !string.IsNullOrEmpty(x.BaseName))?.BaseName ?? "";
            _menu ??= new BuilderMenu();
            _renderer?.HidePreview();
            // The preview is hidden while the dialog is open. The delivery spot is submitted only
            // from the callback, with the name the player confirms.
            _menu.NameBase(baseName, newName =>
            {
                request.BaseName = newName;
                _sync?.Submit(request);
            }, newName => Rules.BaseNameProblem(State, newName, anchor.PropertyCode));
            return;
        }
        // The join target is cleared before a plain submit, so the next placement does not reuse
        // it.
        _joinBase = "";
        _sync?.Submit(request);
    }
}
