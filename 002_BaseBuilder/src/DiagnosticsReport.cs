/*
 * Collects diagnostics into zip reports, each with a text summary, a JSON copy of the building
 * world with player codes shortened to hashes, and the tails of two log files. Tick runs once per
 * rendered frame: it records frame times into a ring buffer, writes a manual report on Ctrl plus
 * the mod's toggle key, and once a second checks whether saving has been blocked long enough to
 * write a report by itself. Automatic reports go through Automatic, which allows one report per
 * kind until ResetSession clears that record. CompareFurniture checks this PC's furniture
 * fingerprint from Furniture against the host's published value, warns after 30 s of difference
 * and reports after 90 s. Write assembles the summary from Build, learns private words from every
 * entry with ReportPrivacy, cleans all entries with it, zips them and then prunes old reports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

namespace BaseBuilder;

/// <summary>
/// Automatic and manual diagnostics. Every report is a zip with a summary, a copy of the world with
/// player codes replaced with short hashes, and the two log files.
/// </summary>
internal static class DiagnosticsReport
{
    /// <summary>
    /// Lobby key under which the host's furniture value, in the "Count|Hash" form from
    /// FurnitureValue, is read back when building the Furniture section.
    /// </summary>
    internal const string FurnitureKey = "S1BB_Furniture";

    internal static string Folder
        => Path.Combine(MelonEnvironment.UserDataDirectory, "BaseBuilder", "Diagnostics");

    /// <summary>
    /// Prune keeps this many newest report zips and deletes the rest.
    /// </summary>
    private const int KeepReports = 20;
    /// <summary>
    /// Kinds of automatic report already written this session; Automatic uses Add's false result to
    /// skip repeats.
    /// </summary>
    private static readonly HashSet<string> AutoWritten = new(StringComparer.Ordinal);
    /// <summary>One entry per rendered frame, seconds.</summary>
    private static readonly float[] Frames = new float[32768];
    /// <summary>
    /// Slot that the next frame time will fill; the newest recorded frame sits one slot behind it,
    /// wrapping around.
    /// </summary>
    private static int _frameIndex;
    /// <summary>
    /// Number of valid entries, capped at the buffer length once the ring has wrapped. At 60 fps
    /// the 32768 slots hold about 546 s of frames.
    /// </summary>
    private static int _frameCount;
    /// <summary>
    /// Realtime at which Tick may next run its once-a-second save-block check.
    /// </summary>
    private static float _nextCheck;

    /// <summary>
    /// Clears per-session memory so a new session can write its own automatic reports and compare
    /// furniture from scratch. The frame buffer is not cleared, so frame times carry over.
    /// </summary>
    internal static void ResetSession()
    {
        AutoWritten.Clear();
        _furnitureMismatchSince = -1f;
        _nextFingerprint = 0f;
        _furnitureReported = "";
        _fingerprint = (0, "", []);
    }

    /// <summary>Called once per rendered frame by the mod heartbeat.</summary>
    internal static void Tick(BuilderMod mod)
    {
        // Unscaled time is used so pausing or slowing game time does not distort the frame times.
        float delta = Time.unscaledDeltaTime;
        // Non-finite or zero deltas are skipped so they cannot reach the averages and percentiles
        // in the Performance section.
        if (float.IsFinite(delta) && delta > 0f)
        {
            Frames[_frameIndex] = delta;
            _frameIndex = (_frameIndex + 1) % Frames.Length;
            if (_frameCount < Frames.Length) _frameCount++;
        }

        // The modifier must be held while the toggle key goes down in this frame, so a single
        // press writes a single report.
        if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            && Input.GetKeyDown(mod.ToggleKey))
        {
            // Write returns null on any failure, and that null picks the failure message shown to
            // the player.
            string? path = Write($"manual (Ctrl+{mod.ToggleKey})");
            mod.Notify(
                path == null
                    ? "The diagnostics report could not be written; see the log."
                    : "Diagnostics saved: UserData/BaseBuilder/Diagnostics/" + Path.GetFileName(path),
                4f);
        }

        // Everything below runs at most once per real-time second.
        if (Time.realtimeSinceStartup < _nextCheck) return;
        _nextCheck = Time.realtimeSinceStartup + 1f;
        // Only the host checks the save block. After 120 s the report fires once, because
        // Automatic refuses a second "save-blocked" report in the same session.
        if (mod.IsHost && mod.SaveBlockedSeconds >= 120f)
            Automatic("save-blocked", "saving has been paused for 2 minutes: " + mod.SaveBlockShown);
    }

    internal static void Automatic(string kind, string reason)
    {
        // HashSet.Add returns false for a kind already present, so each kind produces at most one
        // automatic report until ResetSession.
        if (!AutoWritten.Add(kind)) return;
        // The player is notified only when the zip was actually written.
        if (Write("automatic: " + reason) != null)
            BuilderMod.Instance?.Notify(
                "A diagnostics report was saved (UserData/BaseBuilder/Diagnostics). Ctrl+F7 saves another.", 4f);
    }

    // ---- Furniture comparison across PCs ------------------------------------------------------

    /// <summary>Main-game names of the furniture currently in the world, in a stable order.</summary>
    private static (int Count, string Hash, string[] Names) _fingerprint = (0, "", []);
    /// <summary>
    /// Realtime before which Furniture returns the cached fingerprint instead of scanning again.
    /// </summary>
    private static float _nextFingerprint;

    /// <summary>Sorted "GUID name" pairs of every furniture item this PC sees right now.</summary>
    internal static (int Count, string Hash, string[] Names) Furniture(bool force = false)
    {
        // Without force, a scan happens at most every 5 s; Build passes force so the report always
        // shows the current state.
        if (!force && Time.realtimeSinceStartup < _nextFingerprint) return _fingerprint;
        _nextFingerprint = Time.realtimeSinceStartup + 5f;

        LiveFurnishings.Refresh();
        var pairs = new List<string>();
        var guids = new List<string>();
        foreach (var item in LiveFurnishings.Items)
        {
            // Destroyed or null items are left out; missing item IDs are recorded as "?".
            if (item == null || item.IsDestroyed) continue;
            string id = item.ItemInstance?.ID ?? "?";
            bool custom = NativeFurnishingAuthority.IsCustomSupport(FurnishingPermissions.Support(item));
            // An item counts if it stands on a custom support or if the catalogue knows its ID as
            // furniture; everything else is skipped.
            if (!custom && !FurnitureCatalog.IsFurniture(id)) continue;
            string guid = item.GUID.ToString();
            // Only "GUID id" goes into the hash, so the fingerprint changes when items appear,
            // vanish or change ID, but not when their support, property or visual state changes.
            // Those details appear only in the listed names.
            guids.Add($"{guid} {id}");
            pairs.Add($"{guid} {id} {(custom ? "custom-support" : "native-support")} {item.ParentProperty?.PropertyCode ?? "-"} " +
                $"initialized={item.Initialized} {FurnitureCatalog.VisualState(item)}");
        }
        // Ordinal sorting makes the hash independent of scan order and culture, so host and guest
        // can compare hashes directly.
        guids.Sort(StringComparer.Ordinal);
        pairs.Sort(StringComparer.Ordinal);
        // The result is cached for later calls: a count, the first 12 characters of the hash over
        // the joined GUID lines, and the detailed sorted lines.
        return _fingerprint = (guids.Count, Codec.Hash(string.Join("\n", guids)).Substring(0, 12), [.. pairs]);
    }

    /// <summary>
    /// Produces the "Count|Hash" text compared with the host's value; for example 42 items give
    /// "42|" followed by the 12-character hash.
    /// </summary>
    internal static string FurnitureValue()
    {
        var f = Furniture();
        return f.Count + "|" + f.Hash;
    }

    /// <summary>
    /// Realtime when the current mismatch began, or -1 while the values match.
    /// </summary>
    private static float _furnitureMismatchSince = -1f;
    /// <summary>
    /// "host/mine" pair already warned about, so each distinct pair is logged once.
    /// </summary>
    private static string _furnitureReported = "";

    /// <summary>
    /// Compares this PC's furniture with the fingerprint the host publishes in the lobby. A difference
    /// that lasts 30 s is logged, one that lasts 90 s writes a report.
    /// </summary>
    internal static void CompareFurniture(string host)
    {
        // An empty host value means nothing to compare against, and the timers are left unchanged.
        if (string.IsNullOrEmpty(host)) return;
        string mine = FurnitureValue();
        float now = Time.realtimeSinceStartup;
        if (host == mine)
        {
            // The "matches again" message is logged only if a warning was given earlier, which is
            // shown by a non-empty reported key.
            if (_furnitureReported.Length > 0)
                BuilderMod.Instance?.LoggerInstance.Msg($"Furniture now matches the host's ({mine}).");
            _furnitureMismatchSince = -1f;
            _furnitureReported = "";
            return;
        }
        // The first mismatched call only starts the clock; the timer keeps running while the
        // values stay different, even if either value changes.
        if (_furnitureMismatchSince < 0f)
        {
            _furnitureMismatchSince = now;
            return;
        }
        string key = host + "/" + mine;
        // Example: a mismatch first seen at t = 100 is warned about at the first call at or after
        // t = 130. A different host/mine pair after that gets its own warning straight away,
        // because the clock was not restarted.
        if (now - _furnitureMismatchSince >= 30f && _furnitureReported != key)
        {
            _furnitureReported = key;
            BuilderMod.Instance?.LoggerInstance.Warning(
                $"Furniture on this PC differs from the host's for 30 s: host {host}, this PC {mine}. " +
                "Ctrl+F7 on both PCs saves comparable reports.");
        }
        // From 90 s onward this is called on every comparison, but Automatic writes only the first
        // "furniture-mismatch" report of the session.
        if (now - _furnitureMismatchSince >= 90f)
            Automatic("furniture-mismatch", $"furniture differs from the host's (host {host}, this PC {mine})");
    }

    internal static string? Write(string trigger)
    {
        BuilderMod? mod = BuilderMod.Instance;
        // No mod instance means no logger and no state, so nothing is written and null is
        // returned.
        if (mod == null) return null;
        try
        {
            string role = Role(mod);
            // The invariant culture keeps the stamp in Western digits on any system locale.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            Directory.CreateDirectory(Folder);
            string path = Path.Combine(Folder, $"DorraVik-{role}-{stamp}.zip");
            // When a report with the same second already exists, suffixes -2, -3 and so on are
            // tried until a name is free.
            for (int n = 2; File.Exists(path); n++)
                path = Path.Combine(Folder, $"DorraVik-{role}-{stamp}-{n}.zip");

            // world.json starts empty because its copy needs the privacy rules learned from the
            // other entries first; it is filled in further down.
            var entries = new List<(string Name, string Text)>
            {
                ("report.txt", Build(mod, trigger, role)),
                ("world.json", ""),
                ReadLog("Latest.log", Path.Combine(MelonEnvironment.MelonLoaderDirectory, "Latest.log"), 8_388_608),
                ReadLog("Player.log", Path.Combine(
                    Environment.GetEnvironmentVariable("USERPROFILE") ?? "",
                    "AppData", "LocalLow", "TVGS", "Schedule I", "Player.log"), 4_194_304),
            };
            // The privacy filter is seeded with the Windows user name, the machine name and the
            // names of every non-null player currently in the game.
            var privacy = new ReportPrivacy(Environment.UserName, Environment.MachineName,
                Player.PlayerList
                    .ToArray().Where(p => p != null).Select(p => p.PlayerName));
            // Learning from every text before cleaning any of them means a private word seen in
            // one log is also removed from the others.
            foreach ((_, string text) in entries) privacy.Learn(text);
            // Index 1 is the world.json placeholder; base names in the copy are cleaned with the
            // learned rules.
            entries[1] = ("world.json", WorldCopy(mod, privacy));

            mod.LoggerInstance.Msg($"Diagnostics report written ({trigger}): {path}");
            // CreateNew throws instead of overwriting if the chosen path appeared in the meantime;
            // the catch then turns that into a null result.
            using (var stream = new FileStream(path, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                // Every entry, including the already-cleaned world copy, passes through Clean once
                // more as it is zipped.
                foreach ((string name, string text) in entries) Text(zip, name, privacy.Clean(text));
            }
            // Pruning runs only after a successful write, so a failed write never deletes old
            // reports.
            Prune();
            return path;
        }
        catch (Exception ex)
        {
            // Any failure, such as a full disk or an unreadable player list, is logged and
            // reported to callers as null.
            mod.LoggerInstance.Error("Diagnostics report failed: " + ex);
            return null;
        }
    }

    private static string Role(BuilderMod mod)
    {
        var lobby = Singleton<Lobby>.Instance;
        // Without a lobby or outside one the session counts as single-player; otherwise the host
        // flag picks between host and guest.
        return lobby == null || !lobby.IsInLobby ? "singleplayer" : mod.IsHost ? "host" : "guest";
    }

    /// <summary>Every worker at a property with a base, listed under that base.</summary>
    private static List<string> Workers(BuilderMod mod)
    {
        var lines = new List<string>();
        var world = mod.State;
        foreach (Property property in Property.OwnedProperties.ToArray())
        {
            // Properties without employees are skipped before any base lookup.
            if (property == null || property.Employees == null || property.Employees.Count == 0) continue;
            var bases = world.Anchors.Where(a => a.PropertyCode == property.PropertyCode).ToList();
            bool custom = CustomProperties.IsCustom(property);
            // A native property is listed only if it has at least one anchor; custom properties
            // are listed even without one.
            if (bases.Count == 0 && !custom) continue;
            // Prefers the anchor whose code matches its own custom-property code, falling back to
            // the first anchor for this property.
            var anchor = bases.FirstOrDefault(a => a.PropertyCode == CustomProperties.Code(a))
                ?? bases.FirstOrDefault();
            // An empty or missing base name falls back to the property's own name.
            string baseName = anchor?.BaseName is { Length: > 0 } n ? n : property.PropertyName;
            string map = custom && anchor != null
                ? mod.CustomBases?.PathState(anchor.Id) ?? "unknown"
                : "the game's own";
            lines.Add($"  base \"{baseName}\": {(custom ? "its own property" : "inside " + property.PropertyName)}, " +
                $"workers {property.Employees.Count}/{property.EmployeeCapacity}, walking map {map}");
            // The index advances before the null check, so worker numbers keep their list
            // positions even when entries are null.
            int index = 0;
            foreach (Employee employee in property.Employees.ToArray())
            {
                index++;
                if (employee == null) continue;
                // An error reading one worker becomes a single "unreadable" line and the remaining
                // workers are still listed.
                try { lines.AddRange(Worker(employee, index, anchor?.Y ?? 0f, anchor != null)); }
                catch (Exception ex) { lines.Add($"    worker {index}: unreadable ({ex.GetType().Name})"); }
            }
        }
        // The placeholder line keeps the section from being empty when no property qualifies.
        if (lines.Count == 0) lines.Add("No workers at bases with building pieces.");
        return lines;
    }

    /// <summary>One worker: its type, height over its base, home, assignments and walking state.</summary>
    private static List<string> Worker(Employee e, int index, float baseY, bool hasBase)
    {
        // Captured once so every distance in Place is measured from the same position.
        Vector3 at = e.transform.position;
        // Each assigned object is shown by item ID, or by object name when the ID is missing, plus
        // its distance from the worker to one decimal.
        string Place(BuildableItem item) => item == null ? "none" : string.Create(CultureInfo.InvariantCulture,
            $"{item.ItemInstance?.ID ?? item.name} {Vector3.Distance(at, item.transform.position):F1} m away");
        // Height is the worker's Y minus the anchor's Y; for example 3.5 against a base at 1.0
        // gives "2.50 m above the base".
        var agent = GameApi.AgentOf(e.Movement);
        // baseAreaOnly is true only when the agent's area mask is exactly the single bit of the
        // base walk area.
        return
        [
            string.Create(CultureInfo.InvariantCulture, $"    worker {index}: {e.GetIl2CppType().Name}, fired={e.Fired}, " +
                $"active={e.gameObject.activeInHierarchy}, {(hasBase ? (at.y - baseY).ToString("F2", CultureInfo.InvariantCulture) + " m above the base" : "no base anchor")}, " +
                $"walking {(agent == null ? "none" : $"enabled={agent.enabled}, onMesh={agent.isOnNavMesh}, baseAreaOnly={agent.areaMask == 1 << CustomProperties.WalkArea}")}"),
            "      home: " + Place(e.GetHome()),
            .. Assigned(e).Select(a => $"      {a.Role}: {Place(a.Value)}"),
        ];
    }

    /// <summary>The objects a worker is assigned to, each with its role.</summary>
    private static List<(string Role, BuildableItem Value)> Assigned(Employee e)
    {
        // Only fields with a selected object are added, and null entries inside list fields are
        // dropped.
        var list = new List<(string, BuildableItem)>();
        void Add(string role, ObjectField? field) { if (field?.SelectedObject != null) list.Add((role, field.SelectedObject)); }
        void AddList(string role, ObjectListField? field)
        {
            if (field?.SelectedObjects == null) return;
            foreach (BuildableItem value in field.SelectedObjects.ToArray())
                if (value != null) list.Add((role, value));
        }
        // The casts are tried in order and the first match wins; any other employee type returns
        // an empty list.
        if (e.TryCast<Botanist>() is Botanist b)
        {
            Add("home", b.configuration?.Home);
            Add("supplies", b.configuration?.Supplies);
            AddList("station", b.configuration?.Assigns);
        }
        else if (e.TryCast<Chemist>() is Chemist c)
        {
            Add("home", c.configuration?.Home);
            AddList("station", c.configuration?.Stations);
        }
        else if (e.TryCast<Packager>() is Packager p)
        {
            Add("home", p.configuration?.Home);
            AddList("station", p.configuration?.Stations);
        }
        else if (e.TryCast<Cleaner>() is Cleaner l)
        {
            Add("home", l.configuration?.Home);
            AddList("bin", l.configuration?.Bins);
        }
        return list;
    }

    /// <summary>
    /// Empty or null text becomes "-"; anything else becomes the first 8 characters of its hash,
    /// which hides the value but keeps equal inputs recognisable across reports.
    /// </summary>
    private static string Short(string text)
        => string.IsNullOrEmpty(text) ? "-" : Codec.Hash(text)[..8];

    /// <summary>
    /// Each named section runs inside Section, which catches any exception and prints an
    /// "unavailable" line instead, so one failing subsystem does not cost the rest of the report.
    /// </summary>
    private static string Build(BuilderMod mod, string trigger, string role)
    {
        var s = new StringBuilder();
        void Line(string text = "") => s.AppendLine(text);
        void Section(string name, Action body)
        {
            Line();
            Line("[" + name + "]");
            try { body(); }
            catch (Exception ex) { Line("unavailable: " + ex.GetType().Name + ": " + ex.Message); }
        }

        Line("Build-A-Base diagnostics report");
        // Local time with its offset plus the UTC clock time lets reports from PCs in different
        // time zones be lined up.
        Line("Written: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture)
             + " (UTC " + DateTime.UtcNow.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + ")");
        Line("Trigger: " + trigger);
        Line("Role: " + role);

        Section("Build", () =>
        {
            Line("Mod version: " + mod.Info.Version);
            Line("Mod DLL SHA256: " + ModHash);
            string helper = YoutubeBrowserConnection.Locate(MelonEnvironment.UserDataDirectory,
                BuilderMod.Instance?.MelonAssembly?.Location);
            Line("TV helper SHA256: " + Sha(helper) + " (" + helper + ")");
            Line("Game version: " + Application.version + "; Unity " + Application.unityVersion);
            if (WinePlatform.Detected) Line("Running under Wine " + WinePlatform.Version + " (Linux, Proton or Steam Deck)");
            Line("Mods: " + string.Join("; ", MelonMod.RegisteredMelons.Select(
                m => m.Info.Name + " " + m.Info.Version)));
            Line("Plugins: " + string.Join("; ", MelonPlugin.RegisteredMelons.Select(
                m => m.Info.Name + " " + m.Info.Version)));
        });

        Section("Session", () =>
        {
            var load = Singleton<LoadManager>.Instance;
            Line($"Loaded: game={load?.IsGameLoaded}, loading={load?.IsLoading}, worldReady={mod.WorldReady}, " +
                $"guestSnapshotReady={mod.Sync?.ClientReady}, furnitureCatalogue={FurnitureCatalog.Ready}");
            if (mod.IsHost && mod.LoadedSavePath.Length > 0)
                Line("Save folder: " + Path.GetFileName(mod.LoadedSavePath.TrimEnd(Path.DirectorySeparatorChar)));
            var players = Player.PlayerList.ToArray()
                .Where(p => p != null).ToArray();
            Line("Players in game: " + players.Length + " (IDs shown as short hashes)");
            foreach (var p in players)
                Line($"  player {Short(p.PlayerCode)}: local={p.IsLocalPlayer}, spawned={p.IsSpawned}");
            Line("Building sync: " + (mod.Sync?.DiagnosticSummary ?? "unavailable"));
        });

        Section("World", () =>
        {
            var world = mod.State;
            Line($"Revision {world.Revision}; {world.Anchors.Count} anchors; " +
                    $"{world.Pieces.Count} pieces; world hash " + Codec.Hash(Codec.Encode(world))[..16]);
            Line("(Host and guest at the same revision should show the same world hash.)");
            if (mod.Renderer != null)
                Line($"Drawn together: {mod.Renderer.BatchedParts} piece parts in {mod.Renderer.BatchRenderers} " +
                     $"batches (switched {(BuildRenderer.Batching ? "on" : "off")}).");
            CustomProperties? customs = mod.CustomBases;
            foreach (var group in world.Anchors.GroupBy(a => a.PropertyCode))
            {
                var ids = group.Select(a => a.Id).ToHashSet();
                var pieces = world.Pieces.Where(p => ids.Contains(p.AnchorId)).ToArray();
                // The first anchor in the group that has a custom property decides whether the
                // base has its own property; if none does, nativeProperty=no is shown.
                Property? property = group.Select(a =>
                    customs?.Properties.GetValueOrDefault(a.Id)).FirstOrDefault(p => p != null);
                string name = group.Select(a => a.BaseName)
                    .FirstOrDefault(n => !string.IsNullOrEmpty(n)) ?? "";
                Line($"  base {group.Key} \"{name}\": anchors={ids.Count}, pieces={pieces.Length}, " +
                     $"deliveryBays={pieces.Count(p => p.Kind == PieceKind.DeliverySpot)}" +
                     (property == null ? ", nativeProperty=no"
                        : $", nativeProperty=yes, workers={property.Employees.Count}, items={property.BuildableItems.Count}"));
            }
        });
        Section("Workers", () =>
        {
            foreach (string line in Workers(mod)) Line(line);
        });
        Section("Furniture", () =>
        {
            var current = Furniture(force: true);
            // Guests read the host's published value; the host has nothing to compare against, so
            // its value is left empty.
            string host = mod.IsHost ? "" : mod.Sync?.LobbyValue(DiagnosticsReport.FurnitureKey) ?? "";
            Line($"This PC: {current.Count} furnishings, fingerprint {current.Hash}" +
                (host.Length > 0 ? $"; host published {host} ({(host == current.Count + "|" + current.Hash ? "MATCH" : "DIFFERENT")})" : ""));
            Line("Guest restoration: waiting=" + ClientFurnishingRestore.PendingCount +
                ", failure=" + ClientFurnishingRestore.HasFailure +
                ", setup errors kept from the join=" + ClientFurnishingRestore.ContainedCount +
                (ClientFurnishingRestore.LastContained.Length > 0 ? " (last: " + ClientFurnishingRestore.LastContained + ")" : "") +
                "; " + ClientFurnishingRestore.LastReason);
            Line("Held settings from the host: " + ConfigurationFieldDeferral.PendingCount +
                $", for {ConfigurationFieldDeferral.Describe()}");
            Line("Workers waiting for their base: " + ClientWorkerRestore.PendingCount +
                (ClientWorkerRestore.PendingCount > 0 ? " (" + ClientWorkerRestore.Describe() + ")" : "") +
                "; set up after waiting: " + ClientWorkerRestore.ReplayedCount +
                "; grow lights restored onto racks: " + ClientFurnishingRestore.LightReplayedCount);
            Line("Network furniture switched on at spawn: " + FurnitureCatalog.ActivatedSpawns +
                "; visibility repairs: " + FurnitureCatalog.VisibilityRepairs +
                "; lamps set by a base switch on this PC: " + BaseLighting.SwitchPresses);
            // At most 1000 lines are printed, followed by a count of the remaining ones.
            foreach (string entry in current.Names.Take(1000)) Line("  " + entry);
            if (current.Names.Length > 1000) Line("  … " + (current.Names.Length - 1000) + " more");
        });
        Section("Recent notes (routine details kept out of the log)", () =>
        {
            string[] notes;
            // The notes are copied under the same lock so the loop below does not read the list
            // while it is being changed.
            lock (BuilderMod.Notes) notes = [.. BuilderMod.Notes];
            foreach (string n in notes) Line("  " + n);
        });
        Section("Furniture models", () =>
        {
            Line("Map objects missing in this game version (stand-in model shown): " +
                (FurnitureCatalog.MissingSources.Count == 0 ? "none" : string.Join(", ", FurnitureCatalog.MissingSources)));
            foreach (string entry in FurnitureCatalog.ModelReport.ToArray()) Line("  " + entry);
        });
        Section("Network layout", () =>
        {
            string prefabs = FurnitureCatalog.NetworkLayout();
            string models = FurnitureCatalog.ModelLayout();
            Line("Prefab layout: " + prefabs);
            // Only a 12-character hash of the model layout is printed, while the prefab layout is
            // printed in full.
            Line("Model fingerprint: " + (models.Length == 0 ? "-" : Codec.Hash(models).Substring(0, 12)));
            // Host values are compared only on a guest with sync running; an empty host prefab
            // value prints with no verdict.
            if (!mod.IsHost && mod.Sync != null)
            {
                string hostPrefabs = mod.Sync.LobbyValue("S1BB_Prefabs");
                string hostModels = mod.Sync.LobbyValue("S1BB_Models");
                Line("Host prefab layout: " + hostPrefabs + (hostPrefabs.Length > 0
                    ? (NetworkLayoutRules.Same(hostPrefabs, prefabs) ? " (MATCH)" : " (DIFFERENT)") : ""));
                // Model differences are listed only when both sides have a model layout.
                if (hostModels.Length > 0 && models.Length > 0)
                {
                    var different = NetworkLayoutRules.DifferentModels(hostModels, models);
                    Line("Models differing from the host's: " +
                        (different.Count == 0 ? "none" : string.Join(", ", different)));
                }
                Line("Host balance in use: " + BuilderBalance.UsingHost);
            }
        });
        Section("Saving and transactions", () =>
        {
            if (mod.IsHost)
            {
                string block = mod.SaveBlockReason();
                Line("Saving: " + (block == null ? "allowed" : "PAUSED: " + block)
                     + (mod.SaveBlockedSeconds > 0f ? $" (for {mod.SaveBlockedSeconds:F0} s)" : ""));
            }
            else Line("Saving: the host saves");
            Line("Delivery checkout: " + YardDeliveryOrders.DiagnosticSummary);
            string root = Path.Combine(MelonEnvironment.UserDataDirectory, "BaseBuilder");
            Line($"Pending recovery files: saves={CountFiles("Recovery", "*.pending.json", SearchOption.TopDirectoryOnly)}, " +
                $"deliveryCheckouts={CountFiles("DeliveryOrderReceipts", "*.pending.json", SearchOption.AllDirectories)}");
            // Files under a "resolved" or "abandoned" folder are excluded, so only still-pending
            // files are counted; a missing folder counts as zero.
            int CountFiles(string folder, string pattern, SearchOption option)
                => !Directory.Exists(Path.Combine(root, folder)) ? 0 : Directory
                    .EnumerateFiles(Path.Combine(root, folder), pattern, option)
                    .Count(f => !f.Contains(Path.DirectorySeparatorChar + "resolved" + Path.DirectorySeparatorChar)
                        && !f.Contains(Path.DirectorySeparatorChar + "abandoned" + Path.DirectorySeparatorChar));
        });
        Section("TV", () =>
        {
            foreach (string line in YoutubeTelevision.DiagnosticLines()) Line(line);
        });
        Section("Performance", () =>
        {
            // Up to the last two minutes of frames.
            var times = new List<float>();
            float covered = 0f;
            // Walks backwards from the newest frame until the buffer runs out or 120 s of frame
            // time is covered.
            for (int i = 1; i <= _frameCount && covered < 120f; i++)
            {
                // Adding the buffer length before the modulo keeps the index non-negative when the
                // ring wraps past slot 0.
                float value = Frames[(_frameIndex - i + Frames.Length) % Frames.Length];
                times.Add(value);
                covered += value;
            }
            float[] recent = [.. times];
            int n = recent.Length;
            if (n > 0)
            {
                float total = recent.Sum();
                // Percentiles are read from a sorted copy. With n = 200, p50 is sorted[100], p95
                // is sorted[(int)(199 × 0.95)] = sorted[189], and p99 is sorted[197].
                float[] sorted = [.. recent.OrderBy(x => x)];
                // The average fps is the frame count divided by the covered seconds, with a floor
                // of 0.001 s to avoid dividing by zero.
                Line(string.Create(CultureInfo.InvariantCulture, $"Last {n} frames ({total:F0} s): average {n / Math.Max(total, 0.001f):F0} fps; " +
                    $"frame ms p50 {sorted[n / 2] * 1000:F1}, p95 {sorted[(int)((n - 1) * 0.95)] * 1000:F1}, " +
                    $"p99 {sorted[(int)((n - 1) * 0.99)] * 1000:F1}, worst {sorted[^1] * 1000:F0}; " +
                    $"frames over 100 ms: {recent.Count(x => x > 0.1f)}"));
            }
            // The process handle is disposed after reading the working set.
            using var process = Process.GetCurrentProcess();
            Line(string.Create(CultureInfo.InvariantCulture, $"Memory: process {process.WorkingSet64 / 1048576.0:F0} MB, " +
                $"managed {GC.GetTotalMemory(false) / 1048576.0:F0} MB"));
            IReadOnlyDictionary<string, int> failures = mod.SubsystemFailureCounts;
            Line("Subsystem errors this session: " + (failures.Count == 0 ? "none"
                : string.Join(", ", failures.Select(p => $"{p.Key}={p.Value}"))));
        });
        return s.ToString();
    }

    private static string WorldCopy(BuilderMod mod, ReportPrivacy? privacy = null)
    {
        try
        {
            // The shortening and cleaning below are applied to the result of Copy(), not to
            // mod.State itself.
            var world = mod.State.Copy();
            foreach (var a in world.Anchors)
            {
                a.OwnerCode = Short(a.OwnerCode);
                // Each comma-separated trusted code is shortened separately and empty entries are
                // dropped; for example "a,,b" becomes two short hashes joined by a comma.
                a.TrustedPlayers = string.Join(",",
                    (a.TrustedPlayers ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(Short));
                // Base names can contain player names, so they go through the privacy rules
                // learned in Write when those are given.
                if (privacy != null) a.BaseName = privacy.Clean(a.BaseName ?? "");
            }
            return Codec.Encode(world);
        }
        catch (Exception ex)
        {
            // A failure still yields valid JSON naming the exception type, so the zip keeps a
            // world.json entry.
            return "{\"error\":\"" + ex.GetType().Name + "\"}";
        }
    }

    private static string? _modHash;
    /// <summary>
    /// The DLL is hashed once per process and reused afterwards.
    /// </summary>
    internal static string ModHash => _modHash ??= Sha(ModDll());
    /// <summary>Short id of the exact mod build.</summary>
    internal static string BuildId
    {
        get
        {
            string hash = ModHash;
            // Sha returns text such as "missing" or "unreadable (…)" on failure; 'm' and 'u' are
            // not hex digits, so those cases give "unknown" instead of a fragment of an error
            // message.
            return hash.Length >= 12 && Uri.IsHexDigit(hash[0]) ? hash[..12] : "unknown";
        }
    }

    private static string ModDll()
    {
        // An empty or non-existent assembly location falls back to the expected file name in the
        // mods folder.
        string? location = typeof(BuilderMod).Assembly.Location;
        if (string.IsNullOrEmpty(location) || !File.Exists(location))
            location = Path.Combine(MelonEnvironment.ModsDirectory, "BaseBuilder.dll");
        return location;
    }

    private static string Sha(string path)
    {
        try
        {
            // Failures become readable text instead of exceptions, so the Build section still
            // prints a line.
            if (!File.Exists(path)) return "missing";
            using var stream = File.OpenRead(path);
            using var hash = SHA256.Create();
            // The 32-byte digest becomes 64 uppercase hex characters.
            return Convert.ToHexString(hash.ComputeHash(stream));
        }
        catch (Exception ex) { return "unreadable (" + ex.GetType().Name + ")"; }
    }

    private static void Text(ZipArchive zip, string name, string text)
    {
        // Disposing the writer and then the entry stream completes the entry before the next one
        // is created.
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        // UTF-8 without a byte-order mark keeps the extracted files plain text.
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        writer.Write(text);
    }

    /// <summary>
    /// Keeps the last part of a log, which is where the story of a moment is.
    /// </summary>
    private static (string Name, string Text) ReadLog(string name, string path, long limit)
    {
        try
        {
            // A missing or unreadable log still adds an entry, renamed so the zip shows what went
            // wrong.
            if (!File.Exists(path)) return (name + ".missing.txt", "Not found: " + path);
            // The log may still be open for writing elsewhere.
            using var stream = new FileStream(path, FileMode.Open,
                FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            bool cut = stream.Length > limit;
            // Only the last `limit` bytes are read: 8 MiB for the MelonLoader log and 4 MiB for
            // the player log.
            if (cut) stream.Seek(-limit, SeekOrigin.End);
            // The reader may switch encoding from a byte-order mark, which would only be present
            // when the file was not cut.
            using var reader = new StreamReader(stream, new UTF8Encoding(false), true);
            string text = reader.ReadToEnd();
            // After a seek the text starts mid-line and possibly mid-character, so everything up
            // to the first newline is dropped; text with no newline at all becomes empty.
            if (cut)
            {
                int newline = text.IndexOf('\n');
                text = newline < 0 ? "" : text[(newline + 1)..];
            }
            return (name, text);
        }
        catch (Exception ex)
        {
            return (name + ".error.txt", ex.GetType().Name + ": " + ex.Message);
        }
    }

    private static void Prune()
    {
        // Only files matching the report name pattern are considered; they are ordered newest
        // first by creation time, and all but the newest 20 are deleted.
        foreach (var old in new DirectoryInfo(Folder).GetFiles("DorraVik-*.zip")
                     .OrderByDescending(f => f.CreationTimeUtc).Skip(KeepReports))
        {
            // A report that cannot be deleted now is left alone and retried on the next prune.
            try { old.Delete(); }
            catch (IOException) { } // still open elsewhere; removed on a later write
            catch (UnauthorizedAccessException) { }
        }
    }
}
