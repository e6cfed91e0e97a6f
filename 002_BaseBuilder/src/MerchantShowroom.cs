/*
 * Builds a fixed timber showroom beside the furniture trader's yard, and runs quick fit checks for
 * candidate sites. Tick drives a timed stage machine. It surveys the ground under the footprint,
 * lays out a World of pieces, and checks roads, loading bays and the house approach. It then
 * renders the pieces, adds gables and ridge caps, checks the result against live and dormant
 * colliders, wires the door, and finally rechecks the pedestrian nav routes captured earlier
 * before setting Ready and adding a weather enclosure. Any failed check calls Fail, which removes
 * everything built and lets the host try another site; Dispose returns all the shared static state
 * to stage 0. Door state is changed by request through LobbySync and applied by SetDoor, while
 * previews advance a FitProbe one phase per Step call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Core.Weather;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Weather;
using UnityEngine;
using UnityEngine.AI;

namespace BaseBuilder;

/// <summary>Places Big John's timber showroom at his site, with a server-owned hinged door.</summary>
internal static class MerchantShowroom
{
    /// <summary>
    /// Fixed ids give the anchor, door, steps anchor and steps stable identities ending 0000 to
    /// 0003. Layout numbers its other pieces from 0010 upward on the same prefix, so the two sets
    /// never share an id.
    /// </summary>
    internal const string AnchorId = "fd34fa95-1c87-411b-bd8e-4bd8dbf70000";
    internal const string DoorId = "fd34fa95-1c87-411b-bd8e-4bd8dbf70002";
    internal const string StepsId = "fd34fa95-1c87-411b-bd8e-4bd8dbf70003";
    private const string StepsAnchorId = "fd34fa95-1c87-411b-bd8e-4bd8dbf70001";
    /// <summary>
    /// Current site pose. UseSite replaces it; SurveyAt, LocalPoint and all bounds are derived from
    /// it.
    /// </summary>
    static Vector3 _sitePosition = new(MerchantPlot.UsualX, MerchantPlot.UsualY, MerchantPlot.UsualZ);
    static int _siteQuarterTurn = MerchantPlot.UsualRotation;
    static bool _siteConfigured = true;
    internal static MerchantSite Site { get; private set; } = MerchantPlot.Usual;
    /// <summary>
    /// The centre and size span world X 140..152 and Z -60..14. The 100 m height is large enough
    /// that only the XZ overlap matters in HouseAccessClear.
    /// </summary>
    internal static readonly Bounds HouseApproachReserve = new(new Vector3(146f, 0f, -23f), new Vector3(12f, 100f, 74f));
    /// <summary>
    /// Nav routes that were complete before building; stage 2 of Tick requires each one to still be
    /// complete.
    /// </summary>
    static readonly List<Route> Routes = [];
    /// <summary>
    /// PASS, FAIL, SOIL, ENTRY and STAIR lines gather here across runs and are cleared only by
    /// Dispose.
    /// </summary>
    static readonly List<string> Diagnostics = [];
    /// <summary>
    /// Native pointers of the colliders the survey sampled as soil. Ground-support pieces may
    /// overlap these colliders, and only these, in GeometryClear and DormantGeometryClear.
    /// </summary>
    static readonly HashSet<long> GroundSources = [];
    static BuildRenderer? _renderer;
    static World? _world;
    static Anchor? _anchor;
    static GameObject? _extras;
    static Mesh? _wideGable;
    /// <summary>
    /// Solid roof colliders gathered after rendering; Covered casts rays against them.
    /// </summary>
    static Collider[] _roofColliders = [];
    static WeatherEnclosure? _weather;
    /// <summary>
    /// Rise from the entrance landing to the deck, as measured by SurveyEntrance. Zero means the
    /// porch needs no steps.
    /// </summary>
    static float _entranceDepth;
    static RoadProtection _roads = new();
    static MerchantSourceGeometry? _sourceGeometry;
    static bool _sourceStatesPreserved;
    static int _dormantSources;
    /// <summary>
    /// 0 means not started, 1 means survey and build pending, 2 means waiting to recheck nav
    /// routes.
    /// </summary>
    static int _stage;
    /// <summary>
    /// Real-time moment before which Tick does nothing, so each stage runs a fixed delay after the
    /// one before.
    /// </summary>
    static float _next;
    static bool _doorOpen;
    static bool _failed;
    internal static string Status { get; private set; } = "Waiting for the street scene.";

    /// <summary>Use an unsaved site for the fast local proof and previews.</summary>
    internal static void UseSite(MerchantSite site)
    {
        // Keeps a private copy so later edits to the caller's site don't move the showroom. The
        // quarter turn is masked to 0..3: for example 5 becomes 1, and -1 becomes 3.
        Site = site.Copy();
        _sitePosition = new(site.X, site.Y, site.Z);
        _siteQuarterTurn = site.Rotation & 3;
    }

    /// <summary>The showroom front/porch viewing bounds must not intrude
    /// into the player's own dirt driveway.</summary>
    internal static bool HouseAccessClear(Bounds lot, out string reason)
    {
        // Open-interval overlap on X and Z only. A lot whose edge touches X=152 exactly does not
        // block.
        var reserve = HouseApproachReserve;
        var blocks = lot.min.x < reserve.max.x && lot.max.x > reserve.min.x && lot.min.z < reserve.max.z && lot.max.z > reserve.min.z;
        reason = blocks ? "The store/yard would occupy the reserved dirt vehicle approach to the player's house (world X140..152, Z-60..14)." : "";
        return !blocks;
    }

    /// <summary>The showroom could change the native pedestrian routes. Revalidate the protected public routes after building.</summary>
    internal static bool CheckPaths(out string reason)
    {
        reason = "";
        foreach (var route in Routes)
        {
            // Each route is queried with the same agent type it was captured with, across all
            // areas.
            var filter = new NavMeshQueryFilter { agentTypeID = route.AgentType, areaMask = NavMesh.AllAreas };
            var path = new NavMeshPath();
            // An incomplete path fails the build as well as a missing one, so a route that gets
            // partly cut off counts as broken.
            if (!NavMesh.CalculatePath(route.From, route.To, filter, path) || path.status != NavMeshPathStatus.PathComplete) { reason = $"The new showroom broke the prior native {route.Name} route for agent {route.AgentType}"; return false; }
            Diagnostics.Add($"PASS AFTER {route.Name} / agent {route.AgentType} remains connected between {route.From} and {route.To}");
        }
        return true;
    }

    internal static bool Ready { get; private set; }
    internal static bool Failed => _failed;
    internal static bool IsDoorOpen => _doorOpen;
    internal static Vector3 SitePosition => _sitePosition;
    internal static int SiteQuarterTurn => _siteQuarterTurn;
    internal static Quaternion SiteRotation => Quaternion.Euler(0f, SiteQuarterTurn * 90f, 0f);
    internal static Quaternion Rotation => SiteRotation;
    internal static bool SiteConfigured => _siteConfigured;
    /// <summary>
    /// The anchor is the centre of grid cell (0,0), at local (-2,-4). Adding rot·(2,0,4) gives back
    /// the site's plan position at deck height. Before any survey, the unsurveyed site position is
    /// used instead.
    /// </summary>
    internal static Vector3 Center => _anchor is null ? SitePosition : new Vector3(_anchor.X, _anchor.Y, _anchor.Z) + Rotation * new Vector3(2f, 0f, 4f);
    internal static Vector3 LocalPoint(float x, float y, float z) => Center + Rotation * new Vector3(x, y, z);
    /// <summary>
    /// Deck height measured relative to the trader's own position.
    /// </summary>
    internal static float DeckHeight => Center.y - FurnitureTrader.Position.y;
    /// <summary>
    /// Centre of the front wall of bay 1, where the double door sits, at about hand height.
    /// CanUseDoor measures reach from this point.
    /// </summary>
    internal static Vector3 DoorPosition => LocalPoint(2f, 1.2f, -2f);

    /// <summary>
    /// The bounds are axis-aligned, so odd quarter turns swap X and Z size. For example, (8.34,
    /// 4.5, 12.34) becomes (12.34, 4.5, 8.34) at a turn of 1.
    /// </summary>
    static Bounds WorldBounds(Vector3 localCenter, Vector3 size) => new(Center + Rotation * localCenter, SiteQuarterTurn % 2 == 0 ? size : new Vector3(size.z, size.y, size.x));
    /// <summary>
    /// The 8 x 12 m grid plus 17 cm on each side. Vertically it runs from 0.15 m below the deck to
    /// 4.35 m above it.
    /// </summary>
    internal static Bounds Bounds => WorldBounds(new Vector3(0f, 2.1f, 0f), new Vector3(8.34f, 4.5f, 12.34f));

    internal static IReadOnlyDictionary<string, PieceView>? ShowroomViews => _renderer?.Views;
    internal static PieceView? DoorView => _renderer is not null && _renderer.Views.TryGetValue(DoorId, out var view) ? view : null;
    internal static IReadOnlyList<Collider> RoofColliders => _roofColliders;
    /// <summary>
    /// True only after the survey has found a porch front high enough to need stock steps.
    /// </summary>
    internal static bool HasEntranceSteps => _entranceDepth > 0f;

    /// <summary>Wait for the native street geometry and material library, verify the exact pad, then add the real stock porch timbers/steps and the native hinged door.</summary>
    internal static void Tick(bool duringLoad = false)
    {
        // Once Ready or Failed is set, Tick stops; only Dispose resets these flags for another
        // attempt.
        if (!_siteConfigured || _failed || Ready) return;
        var load = Singleton<LoadManager>.Instance;
        var player = Player.Local;
        // During loading, the loaded and spawned checks are skipped, but the yard, the LoadManager
        // and a local player must still exist.
        if (FurnitureTrader.Yard is null || load is null || player is null || !duringLoad && (!load.IsGameLoaded || load.IsLoading || !player.IsSpawned)) return;
        // The first pass only arms stage 1. Outside loading it waits 1.5 s of real time; during
        // loading it continues at once in the same call.
        if (_stage == 0) { _stage = 1; _next = Time.realtimeSinceStartup + (duringLoad ? 0f : 1.5f); Status = "Preparing the loaded street scene."; if (!duringLoad) return; }
        if (Time.realtimeSinceStartup < _next) return;
        // Any exception in either stage, including the throw from DormantGeometryClear's finally
        // block, ends in Fail with the message.
        try
        {
            if (_stage == 1)
            {
                // Survey must run before Layout, because Layout reads HasEntranceSteps, and that
                // comes from the _entranceDepth the survey writes.
                if (!Survey(out var anchor, out var depth, out var reason))
                {
                    Fail(reason);
                    return;
                }
                _anchor = anchor;
                _world = Layout(anchor, depth);
                foreach (var piece in _world.Pieces)
                {
                    // Single throws if a piece's anchor is missing or duplicated. The exception
                    // reaches the catch below and becomes a Fail.
                    var pieceAnchor = _world.Anchors.Single(a => a.Id == piece.AnchorId);
                    if (_roads.Blocks(pieceAnchor, piece))
                    {
                        Fail("The fixed showroom footprint, entrance steps or door sweep would cross a traffic road.");
                        return;
                    }
                }


                // Checked before anything is rendered, so a blocked loading bay or house approach
                // costs no building work.
                if (!LoadingAccessClear(out reason))
                {
                    Fail(reason);
                    return;
                }
                // Routes are captured while the site is still unbuilt, so stage 2 compares against
                // the world as it was.
                CaptureRoutes();
                if (Routes.Count == 0)
                {
                    Diagnostics.Add("NOTE no public walking routes run beside this site, so there are none to keep open.");
                }

                _renderer = new BuildRenderer { FurnishingEnabled = false, ShowPlacementGuides = false };
                _renderer.Apply(_world);
                // All piece views share one parent. That parent is renamed and moved under the
                // trader yard, keeping its world pose, so the building follows the yard's
                // lifetime.
                var container = _renderer.Views.Values.First().Root.transform.parent;
                container.name = "Big John's timber showroom";
                container.SetParent(FurnitureTrader.Yard.transform, true);
                // Must run before the collider checks, because the gables added here are checked
                // too, and CreateWeather later parents to _extras.
                FinishArchitecture(container);
                // Only enabled, non-trigger colliders on roof pieces are kept; these define what
                // Covered treats as shelter.
                _roofColliders = _renderer.Views.Values.Where(v => Rules.IsRoof(v.Data))
                    .SelectMany(v => v.Root.GetComponentsInChildren<Collider>())
                    .Where(c => c.enabled && !c.isTrigger).ToArray();

                // The dormant check runs only if the live overlap check passes. Both report
                // through the same reason.
                if (!GeometryClear(out reason) || !DormantGeometryClear(out reason))
                {
                    Fail(reason);
                    return;
                }

                var doorView = _renderer.Views[DoorId];
                var interaction = doorView.Interaction ?? throw new InvalidOperationException("Showroom doorway has no native interaction.");
                // Any earlier listener is removed first, so repeated builds never stack several
                // door handlers on one interaction.
                if (doorView.DoorAction != null) interaction.onInteractStart.RemoveListener(doorView.DoorAction);
                doorView.DoorAction = new System.Action(() => TryUseDoor());
                interaction.onInteractStart.AddListener(doorView.DoorAction);
                // One interaction per click, so holding the key doesn't toggle the door
                // repeatedly.
                interaction.RequiresUniqueClick = true;
                // Puts the door into its current state, then syncs transforms so physics queries
                // see the moved colliders.
                _renderer.TickDoors();
                Physics.SyncTransforms();
                // Stage 2 runs at least 0.8 s of real time later.
                _stage = 2;
                _next = Time.realtimeSinceStartup + 0.8f;
                Status = "Checking native pedestrian paths after carving.";
                return;
            }

            if (_stage == 2)
            {
                if (!CheckPaths(out var reason))
                {
                    Fail(reason);
                    return;
                }
                // Ready must be set before CreateWeather, because UpdateWeather activates the
                // enclosure only when Ready.
                Ready = true;
                Status = "The measured site fits Big John's 8 x 12 m showroom, covered porch and outdoor yard.";
                CreateWeather();
                Diagnostics.Add("PASS " + Status + " Deck=" + Center + " bounds=" + Bounds + " native path checks=" + Routes.Count);
                BuilderMod.Instance?.Note(Status + " " + Center);
            }
        }
        catch (Exception ex) { Fail("Showroom preparation failed: " + ex.Message); }
    }

    /// <summary>
    /// Runs every frame once Ready, to animate doors and process the renderer's batches; before
    /// that it does nothing.
    /// </summary>
    internal static void FrameTick()
    {
        if (!Ready) return;
        _renderer?.TickDoors();
        _renderer?.TickBatches();
    }

    /// <summary>Only a concretely present client may ask the server to open or close the porch.</summary>
    internal static bool CanUseDoor(Player? actor, out string reason)
    {
        reason = "";
        var load = Singleton<LoadManager>.Instance;
        // A missing, unspawned or inactive actor, or a game still loading, is refused with the
        // same loading message.
        if (!Ready || actor is null || !actor.IsSpawned || !actor.gameObject.activeInHierarchy || load?.IsGameLoaded != true || load.IsLoading) { reason = "The showroom is still loading."; return false; }
        // The actor must be within 4 m of DoorPosition.
        if (Vector3.Distance(actor.transform.position, DoorPosition) > 4f) { reason = "Move closer to the showroom door."; return false; }
        return true;
    }

    internal static bool TryUseDoor()
    {
        var mod = BuilderMod.Instance;
        // Refused silently while the mod is missing or input is blocked; other refusals show the
        // reason to the player.
        if (mod is null || mod.InputBlocked) return false;
        if (!CanUseDoor(Player.Local, out var why)) { mod.Notify(why); return false; }
        // Asks for the opposite of the local door state. The state itself changes only when
        // SetDoor is called.
        LobbySync.RequestMerchantDoor(!IsDoorOpen);
        return true;
    }

    internal static void SetDoor(bool open)
    {
        // The door state is mirrored into the layout piece and the live view's data, so a later
        // rebuild or TickDoors uses the same value.
        _doorOpen = open;
        if (_world is not null)
        {
            foreach (var piece in _world.Pieces.Where(p => p.Id == DoorId)) piece.DoorOpen = open;
        }
        if (DoorView is { } view) view.Data.DoorOpen = open;
        // Opening the door removes the weather enclosure and closing it restores it; see
        // UpdateWeather.
        UpdateWeather();
    }

    static World Layout(Anchor anchor, float depth)
    {
        var world = new World();
        world.Anchors.Add(anchor);
        // The counter starts at 10 and each p call uses the next number. The first piece gets the
        // suffix 0010, the second 0011, and so on.
        int id = 10;
        Piece p(PieceKind kind, int x, int z, int rotation = 0, int level = 0, BuildStyle style = BuildStyle.Timber)
        {
            return new Piece { Id = "fd34fa95-1c87-411b-bd8e-4bd8dbf7" + id++.ToString("0000"), AnchorId = AnchorId, Kind = kind, Style = style, X = x, Z = z, Rotation = rotation, Level = level, FoundationHeight = depth };
        }

        // A 2 x 3 grid of 4 m cells. Depth row 0 is the porch and has brick foundations. Roofs sit
        // on level 1 with rotations 1 and 3, so the two bays' slopes face each other across the
        // ridge.
        for (int bay = 0; bay < 2; bay++)
            for (int depthIndex = 0; depthIndex < 3; depthIndex++)
            {
                world.Pieces.Add(p(PieceKind.Foundation, bay, depthIndex, 0, 0, depthIndex == 0 ? BuildStyle.Brick : BuildStyle.Timber));
                world.Pieces.Add(p(PieceKind.SlopedRoof, bay, depthIndex, bay == 0 ? 1 : 3, 1, BuildStyle.Metal));
            }

        // Rear wall along depth row 2.
        for (int bay = 0; bay < 2; bay++) world.Pieces.Add(p(PieceKind.Wall, bay, 2, 0, 0, BuildStyle.Timber));
        // Side walls and windows cover rows 1 and 2 only, leaving the porch row open at the sides.
        for (int depthIndex = 1; depthIndex < 3; depthIndex++)
        {
            world.Pieces.Add(p(depthIndex == 2 ? PieceKind.LargeWindow : PieceKind.Wall, 0, depthIndex, 3, 0, BuildStyle.Timber));
            world.Pieces.Add(p(PieceKind.LargeWindow, 1, depthIndex, 1, 0, BuildStyle.Timber));
        }
        // Rotation 2 puts the front window and door on the side of row 1 that faces the porch.
        world.Pieces.Add(p(PieceKind.LargeWindow, 0, 1, 2, 0, BuildStyle.Timber));
        // The door still takes a generated id, which advances the counter, before the fixed DoorId
        // replaces it.
        var door = p(PieceKind.DoubleDoor, 1, 1, 2, 0, BuildStyle.Timber);
        door.Id = DoorId;
        door.DoorOpen = _doorOpen;
        // Automatic opening is off, so the door moves only through SetDoor.
        door.AutoDoor = false;
        world.Pieces.Add(door);

        // Porch columns and side railings in row 0; FinishArchitecture later moves the columns out
        // to the porch corners.
        for (int column = 0; column < 2; column++) world.Pieces.Add(p(PieceKind.SupportColumn, column, 0, 0, 0, BuildStyle.Timber));
        world.Pieces.Add(p(PieceKind.Railing, 0, 0, 3, 0, BuildStyle.Timber));
        world.Pieces.Add(p(PieceKind.Railing, 1, 0, 1, 0, BuildStyle.Timber));
        if (HasEntranceSteps)
        {
            // The anchor plus rot·(2,0,4) is the plan centre. The further rot·(0,0,-8) places the
            // steps 8 m forward of it, in front of the porch edge at local z -6.
            var stepAnchor = new Vector3(anchor.X, anchor.Y, anchor.Z) + Rotation * new Vector3(2f, 0f, 4f) + Rotation * new Vector3(0f, 0f, -8f);
            world.Anchors.Add(new Anchor { Id = StepsAnchorId, PropertyCode = "big_john_showroom_visual_only", BaseName = "Big John's grounded entrance", X = stepAnchor.x, Y = anchor.Y, Z = stepAnchor.z, Rotation = SiteQuarterTurn });
            // The steps have a separate anchor and carry the measured entrance rise as their
            // foundation height.
            world.Pieces.Add(new Piece { Id = StepsId, AnchorId = StepsAnchorId, Kind = PieceKind.EntranceSteps, Style = BuildStyle.Brick, FoundationHeight = _entranceDepth });
        }
        return world;
    }

    /// <summary>
    /// Reports whether a point lies under the roof. The height is the lowest roof surface hit
    /// straight above the point, and it stays 0 when nothing is hit.
    /// </summary>
    internal static bool Covered(Vector3 position, out float height)
    {
        height = 0f;
        if (!Ready) return false;
        // The ray starts 4 cm above the point, so a point lying on a surface can still cast
        // upward.
        var origin = position + Vector3.up * 0.04f;
        var ray = new Ray(origin, Vector3.up);
        foreach (var collider in _roofColliders)
        {
            if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy) continue;
            var bounds = collider.bounds;
            // A cheap bounds test first skips colliders whose plan area excludes the point, or
            // whose vertical span lies outside the 35 m ray.
            if (origin.x < bounds.min.x || origin.x > bounds.max.x || origin.z < bounds.min.z || origin.z > bounds.max.z || bounds.max.y < origin.y || bounds.min.y > origin.y + 35f) continue;
            // The lowest hit wins, so the underside of the nearest roof layer is reported.
            if (collider.Raycast(ray, out var hit, 35f) && (height == 0f || hit.point.y < height)) height = hit.point.y;
        }
        return height != 0f;
    }

    static void CreateWeather()
    {
        // Any earlier enclosure is unregistered and destroyed, so only one ever exists.
        ClearWeather();
        var enclosureObject = new GameObject("Big John's owned native weather enclosure");
        // Created inactive so the components are configured before anything runs; UpdateWeather
        // decides whether it becomes active.
        enclosureObject.SetActive(false);
        // Parented to the gable and ridge holder, so it is removed with the architecture. This
        // requires FinishArchitecture to have run.
        enclosureObject.transform.SetParent(_extras!.transform, false);
        // Match the stock porch footprint only: the adjacent yard is outdoors.
        enclosureObject.transform.position = LocalPoint(0f, 1.5f, 2f);
        enclosureObject.transform.rotation = Rotation;
        var basic = enclosureObject.AddComponent<BasicEnclosure>();
        basic._center = Vector3.zero;
        // Centred at local (0, 1.5, 2) and just under 8 x 3 x 8 m, it spans local X ±3.99, Z about
        // -2..6 (depth rows 1 and 2), and roughly 0 to 3 m above the deck.
        basic._size = new Vector3(7.98f, 2.97f, 7.98f);
        basic._isBlendZone = false;
        // A mask of -1 selects every layer.
        basic._collisionLayers = -1;
        _weather = enclosureObject.AddComponent<WeatherEnclosure>();
        _weather._enclosures = new Il2CppSystem.Collections.Generic.List<BasicEnclosure>();
        _weather._enclosures.Add(basic);
        _weather._stereoPanLimit = 1f;
        _weather._blendChangeSpeed = 4f;
        UpdateWeather();
    }

    static void UpdateWeather()
    {
        if (_weather is null) return;
        var environment = NetworkSingleton<EnvironmentManager>.Instance;
        // Cover applies only while the showroom is Ready and the door is closed.
        var ownedCover = Ready && !IsDoorOpen;
        _weather.gameObject.SetActive(ownedCover);
        if (environment is null) return;
        // The Contains check keeps the enclosure from being registered twice with the environment
        // manager.
        if (ownedCover) { if (!environment._weatherEnclosures.Contains(_weather)) environment.RegisterWeatherEnclosure(_weather); }
        else environment._weatherEnclosures.Remove(_weather);
    }

    static void ClearWeather()
    {
        if (_weather is null) return;
        var environment = NetworkSingleton<EnvironmentManager>.Instance;
        if (environment is not null) environment._weatherEnclosures.Remove(_weather);
        _weather.gameObject.SetActive(false);
        UnityEngine.Object.Destroy(_weather.gameObject);
        _weather = null;
    }

    static void ClearCover()
    {
        ClearWeather();
        _roofColliders = [];
    }

    /// <summary>Finish the actual renderer pieces with stock gable and
    /// ridge-cap models. A widened copy of the native gable mesh closes the
    /// roof ends; every visible part keeps stock materials and is removed
    /// together with the renderer pieces.
    /// </summary>
    static void FinishArchitecture(Transform container)
    {
        // Throws if called without a renderer; in Tick this ends in Fail.
        var renderer = _renderer ?? throw new InvalidOperationException("The actual building renderer is missing.");
        foreach (var support in renderer.Views.Values.Where(v => v.Data.Kind == PieceKind.SupportColumn))
            support.Root.transform.position += Rotation * new Vector3(support.Data.X == 0 ? -1.7f : 1.7f, 0f, -1.7f);
        _extras = new GameObject("Actual building-piece gables and ridge");
        _extras.transform.SetParent(container, false);
        // The holder sits at Center with the site rotation, so the local offsets below are in the
        // same frame as the grid.
        _extras.transform.position = Center;
        _extras.transform.rotation = Rotation;

        // The stock gable model is only a template. It stays inactive and is destroyed in the
        // finally block whatever happens.
        var original = renderer.Model(PieceKind.RoofGable, BuildStyle.Timber);
        original.SetActive(false);
        try
        {
            var gableTransform = original.transform.Find("Gable") ?? throw new InvalidOperationException("Stock gable model is unavailable.");
            // The mesh is instantiated so the stretching below changes a private copy, not the
            // shared stock mesh.
            _wideGable = UnityEngine.Object.Instantiate(gableTransform.GetComponent<MeshFilter>().sharedMesh);
            _wideGable.name = "Big John eight-metre stock gable";
            var vertices = _wideGable.vertices.ToArray();
            var uvs = _wideGable.uv.ToArray();
            // Vertex X and UV X are both doubled, making the gable twice as wide while the texture
            // keeps its scale per metre.
            for (int i = 0; i < vertices.Length; i++) vertices[i].x *= 2f;
            for (int i = 0; i < uvs.Length; i++) uvs[i].x *= 2f;
            _wideGable.vertices = vertices;
            _wideGable.uv = uvs;
            // Bounds and tangents are recomputed after the vertex edit, for culling and lighting.
            _wideGable.RecalculateBounds();
            _wideGable.RecalculateTangents();
            // Local z -6 is the porch front, -2 the line between porch and room, and 6 the rear
            // wall.
            float[] gableZ = { -6f, -2f, 6f };
            foreach (var z in gableZ)
            {
                var gable = new GameObject("Stock gable infill");
                gable.transform.SetParent(_extras.transform, false);
                gable.transform.localPosition = new Vector3(0f, 3f, z);
                gable.AddComponent<MeshFilter>().sharedMesh = _wideGable;
                var rendererComponent = gable.AddComponent<MeshRenderer>();
                rendererComponent.sharedMaterial = gableTransform.GetComponent<Renderer>().sharedMaterial;
                rendererComponent.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                rendererComponent.receiveShadows = true;
                // The collider uses the same widened mesh, so the gables block physically and are
                // included in the overlap checks.
                gable.AddComponent<MeshCollider>().sharedMesh = _wideGable;
            }

            var capTransform = original.transform.Find("Ridge cap") ?? throw new InvalidOperationException("Stock ridge cap is unavailable.");
            // One ridge cap over the middle of each depth row, at local z -4, 0 and 4.
            float[] capZ = { -4f, 0f, 4f };
            foreach (var z in capZ)
            {
                var cap = UnityEngine.Object.Instantiate(capTransform.gameObject);
                cap.name = "Stock ridge cap";
                cap.transform.SetParent(_extras.transform, false);
                cap.transform.localPosition = new Vector3(0f, 4.28f, z);
                // The copies come from an inactive template, so they are enabled and activated
                // explicitly.
                cap.GetComponent<Renderer>().enabled = true;
                cap.SetActive(true);
            }
        }
        finally
        {
            UnityEngine.Object.Destroy(original);
        }
    }

    static bool Survey(out Anchor anchor, out float depth, out string reason)
    {
        // Both caches are cleared so this survey records only the colliders it samples itself.
        GroundSources.Clear();
        SoilSeen.Clear();
        // Throws if the road index is not ready; Tick turns this into a Fail.
        _roads = BuilderMod.Instance?.Roads ?? throw new InvalidOperationException("The loaded save road index is not ready.");
        // The entrance rise goes straight into _entranceDepth, which Layout reads next.
        return SurveyAt(SitePosition, SiteQuarterTurn, GroundSources, Diagnostics, out anchor, out depth, out _entranceDepth, out reason);
    }

    /// <summary>Measure a candidate site by sampling the ground under every foundation bay.</summary>
    static bool SurveyAt(Vector3 site, int turn, HashSet<long>? sources, List<string>? notes, out Anchor anchor, out float depth, out float entrance, out string reason, bool withEntrance = true)
    {
        var rotation = Quaternion.Euler(0f, turn * 90f, 0f);
        // The anchor is the centre of cell (0,0), 2 m left and 4 m forward of the site. Its Y is
        // filled in after sampling.
        var localRoot = site + rotation * new Vector3(-2f, 0f, -4f);
        anchor = new Anchor { Id = AnchorId, PropertyCode = "big_john_showroom_visual_only", BaseName = "Big John's workshop", X = localRoot.x, Z = localRoot.z, Rotation = turn };
        depth = 0.25f;
        entrance = 0f;
        reason = "";
        var lowest = float.MaxValue;
        var highest = float.MinValue;
        // Nine native surface samples over each 4 x 4 m bay identify every
        // corner/edge rise: any slope, uneven surface, hill or pit that would
        // strand a leg/side member on this footprint is rejected.
        for (int bay = 0; bay < 2; bay++)
        {
            for (int depthIndex = 0; depthIndex < 3; depthIndex++)
            {
                foreach (var localX in new[] { -1.85f, 0f, 1.85f })
                {
                    foreach (var localZ in new[] { -1.85f, 0f, 1.85f })
                    {
                        // Each bay is sampled at local offsets -1.85, 0 and 1.85 around its
                        // centre. For bay 0, depth row 0, the X samples run from -3.85 to -0.15
                        // and the Z samples from -5.85 to -2.15: 54 samples in all.
                        var probeSource = site + rotation * new Vector3(bay * 4 - 2 + localX, 0f, depthIndex * 4 - 4 + localZ);
                        // Every sample must hit soil whose surface normal has a y of at least
                        // 0.85, which excludes slopes steeper than about 32°. A missed cast leaves
                        // the collider null, so Describe reports "no collider".
                        if (!Ground(probeSource, out var ground) || !Soil(ground.collider) || ground.normal.y < .85f)
                        {
                            reason = "The showroom's real foundation supports need native grass/soil, not a building, rock or public pavement: " + Describe(ground.collider);
                            return false;
                        }
                        // Each sampled collider is remembered, so the foundation may overlap it
                        // later.
                        sources?.Add(ground.collider.Pointer.ToInt64());
                        lowest = Math.Min(lowest, ground.point.y);
                        highest = Math.Max(highest, ground.point.y);
                        notes?.Add("SOIL " + ground.point + " " + Describe(ground.collider));
                    }
                }
            }
        }
        // The deck is placed 10 cm above the highest sample, after rounding that sample up to the
        // centimetre. For example, a highest sample of 10.234 gives 10.24 + 0.1 = 10.34.
        anchor.Y = Mathf.Ceil(highest * 100f) / 100f + .1f;
        // The embedded support depth reaches the lowest sample plus 8 cm, and is at least 0.25 m.
        // With a deck of 10.34 and a lowest sample of 9.9, the depth is 0.52.
        depth = Math.Max(.25f, anchor.Y - lowest + .08f);
        if (depth > 3.08f)
        {
            reason = "Actual foundation supports would exceed the existing 3.08 m embedded-support contract.";
            return false;
        }
        // Preview phase 1 passes withEntrance false and checks the entrance separately in phase 2.
        if (withEntrance && !SurveyEntrance(site, rotation, anchor.Y, Ground, Soil, sources, notes, out entrance, out reason)) return false;
        notes?.Add("SUPPORT lowest=" + lowest + " highest=" + highest + " deck=" + anchor.Y + " embedded depth=" + depth);
        return true;
    }

    /// <summary>
    /// Turns a survey reason into player text by keyword, and the first match wins. For example, a
    /// message about tread 3 contains none of the soil keywords but does contain "tread", so it
    /// reads as too steep or uneven.
    /// </summary>
    static string Plain(string reason) =>
        reason.Contains("grass/soil") || reason.Contains("porch front") || reason.Contains("entrance bottom") ? "it needs open grass or dirt, away from roads, paths and buildings" :
        reason.Contains("3.08") || reason.Contains("tread") || reason.Contains("rise") || reason.Contains("landing") ? "the ground is too steep or uneven" :
        "something is in the way";

    /// <summary>Advance a preview by at most one collision check.</summary>
    internal static void Step(FitProbe probe, World world)
    {
        // Records the player-facing reason and ends the probe.
        void No(string why) { probe.Plain = why; probe.Done = true; }
        if (probe.Done) return;
        var site = probe.Site;
        // Masking keeps the quarter turn in 0..3, even for negative or large site rotations.
        var quarterTurn = site.Rotation & 3;
        var rot = Quaternion.Euler(0f, quarterTurn * 90f, 0f);
        if (probe.Phase == 0)
        {
            // Phase 0 needs the road index and a local player, because Blocks later reads the
            // player's transform.
            var roads = BuilderMod.Instance?.Roads; if (roads is null || Player.Local is null) { No("the game is still loading"); return; }
            // The cast runs 40 m above to 40 m below the chosen point, so clicks far above or
            // below the ground still find it.
            if (!Cast(new Vector3(site.X, site.Y, site.Z), 40f, 80f, out var spot)) { No("there's no ground there"); return; }
            // Height snaps to the ground hit, rounded to the nearest centimetre.
            site.Y = (float)Math.Round(spot.point.y * 100f) / 100f;
            if (!MerchantPlot.Valid(site)) { No("he can't go there"); return; }
            if (MerchantPlot.OnLot(world, site).Count > 0) { No("a base is in the way"); return; }
            var here = new Vector3(site.X, site.Y, site.Z);
            // The centre plus the four outermost foundation sample points. This is a cheap check
            // before the full 54-sample survey.
            foreach (var (px, pz) in new[] { (0f, 0f), (-3.85f, -5.85f), (3.85f, -5.85f), (-3.85f, 5.85f), (3.85f, 5.85f) })
            {
                // When the surface is soil but too steep, the reason says steep. When there is no
                // hit, or the surface is not soil, it asks for open ground.
                if (!Ground(here + rot * new Vector3(px, 0f, pz), out var g) || !Soil(g.collider) || g.normal.y < .85f) { No(Soil(g.collider) ? "the ground is too steep or uneven" : "it needs open grass or dirt, away from roads, paths and buildings"); return; }
            }
            // The road rectangle spans local X -4..4 and Z -10..6, covering the building and the
            // steps in front of it.
            var one = here + rot * new Vector3(-4f, 0f, -10f); var two = here + rot * new Vector3(4f, 0f, 6f);
            if (roads.BlocksArea(new RoadGeometry.Rect(Math.Min(one.x, two.x), Math.Min(one.z, two.z), Math.Max(one.x, two.x), Math.Max(one.z, two.z)))) { No("a road is in the way"); return; }
            probe.Phase = 1;
            return;
        }
        var p = new Vector3(site.X, site.Y, site.Z);
        // The deck height from phase 1 is stored on the probe, so phases 2 and 3 use it without
        // surveying again.
        if (probe.Phase == 1) { if (!SurveyAt(p, quarterTurn, null, null, out var a, out var d, out _, out var why, false)) { No(Plain(why)); return; } probe.Deck = a.Y; probe.Phase = 2; return; }
        if (probe.Phase == 2) { if (!SurveyEntrance(p, rot, probe.Deck, Ground, Soil, null, null, out _, out var why)) { No(Plain(why)); return; } probe.Phase = 3; return; }
        // The room box spans deck +0.15 to +4.45 m over the 8.2 x 12.2 m plan. The second box
        // covers the steps area at local z -10..-6, from 0.4 m below to 1.6 m above the deck.
        var deck = probe.Deck;
        // Allow normal player height sweeping through the doorway/porch.
        if (AnyBlocks(new Vector3(p.x, deck + 2.3f, p.z), new Vector3(4.1f, 2.15f, 6.1f), rot) ||
            AnyBlocks(new Vector3(p.x, deck + .6f, p.z) + rot * new Vector3(0f, 0f, -8f), new Vector3(1.2f, 1f, 2f), rot)) { No("something is in the way"); return; }
        // Uses the docks captured by PrepareQuickFit. If that was never called, the array is empty
        // and only the house approach is checked.
        if (!LoadingAccessClear(RoomBounds(p, quarterTurn, deck), _quickDocks, out var access)) { No("it would block a loading bay or a house's way in"); return; }
        probe.Fits = true; probe.Done = true;
    }

    /// <summary>
    /// Lets SurveyEntrance be given its ground caster as a parameter instead of a fixed method.
    /// </summary>
    internal delegate bool GroundSampler(Vector3 point, out RaycastHit hit);

    /// <summary>Measure native stock stairs between the carved, measured showroom deck and soil. The rise is an existing stock-configuration value; the bottom and every tread's surface/volume must already be walkable ground/soil.</summary>
    internal static bool SurveyEntrance(Vector3 center, Quaternion rotation, float deck, GroundSampler ground, Func<Collider, bool> soil, HashSet<long>? sources, List<string>? diagnostics, out float depth, out string reason)
    {
        depth = 0f;
        reason = "";
        float highestNeeded = 0f;
        // Three samples 0.6 m in front of the porch edge (local z -6.6), spread across the
        // entrance width.
        foreach (var x in new[] { -1.8f, 0f, 1.8f })
        {
            var source = center + rotation * new Vector3(x, 0f, -6.6f);
            // The deck must stand at least 2 cm above the ground in front of it.
            if (!ground(source, out var sample) || !soil(sample.collider) || sample.normal.y < .85f || deck - sample.point.y < .02f)
            {
                reason = "The native porch front must remain clear soil below its usable deck: " + Describe(sample.collider);
                return false;
            }
            sources?.Add(sample.collider.Pointer.ToInt64());
            var needed = deck - sample.point.y;
            highestNeeded = Math.Max(highestNeeded, needed);
            diagnostics?.Add($"ENTRY {sample.point} usable deck clearance={needed}");
        }
        // A rise of 0.22 m or less needs no steps, and depth stays 0.
        if (highestNeeded <= .22f) return true;
        // The lowest of nine samples around the landing, local z -10.35..-9.85, sets the bottom of
        // the stairs.
        var lowest = float.MaxValue;
        foreach (var x in new[] { -1.16f, 0f, 1.16f })
            foreach (var z in new[] { -10.35f, -9.98f, -9.85f })
            {
                var point = center + rotation * new Vector3(x, 0f, z);
                if (!ground(point, out var sample) || !soil(sample.collider) || sample.normal.y < .85f) { reason = "The actual centered entrance bottom and landing need native clear soil: " + Describe(sample.collider); return false; }
                lowest = Math.Min(lowest, sample.point.y);
                sources?.Add(sample.collider.Pointer.ToInt64());
                diagnostics?.Add($"STAIR bottom/landing {sample.point}");
            }
        // The stairs must rise between 0.25 m and 3.08 m.
        depth = deck - lowest;
        if (depth is < .25f or > 3.08f) { reason = "Measured centered entrance rise is outside the existing configurable stock-step contract: " + depth; return false; }
        // At least two risers, none taller than 0.1875 m. A depth of 0.6 gives 0.6 / 0.1875 = 3.2,
        // which rounds up to 4 risers of 0.15 m each.
        var count = Math.Max(2, (int)Math.Ceiling(depth / .1875f));
        var rise = depth / count;
        for (var step = 0; step < count; step++)
        {
            // The 4 m run from local z -10 to -6 is split evenly across the risers.
            var front = -10f + step * 4f / count;
            var back = -10f + (step + 1) * 4f / count;
            // The top of each tread climbs one rise, so the last tread's top equals the deck
            // height.
            var top = deck - depth + (step + 1) * rise;
            foreach (var x in new[] { -1.16f, 0f, 1.16f })
                foreach (var z in new[] { front + .025f, (front + back) * .5f, back - .025f })
                {
                    var volume = center + rotation * new Vector3(x, 0f, z);
                    // Each tread is sampled near its front edge, middle and back edge. The ground
                    // must stay at least 2 cm below the tread top everywhere.
                    if (!ground(volume, out var sample) || !soil(sample.collider) || sample.normal.y < .85f || sample.point.y > top - .02f)
                    {
                        reason = "Native ground would pierce usable entrance tread " + (step + 1) + ": " + Describe(sample.collider);
                        return false;
                    }
                    sources?.Add(sample.collider.Pointer.ToInt64());
                    diagnostics?.Add("STAIR tread " + (step + 1) + " soil=" + sample.point + " top=" + top);
                }
        }
        // The landing is sampled again at local z -10.35 to check the height of the first step.
        foreach (var x in new[] { -1.16f, 0f, 1.16f })
        {
            var landing = center + rotation * new Vector3(x, 0f, -10.35f);
            if (!ground(landing, out var sample) || !soil(sample.collider) || sample.normal.y < .85f) { reason = "The first-tread landing ground changed during the final check."; return false; }
            // Step height from the landing to the first tread. It must be 2 to 20 cm: with a
            // bottom at 9.9, a rise of 0.15 and landing ground at 9.95, the lip is 0.10.
            var lip = deck - depth + rise - sample.point.y;
            if (lip is < .02f or > .2f) { reason = "Actual bottom landing-to-first-tread rise is not safely walkable: " + lip; return false; }
        }
        diagnostics?.Add($"PASS measured centered stock EntranceSteps: rise={depth} risers={count} max riser={rise} width=2.4 run=4 footprint local x[-1.2,1.2],z[-10,-6]; every tread corner and landing keeps original soil below its usable top.");
        return true;
    }

    /// <summary>
    /// Foundation sampling casts from 8 m above to 8 m below the point.
    /// </summary>
    static bool Ground(Vector3 point, out RaycastHit hit) => Cast(point, 8f, 16f, out hit);
    static bool Cast(Vector3 point, float above, float length, out RaycastHit hit)
    {
        hit = default;
        float nearest = float.MaxValue;
        var player = Player.Local is null ? null : Player.Local.transform;
        // Only the first 32 hits fit in the shared buffer, and trigger colliders are ignored.
        var count = Physics.RaycastNonAlloc(point + Vector3.up * above, Vector3.down, GroundHits, length, -1, QueryTriggerInteraction.Ignore);
        for (var index = 0; index < count; index++)
        {
            var sample = GroundHits[index];
            var collider = sample.collider;
            // Takes the nearest hit, skipping layer 2, the trader's yard, trees and the local
            // player, so a hit lands on the world ground beneath them.
            if (collider == null || sample.distance >= nearest || collider.gameObject.layer == 2 || InYard(collider) || VegetationClearance.IsTree(collider)) continue;
            if (player is not null && collider.transform.IsChildOf(player)) continue;
            nearest = sample.distance;
            hit = sample;
        }
        return hit.collider != null;
    }

    static bool AnyBlocks(Vector3 centre, Vector3 half, Quaternion rotation)
    {
        // The shared buffer holds 96 colliders, so at most 96 overlaps are examined.
        var count = Physics.OverlapBoxNonAlloc(centre, half, Touching, rotation, -1, QueryTriggerInteraction.Ignore);
        for (var index = 0; index < count; index++) if (Blocks(Touching[index])) return true;
        return false;
    }
    /// <summary>
    /// Terrain and soil colliders never count as obstacles, nor do layer 2, the yard, trees or the
    /// local player.
    /// </summary>
    static bool Blocks(Collider collider) =>
        collider != null && collider.gameObject.layer != 2 && !InYard(collider) && !VegetationClearance.IsTree(collider) &&
        !collider.transform.IsChildOf(Player.Local.transform) && collider.TryCast<TerrainCollider>() == null && !Soil(collider);
    /// <summary>A compiled stock showroom always needs its original native ground. The filter rejects all ordinary world pavement/fixtures, including large rock outcrops and road/path meshes; the cached GroundSources set then requires that the selected support point still comes from this protected terrain.</summary>
    internal static bool Soil(Collider? collider)
    {
        // Results are cached by native pointer. The whole cache is dropped once it passes 4096
        // entries instead of growing without limit.
        if (collider == null) return false;
        if (SoilSeen.TryGetValue(collider.Pointer, out var cached)) return cached;
        var result = SoilOf(collider);
        if (SoilSeen.Count > 4096) SoilSeen.Clear();
        SoilSeen[collider.Pointer] = result;
        return result;
    }
    static bool SoilOf(Collider collider)
    {
        // Terrain colliders always count as soil. Of other colliders, only mesh colliders can
        // qualify.
        if (collider.TryCast<TerrainCollider>() != null) return true;
        if (collider.TryCast<MeshCollider>() == null) return false;
        bool ground = false;
        // Walks from the collider up to the root. Any ancestor whose name contains a rejected word
        // disqualifies it, even under a parent named grass.
        for (var transform = collider.transform; transform != null; transform = transform.parent)
        {
            var name = transform.name.ToLowerInvariant();
            if (new[] { "road", "pavement", "sidewalk", "path", "grave", "chapel", "church", "rock", "cliff", "roof", "foundation", "apartment", "warehouse", "house", "building", "wall", "fence", "bridge" }.Any(name.Contains)) return false;
            // Any ancestor with a ground-like name marks the collider as ground, as long as no
            // rejected name appears anywhere in the chain.
            if (new[] { "ground", "grass", "terrain", "landscape", "dirt", "soil" }.Any(name.Contains)) ground = true;
        }
        var renderer = collider.GetComponent<Renderer>();
        if (renderer != null)
        {
            // Reject traffic, sidewalk and pavement materials even when a
            // parent object is named grass.
            if (renderer.sharedMaterials.Any(m => m != null && (RoadGeometry.TrafficMaterial(m.name) || m.name.Contains("sidewalk", StringComparison.OrdinalIgnoreCase) || m.name.Contains("pavement", StringComparison.OrdinalIgnoreCase)))) return false;
            // A ground-like material name can also qualify a collider whose object names don't.
            ground |= renderer.sharedMaterials.Any(m => m != null && new[] { "grass", "ground", "dirt", "soil" }.Any(n => m.name.Contains(n, StringComparison.OrdinalIgnoreCase)));
        }
        return ground;
    }
    static bool InYard(Collider collider) => FurnitureTrader.Yard is not null && collider.transform.IsChildOf(FurnitureTrader.Yard.transform);
    /// <summary>
    /// Owned means the collider is part of this showroom: a child of the gable holder or of any
    /// piece view.
    /// </summary>
    static bool Owned(Collider collider) => (_extras is not null && collider.transform.IsChildOf(_extras.transform)) || (_renderer is not null && _renderer.Views.Values.Any(v => collider.transform.IsChildOf(v.Root.transform)));
    /// <summary>
    /// Checks the showroom's live colliders against foreign colliders, then the door's swing area.
    /// This works in world-aligned bounds around each collider.
    /// </summary>
    static bool GeometryClear(out string reason)
    {
        reason = "";
        foreach (var view in _renderer!.Views.Values)
        {
            foreach (var collider in view.Root.GetComponentsInChildren<Collider>())
            {
                if (!collider.enabled || collider.isTrigger) continue;
                var bounds = collider.bounds;
                // The bounds shrink by 3 mm on each side, with at least 2 mm of half-extent kept.
                // That way a collider that only touches a neighbour does not count as overlapping
                // it.
                var halfwidth = Vector3.Max(Vector3.one * .002f, bounds.extents - Vector3.one * .003f);
                foreach (var other in Physics.OverlapBox(bounds.center, halfwidth, Quaternion.identity, -1, QueryTriggerInteraction.Ignore))
                    if (other != null && other.gameObject.layer != 2 && !Owned(other) && !InYard(other) && !VegetationClearance.IsTree(other) && !other.transform.IsChildOf(Player.Local.transform))
                    {
                        // Ground-support pieces may overlap only colliders sampled as soil during
                        // the survey that still qualify as soil.
                        if (Rules.IsGroundSupport(view.Data) && GroundSources.Contains(other.Pointer.ToInt64()) && Soil(other)) continue;
                        reason = "Showroom geometry would overlap a native or player object: " + Describe(other); return false;
                    }
            }
        }
        // Gables and ridge caps get no soil exception; any foreign overlap rejects them.
        if (_extras != null)
        {
            foreach (var collider in _extras.GetComponentsInChildren<Collider>())
            {
                if (!collider.enabled || collider.isTrigger) continue;
                var bounds = collider.bounds;
                foreach (var other in Physics.OverlapBox(bounds.center, Vector3.Max(Vector3.one * .002f, bounds.extents - Vector3.one * .003f), Quaternion.identity, -1, QueryTriggerInteraction.Ignore))
                    if (other != null && other.gameObject.layer != 2 && !Owned(other) && !InYard(other) && !VegetationClearance.IsTree(other) && !other.transform.IsChildOf(Player.Local.transform))
                    { reason = "The coherent stock gable/ridge would overlap an existing object: " + Describe(other); return false; }
            }
        }
        // Prove the door sweep before showing/opening anything. Only overlap
        // is rejected; road or pad geometry is left untouched.
        var area = RoadGeometry.Footprint(_anchor!, _world!.Pieces.Single(p => p.Id == DoorId));
        // The door's footprint area, boxed from 0.05 m to 2.45 m above the deck, must be free of
        // foreign colliders.
        foreach (var other in Physics.OverlapBox(new Vector3((area.MinX + area.MaxX) * .5f, Center.y + 1.25f, (area.MinZ + area.MaxZ) * .5f), new Vector3((area.MaxX - area.MinX) * .5f, 1.2f, (area.MaxZ - area.MinZ) * .5f), Quaternion.identity, -1, QueryTriggerInteraction.Ignore))
            if (other != null && other.gameObject.layer != 2 && !Owned(other) && !InYard(other) && !VegetationClearance.IsTree(other) && !other.transform.IsChildOf(Player.Local.transform))
            { reason = "The showroom door sweep would obstruct an existing object: " + Describe(other); return false; }
        Diagnostics.Add("PASS solid structure and full animated door sweep clear all foreign colliders; no roads or paths were disabled.");
        return true;
    }

    /// <summary>The real side, rear, gable and ridge geometry must also be
    /// clear of dormant native geometry at this exact global pose.</summary>
    static bool DormantGeometryClear(out string reason)
    {
        // Checks the same pieces against dormant native geometry in a temporary source snapshot,
        // which is always disposed before returning.
        reason = "";
        if (_renderer is null || _world is null || _anchor is null) { reason = "The real showroom geometry is not prepared."; return false; }
        _sourceGeometry?.Dispose();
        // The checked region spans local X ±7, Z -10.5..8, including the steps. Yard, owned, tree
        // and player colliders are excluded from it.
        _sourceGeometry = new(WorldBounds(new(0f, 1.5f, -1.25f), new(14f, 10f, 18.5f)), c => InYard(c) || Owned(c) || VegetationClearance.IsTree(c) || (Player.Local is not null && c.transform.IsChildOf(Player.Local.transform)));
        try
        {
            foreach (var piece in _world.Pieces)
            {
                var foot = RoadGeometry.Footprint(_world.Anchors.Single(a => a.Id == piece.AnchorId), piece);
                // Every piece footprint, including the steps, must be clear of traffic in the
                // dormant geometry.
                if (!_sourceGeometry.TrafficClear(foot, out reason)) return false;
            }
            foreach (var view in _renderer.Views.Values)
            {
                foreach (var collider in view.Root.GetComponentsInChildren<Collider>())
                {
                    if (!collider.enabled || collider.isTrigger) continue;
                    // The same soil allowance as the live check applies here.
                    if (!_sourceGeometry.Clear(collider.bounds, c => Rules.IsGroundSupport(view.Data) && GroundSources.Contains(c.Pointer.ToInt64()) && Soil(c), out reason)) return false;
                }
            }
            if (_extras is not null)
            {
                foreach (var collider in _extras.GetComponentsInChildren<Collider>())
                {
                    if (!collider.enabled || collider.isTrigger) continue;
                    if (!_sourceGeometry.Clear(collider.bounds, _ => false, out reason)) return false;
                }
            }
            var area = RoadGeometry.Footprint(_anchor, _world.Pieces.Single(p => p.Id == DoorId));
            var doorCenter = new Vector3((area.MinX + area.MaxX) * .5f, Center.y + 1.25f, (area.MinZ + area.MaxZ) * .5f);
            // The door area is checked at the same 2.4 m height as in GeometryClear.
            if (!_sourceGeometry.Clear(new Bounds(doorCenter, new(area.MaxX - area.MinX, 2.4f, area.MaxZ - area.MinZ)), _ => false, out reason)) return false;
            Diagnostics.Add("PASS dormant native geometry checked at unchanged cooked poses: sources=" + _sourceGeometry.Count + " states preserved=" + _sourceGeometry.StatesPreserved);
            return true;
        }
        finally
        {
            // The snapshot's counts are kept after disposal. If any native source state changed,
            // the throw here overrides the return value and reaches Tick's catch.
            _sourceStatesPreserved = _sourceGeometry.StatesPreserved;
            _dormantSources = _sourceGeometry.Count;
            _sourceGeometry.Dispose(); _sourceGeometry = null;
            if (!_sourceStatesPreserved) throw new InvalidOperationException("Merchant distant-site validation changed native source state.");
        }
    }

    /// <summary>
    /// Uses the same local region (X ±7, Z -10.5..8) as the dormant check, but only 5 m tall.
    /// </summary>
    static bool LoadingAccessClear(out string reason) => LoadingAccessClear(WorldBounds(new(0f, 1.5f, -1.25f), new(14f, 5f, 18.5f)), out reason);
    /// <summary>
    /// Gives the same box as the built case, taken from a site and deck before any anchor exists;
    /// Step uses it in previews.
    /// </summary>
    static Bounds RoomBounds(Vector3 site, int turn, float deck)
    {
        var localSize = new Vector3(14f, 5f, 18.5f);
        if (turn % 2 != 0) localSize = new Vector3(localSize.z, localSize.y, localSize.x);
        return new(new Vector3(site.x, deck, site.z) + Quaternion.Euler(0f, turn * 90f, 0f) * new Vector3(0f, 1.5f, -1.25f), localSize);
    }
    /// <summary>
    /// FindObjectsOfTypeAll can also return inactive docks and assets. The scene filter below keeps
    /// only those in the scene "Main".
    /// </summary>
    static bool LoadingAccessClear(Bounds room, out string reason) => LoadingAccessClear(room, UnityEngine.Resources.FindObjectsOfTypeAll<LoadingDock>(), out reason);

    /// <summary>Capture every asset-backed dock once; the click probe then
    /// does bounds work only and never walks the loaded game hierarchy.</summary>
    internal static void PrepareQuickFit()
    {
        // Unlike the built case, this captures the docks found by FindObjectsOfType.
        _quickDocks = (LoadingDock[])UnityEngine.Object.FindObjectsOfType<LoadingDock>();
        SoilSeen.Clear();
    }
    static LoadingDock[] _quickDocks = [];

    /// <summary>Actual stock geometry is avoided, rather than moving a
    /// delivery bay. Native loading detectors are parked colliders; DO NOT
    /// count them as blockers merely because they already exist there, or the
    /// entire ordered candidate sequence dies.</summary>
    static bool LoadingAccessClear(Bounds room, IEnumerable<LoadingDock> docks, out string reason)
    {
        reason = "";
        // The house approach reserve is checked before any dock.
        if (!HouseAccessClear(room, out reason)) return false;
        foreach (var dock in docks)
        {
            // Docks outside the scene "Main" are skipped.
            if (dock == null || dock.gameObject.scene.name != "Main") continue;
            if (dock.VehicleDetector?.detectionColliders is not null)
                foreach (var detection in dock.VehicleDetector.detectionColliders)
                {
                    if (detection == null) continue;
                    // A detector with a known shape blocks only if its exact shape meets the room.
                    // A detector with an unknown shape blocks only if it is inactive and its
                    // origin lies inside the room.
                    var known = MerchantSourceGeometry.ShapeBounds(detection, out var shape);
                    if (known && room.Intersects(shape) && MerchantSourceGeometry.IntersectsShape(detection, room)) { reason = "The showroom would occupy an existing loading-bay detector: " + dock.name; return false; }
                    if (!known && !detection.gameObject.activeInHierarchy && room.Contains(detection.transform.position)) { reason = "An unresolved dormant loading-bay detector occupies the showroom: " + dock.name; return false; }
                }
            // Each access point is given a 1.6 x 2 x 1.6 m box raised 1 m; the vehicle entry below
            // gets a 2 m cube.
            if (dock.accessPoints is not null)
                foreach (var point in dock.accessPoints)
                    if (point != null && room.Intersects(new Bounds(point.position + Vector3.up, new Vector3(1.6f, 2f, 1.6f)))) { reason = "The showroom would obstruct a native loading-bay access point: " + dock.name; return false; }
            if (dock.Parking?.EntryPoint != null && room.Intersects(new Bounds(dock.Parking.EntryPoint.position + Vector3.up, new Vector3(2f, 2f, 2f)))) { reason = "The showroom would obstruct the native delivery vehicle entrance: " + dock.name; return false; }
        }
        Diagnostics.Add("PASS showroom footprint avoids native loading bay detectors, unloading points and vehicle entrances.");
        return true;
    }
    static void CaptureRoutes()
    {
        // Sample points sit at local X ±7.4 and Z -10.8..8.8, just outside the checked region, so
        // the routes pass beside the building rather than through it.
        Routes.Clear();
        // Record the connected pedestrian approaches past both sides of the
        // site for the small agent types, without creating any agents.
        foreach (var approach in new[] { (x: -7.4f, Name: "left-side public approach"), (x: 7.4f, Name: "right-side public approach") })
        {
            for (int i = 0; i < NavMesh.GetSettingsCount(); i++)
            {
                var settings = NavMesh.GetSettingsByIndex(i);
                // Agent types with a radius above 0.65 m are skipped.
                if (settings.agentRadius > .65f) continue;
                var filter = new NavMeshQueryFilter { agentTypeID = settings.agentTypeID, areaMask = NavMesh.AllAreas };
                var path = new NavMeshPath();
                // Both ends must snap to the nav mesh within 2 m, and the path must already be
                // complete. Routes that were broken before building are never recorded, so they
                // can't cause a failure later.
                if (NavMesh.SamplePosition(LocalPoint(approach.x, -.1f, -10.8f), out var from, 2f, filter) &&
                    NavMesh.SamplePosition(LocalPoint(approach.x, -.1f, 8.8f), out var to, 2f, filter) &&
                    NavMesh.CalculatePath(from.position, to.position, filter, path) &&
                    path.status == NavMeshPathStatus.PathComplete)
                    Routes.Add(new Route(settings.agentTypeID, from.position, to.position, approach.Name));
            }
        }
        Diagnostics.Add($"BEFORE native connected pedestrian approach probes={Routes.Count}");
    }
    sealed record Route(int AgentType, Vector3 From, Vector3 To, string Name);
    /// <summary>State of a preview fit check, advanced one phase at a time by Step.</summary>
    internal sealed class FitProbe
    {
        /// <summary>
        /// Phase runs 0 to 3, Deck is filled in by phase 1, and Fits is true only when phase 3
        /// passes. Plain holds the player text when a phase fails.
        /// </summary>
        internal readonly MerchantSite Site;
        internal int Phase;
        internal float Deck;
        internal bool Done, Fits;
        internal string Plain = "";
        internal FitProbe(MerchantSite site) => Site = site.Copy();
    }
    static string Describe(Collider? collider)
    {
        if (collider == null) return "no collider";
        var path = new List<string>();
        // Builds the object path from the root down to the collider, at most 20 names long, and
        // adds the bounds and the Il2Cpp type.
        for (var t = collider.transform; t != null && path.Count < 20; t = t.parent) path.Add(t.name);
        path.Reverse();
        return string.Join('/', path) + " bounds=" + collider.bounds + " type=" + collider.GetIl2CppType().FullName;
    }

    static void Fail(string reason)
    {
        // Failed stays set, so Tick makes no further attempts until Dispose.
        _failed = true; Ready = false; Status = reason;
        Diagnostics.Add("FAIL " + reason);
        ClearArchitecture();
        _renderer?.Dispose(); _renderer = null;
        BuilderMod.Instance?.LoggerInstance.Warning("Big John's showroom kept the original yard unchanged: " + reason);
        var mod = BuilderMod.Instance;
        // Only the host tries fallbacks, in this order, and stops at the first that succeeds. Only
        // when all fail is the player notified.
        if (mod is not null && mod.IsHost && (MerchantRoom.TryNext() || FurnitureTrader.MoveBack() || FurnitureTrader.TrySpareSite() || MerchantRoom.Rescue(Site))) return;
        mod?.Notify(mod.IsHost ? "Big John's shop can't open where it stands: something is in the way. Stand where you want it and move it from F10 (Settings)." :
            "Big John's shop can't open where it stands. The host can move it from F10 (Settings).");
    }

    internal static void Dispose()
    {
        ClearArchitecture();
        _renderer?.Dispose(); _renderer = null;
        _world = null; _anchor = null;
        _roads = new();
        Routes.Clear(); Diagnostics.Clear(); GroundSources.Clear();
        // Returns to stage 0, so the next Tick starts a fresh attempt. The site pose and the
        // preview dock list are kept.
        _stage = 0; _next = 0f; Ready = _doorOpen = _failed = false; _sourceStatesPreserved = false; _dormantSources = 0; Status = "Waiting for the street scene.";
    }

    static void ClearArchitecture()
    {
        _sourceGeometry?.Dispose(); _sourceGeometry = null;
        ClearCover();
        if (_extras != null) { _extras.SetActive(false); UnityEngine.Object.Destroy(_extras); _extras = null; }
        // The widened mesh is a separate instantiated asset, so it has to be destroyed explicitly.
        if (_wideGable != null) { UnityEngine.Object.Destroy(_wideGable); _wideGable = null; }
        // Clearing the rise makes HasEntranceSteps false until the next survey.
        _entranceDepth = 0f;
    }
    /// <summary>
    /// Shared non-allocating buffers for Cast (32 hits) and AnyBlocks (96 colliders).
    /// </summary>
    static readonly Il2CppStructArray<RaycastHit> GroundHits = new(32);
    static readonly Il2CppReferenceArray<Collider> Touching = new(96);
    static readonly Dictionary<IntPtr, bool> SoilSeen = [];
}
