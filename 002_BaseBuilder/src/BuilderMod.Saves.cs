/*
 * Routes the local player's build actions to the host, shows door and lamp states locally until
 * the host answers, and lends the game's management clipboard. It also guards the building data
 * through loading and saving. On the host, PrepareNativeLoad registers the catalogs and then calls
 * PrepareHost, which reads State from the save folder and applies ground, properties, renderer and
 * deliveries; clients get their State through AcceptSnapshot instead. A save runs in two steps:
 * QueueSave keeps a recovery record and the old file contents, and CompleteSave writes the
 * building file after the game's own save succeeds. Any failure goes through ProtectSaves, which
 * sets _readFailure, and SaveBlockReason then refuses every later game save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace BaseBuilder;

public sealed partial class BuilderMod : MelonMod
{
    /// <summary>
    /// Stamps a fresh Guid id, the local player's code and SessionId onto the caller's request,
    /// then hands it to _sync; with no _sync the request is dropped without notice.
    /// </summary>
    internal void Send(BuildRequest request)
    {
        request.Id = Guid.NewGuid().ToString();
        request.PlayerCode = Player.Local.PlayerCode;
        request.Session = SessionId;
        _sync?.Submit(request);
    }

    /// <summary>Host-only: moves Big John's. With <paramref name="here"/> the
    /// plot in front of the host is looked for; the answer arrives later.</summary>
    internal void MoveMerchant(bool here)
    {
        if (!IsHost || !WorldReady || Player.Local == null) return;
        // Nothing assigns site on this path, so when here is false the request below carries a
        // null Merchant.
        MerchantSite site = null;
        if (here)
        {
            var position = Player.Local.transform.position;
            var camera = PlayerSingleton<PlayerCamera>.Instance;
            // Where the host is looking.
            var forward = camera != null ? camera.transform.forward : Player.Local.transform.forward;
            // Atan2(x, z) measures the heading from +Z toward +X. For example, forward (1,0,0)
            // gives 90 degrees and forward (0,0,1) gives 0.
            var heading = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
            // This path sends nothing itself; the plot search is handed to MerchantRoom with a
            // status message, and the method returns at once.
            MerchantRoom.Start(MerchantPlot.InFront(position.x, position.y, position.z, heading),
                "Finding room for Big John's here...");
            return;
        }
        Send(new BuildRequest { Action = "merchant", Merchant = site });
    }

    internal void MoveMerchantTo(MerchantSite site)
    {
        if (!IsHost || !WorldReady) return;
        Send(new BuildRequest { Action = "merchant", Merchant = site.Copy() });
    }

    /// <summary>Opening-and-closing through the host.</summary>
    internal void RequestHomeToggle(string id)
    {
        if (InputBlocked || !CanUseControls()) return;
        // Desired is the opposite of the last recorded state. An id with no entry reads as false,
        // so the first toggle asks for true.
        Send(new BuildRequest { Action = "homeopen", Target = id,
            Desired = !State.HomeOpen.GetValueOrDefault(id) });
    }

    internal void RequestLampToggle(string id, bool on)
    {
        if (InputBlocked || !CanUseControls()) return;
        // Uses the same "homeopen" action as RequestHomeToggle, but the caller chooses the state
        // instead of it being flipped.
        Send(new BuildRequest { Action = "homeopen", Target = id, Desired = on });
    }

    internal void PredictLights(World before, World after)
    {
        try
        {
            // _lighting stays null until the first AcceptSnapshot, and until then nothing is
            // switched.
            _lighting?.SwitchBase(before, after);
        }
        catch (Exception e)
        {
            // The exception is caught so that a lamp problem never interrupts the caller of the
            // base switch.
            QuietFailure.Once("Switching lamps at once for the base switch", e);
        }
    }

    /// <summary>The lamp state the base switch would give a furnishing.
    /// Null when the furnishing is not in the construction data.</summary>
    internal bool? LightsDesired(string pieceId)
    {
        // Finds the piece, then its anchor. A missing piece or anchor gives null; otherwise, an
        // anchor with InteriorLightsOn true gives false.
        var piece = State.Pieces.FirstOrDefault(x => x.Id == pieceId);
        var anchor = piece == null ? null : State.Anchors.FirstOrDefault(x => x.Id == piece.AnchorId);
        // The lamp state the switch would give is the anchor's interior lights flipped.
        return anchor == null ? null : !anchor.InteriorLightsOn;
    }

    /// <summary>The expected state of a door shown the instant its button
    /// is pressed, or null when the piece has no door view.</summary>
    internal bool? PredictDoor(string id)
    {
        // Only a piece with a rendered view that has a door can be predicted; every other case
        // returns null and changes nothing.
        if (_renderer == null || !_renderer.Views.TryGetValue(id, out var view) ||
            view.Door == null) return null;
        // Flips the view's data, not State's. For example, a view showing closed (false) becomes
        // open, and true is returned.
        var open = !view.Data.DoorOpen;
        SetDoorView(id, open);
        return open;
    }

    /// <summary>Showing a door at its expected state, without touching the
    /// world - the host's answer settles it either way.</summary>
    internal void SetDoorView(string id, bool open)
    {
        if (_renderer == null || !_renderer.Views.TryGetValue(id, out var view) ||
            view.Door == null || view.Data.DoorOpen == open) return;
        // The data is copied before it is changed, because UndoDoorPrediction assigns the very
        // Piece object held in State.Pieces to view.Data. Changing it in place would therefore
        // alter the host-agreed State.
        var data = view.Data.Copy();
        data.DoorOpen = open;
        view.Data = data;
    }

    /// <summary>A refused request: show the state the host last applied.</summary>
    internal void UndoDoorPrediction(string id)
    {
        // State holds what the host last applied. If the piece is gone, the view is left showing
        // the prediction.
        var agreed = State.Pieces.FirstOrDefault(x => x.Id == id);
        if (agreed != null && _renderer != null &&
            _renderer.Views.TryGetValue(id, out var view)) view.Data = agreed;
    }

    /// <summary>Forgets the open state of a Home item. Host only.</summary>
    internal void ForgetHomeItem(string id)
    {
        // Revision is bumped and the state marked dirty only when an entry was actually removed,
        // so unknown ids cause no save.
        if (IsHost && State.HomeOpen.Remove(id)) { State.Revision++; _dirty = true; }
    }

    internal void OpenManagement()
    {
        LeaveBuildMode();
        // The menu is created on first use and reused afterwards.
        _menu ??= new BuilderMenu();
        _menu.Management(this);
    }

    const string ClipboardId = "managementclipboard";

    /// <summary>Lends the player the game's management clipboard, with which workers and
    /// equipment of a base are assigned; it is taken back once the player puts it away.</summary>
    internal void OpenNativeManagement(Anchor a)
    {
        _menu?.Close();
        var inventory = PlayerSingleton<PlayerInventory>.Instance;
        var clipboard = Il2CppScheduleOne.Registry.GetItem(ClipboardId);
        if (inventory == null || clipboard == null) { Notify("The management clipboard isn't available right now.", 4f); return; }
        // A clipboard is lent only when the player holds none. A player who owns one keeps it, and
        // _clipboardLent is not set.
        if (inventory.GetAmountOfItem(ClipboardId) == 0)
        {
            var item = clipboard.GetDefaultInstance(1);
            if (!inventory.CanItemFitInInventory(item)) { Notify("Make room in your inventory for the management clipboard.", 4f); return; }
            inventory.AddItemToInventory(item);
            _clipboardLent = true;
            // The slot is cleared so that ReturnLentClipboard learns it anew once the player
            // equips the clipboard.
            _clipboardReturn = null;
        }
        Notify($"Hold the management clipboard to manage {a.BaseName}'s workers and equipment.", 6f);
    }

    // A lent clipboard goes back once the slot that held it in hand is no longer selected.
    void ReturnLentClipboard()
    {
        // Does nothing unless a clipboard was lent by OpenNativeManagement.
        if (!_clipboardLent) return;
        var inventory = PlayerSingleton<PlayerInventory>.Instance;
        // Without an inventory the loan is forgotten, and no clipboard is taken back.
        if (inventory == null) { _clipboardLent = false; return; }
        var held = inventory.equippedSlot;
        // While the clipboard is in hand, its slot is remembered; the return waits until another
        // slot is selected.
        if (held != null && held.ItemInstance?.ID == ClipboardId) { _clipboardReturn = held; return; }
        // If the player never equipped the clipboard, nothing is returned yet.
        if (_clipboardReturn == null) return;
        // The slot is cleared when it still holds the clipboard. If the clipboard has moved to
        // another slot, one clipboard is removed from anywhere in the inventory.
        if (_clipboardReturn.ItemInstance?.ID == ClipboardId) _clipboardReturn.SetStoredItem(null);
        else inventory.RemoveAmountOfItem(ClipboardId, 1);
        _clipboardReturn = null;
        _clipboardLent = false;
    }

    /// <summary>
    /// Gives the drop from a ground-level door's base to the ground just outside it, so steps can
    /// be sized. It returns 0 for a missing door or anchor, for doors above level 0, and for small
    /// drops.
    /// </summary>
    float DoorRise(string id)
    {
        var door = State.Pieces.FirstOrDefault(p => p.Id == id);
        var anchor = door == null ? null : State.Anchors.FirstOrDefault(x => x.Id == door.AnchorId);
        if (door == null || anchor == null || door.Level != 0) return 0;
        var forwardLeg = Rules.Forward(door.Rotation);
        // If a deck, ramp, entrance steps or driveway of the same anchor already fills the level-0
        // cell in front of the door, no rise is needed.
        var stepBlocked = State.Pieces.Any(p => p.AnchorId == anchor.Id && p.Level == 0 &&
            p.X == door.X + forwardLeg.Item1 && p.Z == door.Z + forwardLeg.Item2 &&
            (Rules.IsDeck(p) || p.Kind is PieceKind.Ramp or PieceKind.EntranceSteps or PieceKind.Driveway));
        if (stepBlocked) return 0;

        var top = Rules.Position(anchor, door);
        // Anchor and door quarter-turns are added modulo 4 by & 3. For example, anchor 3 plus door
        // 2 gives 5, which becomes 1.
        var anchorForward = Rules.Forward((anchor.Rotation + door.Rotation) & 3);
        // Casts 8 units down on every layer, ignoring triggers, from a point 2.6 units out and 1.9
        // above the door base; ground up to 6.1 below the base is found. Hits are sorted nearest
        // first.
        foreach (var hit in Physics.RaycastAll(
                     new Vector3(top.Item1 + anchorForward.Item1 * 2.6f, top.Item2 + 1.9f,
                                 top.Item3 + anchorForward.Item2 * 2.6f),
                     Vector3.down, 8f, -1, QueryTriggerInteraction.Ignore)
                 .OrderBy(h => h.distance))
        {
            if (hit.collider == null) continue;
            // The local player's own colliders are skipped.
            if (Player.Local != null && hit.collider.transform.IsChildOf(Player.Local.transform))
                continue;
            // The first hit that is not the local player decides the result. For example, top 10
            // with a hit at 9.5 gives 0.5, while a hit at 9.8 gives 0.2, which becomes 0.
            var rise = top.Item2 - hit.point.y;
            return rise > 0.35f ? rise : 0;
        }
        return 0;
    }

    void NotifyLocal(BuildRequest request, string text)
    {
        // Only the player who sent the request sees the text, and empty text shows nothing.
        if (Player.Local != null && request.PlayerCode == Player.Local.PlayerCode && !string.IsNullOrEmpty(text)) Notify(text);
    }

    /// <summary>
    /// Unlike Send, this takes the session from _sync and uses empty strings when _sync or the
    /// local player is missing.
    /// </summary>
    BuildRequest NewRequest(string action, string target, Piece piece = null, Anchor anchor = null) => new()
    {
        Id = Guid.NewGuid().ToString(),
        Session = _sync?.Session ?? "", PlayerCode = Player.Local?.PlayerCode ?? "",
        Action = action, Target = target, Piece = piece, Anchor = anchor
    };

    void Submit(string action, string target, Piece piece = null, Anchor anchor = null)
    {
        var request = NewRequest(action, target, piece, anchor);
        var previous = State.Pieces.FirstOrDefault(p => p.Id == target);
        // Other actions, and targets not yet in State, carry no Expected hash; the hash is of the
        // piece as State holds it now.
        if (previous != null && action is "paint" or "remove" or "edit")
            // The transaction guard: tapping from a stale window cannot
            // change a piece someone else replaced or moved in the meantime.
            request.Expected = Codec.Hash(Codec.Encode(previous));
        // With no _sync the request is silently dropped.
        _sync?.Submit(request);
    }

    internal void Notify(string text, float seconds = 4)
    {
        // PlayerText.Show may reduce the text to nothing, and then the current notice is kept.
        text = PlayerText.Show(text);
        if (text.Length == 0)
            return;
        _notice = text;
        _noticeUntil = Time.realtimeSinceStartup + seconds;
        _nextHud = 0;
    }
    internal bool ConsumeUrgentPublish()
    {
        // Reads and clears the flag, so a true value reaches only one caller.
        var urgent = _urgentPublish;
        _urgentPublish = false;
        return urgent;
    }

    internal void BeginGame(string path)
    {
        // Forgets the previous game's scene and property-file guard before the new save path is
        // used.
        ClearScene();
        _savePath = path;
        _propertyFiles = null;
        _sync?.MarkLoading();
    }

    internal void PrepareHost()
    {
        // Runs only on the main host instance and only until the world is ready; a read failure
        // stops any further attempts.
        if (!_main || WorldReady || _readFailure || _sync?.IsHost != true) return;
        var loader = Singleton<LoadManager>.Instance;
        // An explicit path from BeginGame wins. Otherwise the loader's active save path is used,
        // then its loaded folder.
        var folder = string.IsNullOrWhiteSpace(_savePath)
            ? loader?.ActiveSaveInfo?.SavePath ?? loader?.LoadedGameFolderPath ?? ""
            : _savePath;
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return;
        try {
        _savePath = Path.GetFullPath(folder);
        // Resolve runs before Codec.Load, so the load reads whatever the recovery step settled; a
        // non-null note means something was recovered.
        var recoveryNote = SaveSafety.Resolve(RecoveryRoot, _savePath);
        if (recoveryNote != null)
        {
            LoggerInstance.Msg("Recovered an interrupted Build-A-Base save: " + recoveryNote +
                ". The record is kept in UserData/BaseBuilder/Recovery.");
            Notify("An interrupted save was recovered: " + recoveryNote + ".");
        }
        State = Codec.Load(_savePath);
        // Bases that share a name are renamed so each name answers for one base.
        var tidy = Rules.TidyBaseNames(State, CustomProperties.GameNames());
        // tidy holds (old, new) name pairs. Bumping Revision and setting _dirty makes the new
        // names part of the next save.
        if (tidy.Count > 0)
        {
            State.Revision++; _dirty = true;
            _tidyNotice = tidy.Count == 1
                ? "Your base \"" + tidy[0].Item1 + "\" had the same name as another, so it is now called \"" + tidy[0].Item2 +
                  "\". Aim at it and press F2 to pick a different name."
                : "Some of your bases had the same name, so they were renamed: " +
                  string.Join(", ", tidy.Select(t => t.Item2)) + ". Aim at a base and press F2 to pick a different name.";
            LoggerInstance.Msg("Renamed bases that shared a name: " + string.Join(", ", tidy.Select(t => "\"" + t.Item1 + "\" to \"" + t.Item2 + "\"")) + ".");
        }
        // Vegetation and ground are applied before properties and pieces, the same order
        // AcceptSnapshot uses.
        VegetationClearance.Apply(State);
        GroundShaper.Apply(State);
        // Kits count as purchased unless the creative setting is on; a missing setting counts as
        // not creative.
        State.PurchasedKits = _creative?.Value != true;
        _properties ??= new();
        _properties.Apply(State, true);
        _renderer ??= new BuildRenderer { FurnishingEnabled = _furnish?.Value == true };
        // The renderer is applied only when there are pieces to draw.
        if (State.Pieces.Count > 0) _renderer.Apply(State);
        _deliveries ??= new();
        _deliveries.Apply(State);
        WorldReady = true;
        LoggerInstance.Msg($"Loaded {State.Pieces.Count} building pieces for this save.");
        }
        catch (Exception e)
        {
            // Only InvalidDataException shows its message to the player. Any failure leaves
            // WorldReady false and sets _readFailure, so later saves are refused.
            ProtectSaves(e is InvalidDataException
                ? "the building file for this save needs attention: " + e.Message
                : "the building file for this save could not be read (see the log)");
            Notify("Building save could not be loaded. It has been preserved; building is disabled.");
            LoggerInstance.Error("Building save protected from overwrite: " + e);
        }
    }

    void ShowTidyNotice()
    {
        // The rename notice appears once, for 12 seconds, and only after gameplay is ready.
        if (_tidyNotice.Length > 0 && WorldReady && GameplayReady()) { Notify(_tidyNotice, 12); _tidyNotice = ""; }
    }

    void ProtectSaves(string reason)
    {
        _readFailure = true;
        // The first reason is kept, and later failures do not replace it.
        if (_saveFailure.Length == 0) _saveFailure = reason;
    }

    void DetachSaveManager()
    {
        if (_saveManager != null)
        {
            // Each removal has its own try, so a failure on one still lets the other run; the
            // fields are cleared either way.
            if (_saveComplete != null) try { _saveManager.onSaveComplete.RemoveListener(_saveComplete); } catch { }
            if (_saveStart != null) try { _saveManager.onSaveStart.RemoveListener(_saveStart); } catch { }
        }
        _saveManager = null;
        _saveComplete = null;
        _saveStart = null;
    }

    internal void SaveCallReturned(SaveManager manager)
    {
        // A save can start instantly; the method may return with IsSaving
        // already true.
        if (_queuedSave != null && manager.IsSaving) _saveStarted = true;
    }

    void CheckQueuedSaveStarted()
    {
        // Waits for the 5-second deadline set by QueueSave. If the game is still not saving by
        // then, the queued save is abandoned.
        if (_queuedSave == null || _saveStarted ||
            Time.realtimeSinceStartup < _saveStartCheck) return;
        if (_saveManager != null && _saveManager.IsSaving)
        {
            _saveStarted = true;
            return;
        }
        AbandonQueuedSave("the game did not start that save");
    }

    void AbandonQueuedSave(string why)
    {
        try { SaveSafety.Abandon(RecoveryRoot, _queuedSavePath); }
        catch (Exception e)
        {
            LoggerInstance.Warning("Could not release the recovery record of a save that did not run; it stays protected: " + e.Message);
            // If Abandon fails, the queued fields are kept and _saveStarted is set, so this check
            // stops retrying while the recovery record stays.
            _saveStarted = true;
            return;
        }
        LoggerInstance.Msg("Released the Build-A-Base recovery record of a save that did not run (" + why + "). Nothing was written.");
        _queuedSave = null; _queuedPrevious = null; _queuedBackup = null;
    }

    /// <summary>Reads every .json file of the save folder and its Properties
    /// folder so each base can be checked for old copies. Must not throw:
    /// loading a save never breaks over the check.</summary>
    internal void BeginPropertyFiles(string folder)
    {
        _propertyFiles = null;
        try
        {
            var files = new List<(string Path, string Text, DateTime Modified)>();
            bool everything = true;
            // Reads the save folder and its Properties subfolder. Missing ones are skipped, and
            // full paths are de-duplicated case-insensitively so no folder is read twice.
            foreach (var directory in new[] { folder, Path.Combine(folder, "Properties") }
                .Where(Directory.Exists).Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                foreach (var path in Directory.GetFiles(directory, "*.json"))
                {
                    // A file that cannot be read marks the set as incomplete, and the other files
                    // are still read.
                    try { files.Add((path, File.ReadAllText(path), File.GetLastWriteTimeUtc(path))); }
                    catch (Exception e)
                    {
                        everything = false;
                        LoggerInstance.Warning("Could not read " + Path.GetFileName(path) + " while checking this save's base files: " + e.Message);
                    }
                }
            }
            _propertyFiles = new(files, everything);
            foreach (var note in _propertyFiles.Notes) LoggerInstance.Warning(note);
        }
        catch (Exception e)
        {
            // On a wider failure, an empty guard marked incomplete takes the place of a real one.
            _propertyFiles = new(Array.Empty<(string Path, string Text, DateTime Modified)>(), false);
            LoggerInstance.Warning("Could not check this save's base files for old copies; each base still loads from one file only, and saving pauses if a base has two: " + e.Message);
        }
    }

    /// <summary>The guarded reader: true means read it (accepted, or not this
    /// game's data), false means it was judged a stale copy and is left alone.</summary>
    internal bool ShouldLoadProperty(string code, string text)
    {
        var guard = _propertyFiles;
        // With no guard every file loads; a rejected file's reason is logged instead.
        if (guard == null || guard.ShouldLoad(code, text, out var note)) return true;
        LoggerInstance.Warning(note);
        return false;
    }

    internal void PropertyLoaded(string code) => _propertyFiles?.Loaded(code);

    /// <summary>Runs once the game has finished loading. Saving is paused
    /// when a base's files were ambiguous or its newest file did not load;
    /// no file is moved, renamed or rewritten.</summary>
    void CheckPropertyFiles()
    {
        var guard = _propertyFiles;
        var manager = Singleton<LoadManager>.Instance;
        // Waits until the game has finished loading. Clearing _propertyFiles then makes the check
        // run once per load.
        if (guard == null || manager == null || manager.IsLoading || !manager.IsGameLoaded) return;
        _propertyFiles = null;
        var unresolved = guard.Unresolved;
        var ambiguous = guard.Ambiguous;
        // With nothing unresolved, ambiguous bases alone pause saving. Unresolved bases take the
        // second message, which does not list the ambiguous ones.
        if (unresolved.Count == 0 && ambiguous.Count > 0)
        {
            ProtectSaves("a base was found in two save files that couldn't all be read, so saving is paused to keep both copies safe");
            Notify("A base was found in two save files. Saving is paused so nothing is overwritten; see the log.");
            LoggerInstance.Error("Saving paused: base " + string.Join(", ", ambiguous) +
                " has two save files, and some of this save's base files couldn't be read, so Build-A-Base can't tell which copy is newest. No file was changed. " +
                "Send the save folder and MelonLoader/Latest.log to the developer.");
            return;
        }
        if (unresolved.Count == 0) return;
        ProtectSaves("a base's newest save file did not load, so saving is paused to keep its older copies safe");
        Notify("A base's save file did not load. Saving is paused so nothing is overwritten; see the log.");
        LoggerInstance.Error("Saving paused: the newest save file of base " + string.Join(", ", unresolved) +
            " did not load after its older copies were skipped. No file was changed. Send the save folder and MelonLoader/Latest.log to the developer.");
    }

    internal bool PrepareNativeLoad()
    {
        CommerceCatalog.Register();
        FurnitureCatalog.Register();
        // Register first, then prepare every item the stores just gained.
        CommerceCatalog.PrepareThumbnails();
        FurnitureTrader.PrepareStores();
        // Clients stop here with true and never read the building file.
        if (_sync?.IsHost != true)
        {
            FurnitureTrader.PrepareDuringLoad();
            return true; // clients receive the same data by replication
        }
        try
        {
            PrepareHost();
            // Fails when PrepareHost found no folder or could not read it, because WorldReady
            // stays false.
            if (!WorldReady || _readFailure) return false;
            _properties?.Apply(State, true);
            _renderer?.EnsureGrids(State);
            _renderer?.RestoreGridRegistration();
            _deliveries?.RestoreRegistration();
            // A missing renderer or unready grids are thrown as exceptions so that the catch below
            // blocks saving.
            if (_renderer == null) throw new InvalidOperationException("Building renderer unavailable.");
            if (!_renderer.GridsReady(State, out var gridFailure))
                throw new InvalidOperationException(gridFailure);
            // Navigation is rebuilt only when it is not already marked ready.
            if (!_navigationReady && _properties != null)
            {
                RebuildNavigation(true);
            }
            FurnitureTrader.PrepareDuringLoad();
            return true;
        }
        catch (Exception e)
        {
            ProtectSaves("the base could not be restored during loading: " + e.Message);
            Notify("Base restoration failed; saving is blocked. " + e.Message);
            LoggerInstance.Error(e);
            return false;
        }
    }

    internal string SaveBlockReason()
    {
        // Checks run in order: pending yard deliveries first, then read failures. A state with no
        // pieces returns null before the _disabled and renderer checks, so an empty base never
        // blocks a save.
        if (YardDeliveryOrders.HasUnsettled) return YardDeliveryOrders.BlockReason;
        if (_readFailure) return _saveFailure.Length > 0 ? _saveFailure : "building data could not be committed safely";
        if (State.Pieces.Count == 0) return null; // game save unchanged
        if (_disabled) return "a building edit failed; restart the game before saving";
        if (_renderer == null) return "the base is still loading";
        if (!_renderer.GridsReady(State, out var gridProblem))
            return "the base's furniture floors are not ready: " + gridProblem;
        return null;
    }

    internal bool PermitGameSave()
    {
        var reason = SaveBlockReason();
        if (reason == null) return true;
        // Every refusal notifies the player. The log is limited to a new reason, or the same
        // reason again after 30 seconds.
        Notify("Game save paused: " + PlayerText.Show(reason).TrimEnd('.') + ".");
        if (reason != _saveBlockLogged || Time.realtimeSinceStartup >= _nextSaveBlockLog)
        {
            _saveBlockLogged = reason;
            _nextSaveBlockLog = Time.realtimeSinceStartup + 30f;
            LoggerInstance.Warning("Game save refused to protect building data: " + reason + ". Existing save files were preserved.");
        }
        return false;
    }

    string SaveBanner()
    {
        if (!IsHost || !GameplayReady()) return "";
        var now = Time.realtimeSinceStartup;
        // The save check runs at most once a second, and an exception in it becomes the shown
        // reason.
        if (now >= _nextSaveBlockCheck)
        {
            _nextSaveBlockCheck = now + 1f;
            string reason;
            try { reason = SaveBlockReason(); }
            catch (Exception e) { reason = "the save check failed: " + e.Message; }
            if (reason == null) { _saveBlockedSince = -1; _saveBlockShown = ""; }
            else
            {
                if (_saveBlockedSince < 0) _saveBlockedSince = now;
                _saveBlockLast = reason;
                // A block shows only after lasting 3 seconds. For example, blocked at 100, it
                // first shows at a check at 103 or later; a clear check resets the timer.
                _saveBlockShown = now - _saveBlockedSince >= 3f ? PlayerText.Show(reason) : "";
            }
        }
        return _saveBlockShown;
    }

    internal void QueueSave(SaveManager manager, string folder)
    {
        // Listeners are attached once per manager; a new manager first detaches the old one.
        if (manager != _saveManager)
        {
            DetachSaveManager();
            _saveManager = manager;
            _saveComplete = (UnityAction)new Action(OnSaveCompleted);
            _saveStart = (UnityAction)new Action(OnSaveStarted);
            manager.onSaveComplete.AddListener(_saveComplete);
            manager.onSaveStart.AddListener(_saveStart);
        }
        // The files as they are before the game writes are kept with the recovery record, so a
        // failed game save can't leave only its own copy of them behind.
        string file = Path.Combine(folder, "BaseBuilder.json");
        // Both files are read before the game writes anything, so the recovery record holds their
        // earlier contents.
        string previous = File.Exists(file) ? File.ReadAllText(file) : null;
        string backup = File.Exists(file + ".bak") ? File.ReadAllText(file + ".bak") : null;
        // If Begin throws, nothing below runs, so no save is queued.
        SaveSafety.Begin(RecoveryRoot, folder, State, previous, backup);
        _queuedSave = State; _queuedSavePath = folder; _queuedPrevious = previous; _queuedBackup = backup;
        _saveStarted = false;
        // Gives the game 5 seconds to start saving; CheckQueuedSaveStarted enforces this.
        _saveStartCheck = Time.realtimeSinceStartup + 5f;
    }

    void CompleteSave()
    {
        var queued = _queuedSave;
        var queuedPath = _queuedSavePath;
        var queuedPrevious = _queuedPrevious;
        var queuedBackup = _queuedBackup;
        // After a read failure the queued save is never written, and its recovery record stays.
        if (queued == null || _readFailure) return;
        _saveStarted = true;
        // A game save error leaves the recovery record in place and blocks further saves; the
        // building file is not written.
        if (SaveManager.SaveError)
        {
            ProtectSaves("the game reported a save error; its recovery record was kept and will be checked on the next load");
            Notify("Native save failed; the recovery snapshot was retained.");
            return;
        }
        try
        {
            // Mark the native save complete before the building file is written.
            SaveSafety.MarkNativeComplete(RecoveryRoot, queuedPath);
            // The prior file and backup contents captured by QueueSave are passed along with the
            // queued state.
            Codec.Save(queuedPath, queued, queuedPrevious, queuedBackup);
            _savePath = Path.GetFullPath(queuedPath);
            // Finish runs only after a successful write, so a failed write leaves the record for
            // the next load.
            SaveSafety.Finish(RecoveryRoot, queuedPath);
            _queuedSave = null; _queuedPrevious = null; _queuedBackup = null;
            // If State has since been replaced with a different revision, _dirty stays set, so
            // later changes still count as unsaved.
            if (queued.Revision == State.Revision) _dirty = false;
            LoggerInstance.Msg($"Saved {queued.Pieces.Count} building pieces.");
        }
        catch (Exception e)
        {
            ProtectSaves("the building file could not be written: " + e.Message + " (it will be checked on the next load)");
            // Reports the failure to the game as a save error as well as blocking further saves
            // here.
            SaveManager.ReportSaveError();
            LoggerInstance.Error("Could not save buildings; recovery retained: " + e);
            Notify("Building save failed. Further saving is blocked; recovery data was retained.");
        }
    }

    internal void AcceptSnapshot(World state)
    {
        if (_readFailure || _disabled) return;
        // Fast path: when only doors differ and the renderer applies them, State and weather are
        // updated and the rest is skipped. If ApplyDoors returns false, the full path below runs.
        if (WorldReady && _renderer != null && WorldDiff.DoorsOnly(State, state) && _renderer.ApplyDoors(state))
        {
            State = state;
            _weather ??= new();
            _weather.Apply(State);
            return;
        }
        var before = State;
        var previous = State.Pieces.ToDictionary(p => p.Id);
        // Repaint is needed when the count changes or any piece is new or differs in kind, style,
        // foundation height or pose.
        var repaint = state.Pieces.Count != previous.Count || state.Pieces.Any(p =>
            !previous.TryGetValue(p.Id, out var old) || old.Kind != p.Kind ||
            old.Style != p.Style ||
            old.FoundationHeight != p.FoundationHeight ||
            !FreeStructureGeometry.SamePose(old, p));
        VegetationClearance.Apply(state);
        GroundShaper.Apply(state);      // flatten first, place pieces on the flattened ground
        _properties ??= new();
        // Property files are applied as writable only on the host.
        _properties.Apply(state, _sync?.IsHost == true);
        _renderer ??= new BuildRenderer { FurnishingEnabled = _furnish?.Value == true };
        _renderer.Apply(state);
        State = state;
        WorldReady = true;
        _lighting ??= new();
        _lighting.Refresh(_renderer, State);
        _weather ??= new();
        _weather.Apply(State);
        _deliveries ??= new();
        _deliveries.Apply(State);
        if (repaint)
        {
            // Collects changed or new ids, then adds removed ids. For example, old {a, b} and new
            // {b moved, c} gives b, c, a.
            var repainted = state.Pieces.Where(p => !previous.TryGetValue(p.Id, out var old) ||
                old.Kind != p.Kind || old.Style != p.Style ||
                old.FoundationHeight != p.FoundationHeight || !FreeStructureGeometry.SamePose(old, p)).Select(p => p.Id).ToList();
            var current = state.Pieces.Select(p => p.Id).ToHashSet();
            repainted.AddRange(previous.Keys.Where(id => !current.Contains(id)));
            MarkNavigation(before, state, repainted);
        }
        // Ground navigation is updated on every full snapshot, whether or not pieces changed.
        MarkGroundNavigation(before, state);
    }

    /// <summary>Client property files are read-only projections of the host's
    /// constructions; they are applied before the first pass.</summary>
    internal void PrepareClientProperty()
    {
        // Runs only on the main instance of a client with a sync; a null _sync also returns here.
        if (!_main ||
            _disabled ||
            _readFailure ||
            _sync?.IsHost != false)
            return;
        // The snapshot is refreshed first; if the world is still not ready, nothing is applied.
        _sync.RefreshClientSnapshot();
        if (!WorldReady) return;
        _properties ??= new();
        _properties.Apply(State, false);
        _renderer?.EnsureGrids(State);
        if (_renderer != null) WallSurfaces.Ensure(_renderer, State);
    }
}
