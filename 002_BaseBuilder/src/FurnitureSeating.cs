/*
 * Lets the local player sit or lie on placed furniture, and poses every player who is sitting on
 * it. Each frame Tick checks whether the current seat must end. Every half second it drops
 * destroyed chairs, adds an interaction prompt to newly seen furniture whose item ID maps to a
 * seat family, and turns prompts on or off with the build and input state. Interacting calls Sit,
 * which picks the nearest free, clear seat point, stores the player's previous state in the single
 * _occupant and teleports the player; Stand puts that state back. LateTick runs after animation
 * and moves the hips of sitting players onto the cushion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerScripts.Health;
using Il2CppScheduleOne.Persistence;
using UnityEngine;
using UnityEngine.Events;

namespace BaseBuilder
{
    // Lets the local player sit or lie down on placed furniture: movement is locked, the camera
    // is moved to the seat and the casual sitting flag is sent. Other players' feet decide occupancy.
    internal static class FurnitureSeating
    {
        /// <summary>
        /// Per-family measurement in the item's local space. Front is a flat unit direction
        /// pointing away from the upper mass (the backrest). Width and Depth are metres across and
        /// along Front. Height is the clamped estimate. SeatTop is a local y, and SeatCentre is a
        /// distance along Front. The shape is cached by family, so later items of a family reuse
        /// the first item's numbers, including its scale.
        /// </summary>
        private sealed record Geometry(
            Vector3 Front, float Width, float Depth, float Height,
            int Count, float SeatTop, float SeatCentre);

        /// <summary>
        /// One registered seat per furniture item, keyed by the item's GUID string in Chairs.
        /// </summary>
        private sealed class Chair
        {
            internal BuildableItem Item;
            internal Geometry Shape;
            internal InteractableObject Interaction;
            internal UnityAction Action;
            /// <summary>
            /// Nullable so that the first scan after registration always applies a state, because
            /// null equals neither true nor false.
            /// </summary>
            internal bool? Blocked;
            internal bool Reclines;

            internal string Prompt => Reclines ? "Lie down" : "Sit";
            /// <summary>
            /// Enabled, non-trigger colliders captured once at registration. Sit turns off
            /// collisions between the player's controller and these.
            /// </summary>
            internal Collider[] Colliders = Array.Empty<Collider>();
        }

        /// <summary>
        /// Everything Sit changes for the local player, so that Stand can restore it. At most one
        /// exists at a time, held in _occupant.
        /// </summary>
        private sealed class Occupant
        {
            internal Chair Chair;
            internal Player Player;
            internal PlayerMovement Movement;
            internal PlayerCamera Camera;
            internal CharacterController Controller;
            /// <summary>
            /// The player's feet before sitting. It is the last-resort exit point and the centre of
            /// the ring of fallback landings.
            /// </summary>
            internal Vector3 Entry;
            internal Vector3 Seated;
            /// <summary>
            /// Furniture pose at sit time. If it moves more than 2.5 cm or turns more than 0.1
            /// degrees, Tick stands the player.
            /// </summary>
            internal Vector3 FurniturePosition;
            internal Quaternion FurnitureRotation;
            internal bool CouldMove;
            internal bool CouldJump;
            internal float CameraOffset;
            /// <summary>
            /// Realtime stamp. Jump and a repeated interact are ignored for the first 0.3 s, so the
            /// press that seated the player does not also stand them up.
            /// </summary>
            internal float EnteredAt;
            /// <summary>
            /// Each collider with its ignore state before sitting. Stand writes that state back, so
            /// a pair that was already ignored stays ignored.
            /// </summary>
            internal readonly List<(Collider Collider, bool Ignored)> Collisions = [];
        }

        private static readonly Dictionary<string, Chair> Chairs = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, Geometry> Shapes = new(StringComparer.Ordinal);
        /// <summary>
        /// Reused buffer of ids to remove, because Chairs cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<string> Stale = [];
        /// <summary>
        /// Preallocated query buffers of 96. A query that fills a buffer completely is treated as a
        /// failure by its callers.
        /// </summary>
        private static readonly Il2CppReferenceArray<Collider> Hits = new(96);
        private static readonly Il2CppStructArray<RaycastHit> GroundHits = new(96);
        private static Occupant _occupant;
        /// <summary>
        /// Kept so the same delegate instance can be deregistered. Register adds it only once, when
        /// the first chair is registered.
        /// </summary>
        private static GameInput.ExitDelegate _exit;
        private static float _nextScan;
        /// <summary>
        /// LiveFurnishings.Revision at the last discovery pass. Dispose resets it to -1.
        /// </summary>
        private static int _revision = -1;
        /// <summary>
        /// Set when a seat item was found inactive, so the next scan runs discovery again even if
        /// the revision is unchanged.
        /// </summary>
        private static bool _pendingDiscovery;
        /// <summary>
        /// Hips sit 0.1 m above the cushion top on upright seats (LateTick), and the local camera
        /// eye sits 0.75 m above it (Sit).
        /// </summary>
        private const float HipsAboveSeat = .1f;
        private const float EyeAboveSeat = .75f;

        /// <summary>
        /// Called once per frame. It first handles the seated player, then runs the throttled scan
        /// for chairs and prompt state.
        /// </summary>
        internal static void Tick()
        {
            BuilderMod mod = BuilderMod.Instance;
            LoadManager load = Singleton<LoadManager>.Instance;
            // Outside a loaded, ready world, every frame tears down seats, prompts, the exit
            // listener and hip lifts.
            if (!(mod?.WorldReady ?? false) || load == null || !load.IsGameLoaded || load.IsLoading)
            {
                Dispose();
                return;
            }

            if (_occupant != null)
            {
                Occupant occupant = _occupant;
                // The player can no longer act. Stand is forced and does not move them, because
                // its own checks would skip the teleport anyway.
                if (occupant.Player == null || occupant.Player != Player.Local || !occupant.Player.IsSpawned ||
                    occupant.Player.IsArrested || occupant.Player.IsUnconscious || occupant.Player.IsRagdolled ||
                    occupant.Player.Health?.IsAlive == false)
                {
                    Stand(true, false);
                }
                else if (occupant.Chair.Item == null || occupant.Chair.Item.IsDestroyed ||
                    !occupant.Chair.Item.gameObject.activeInHierarchy ||
                    Vector3.Distance(occupant.Seated, occupant.Player.transform.position) > 1.5f ||
                    Vector3.Distance(occupant.FurniturePosition, occupant.Chair.Item.transform.position) > .025f ||
                    Quaternion.Angle(occupant.FurnitureRotation, occupant.Chair.Item.transform.rotation) > .1f)
                {
                    // The furniture is gone, hidden or moved, or the player was pushed more than
                    // 1.5 m off the seat. Stand is forced, so it cannot refuse, and it still looks
                    // for a clear exit point.
                    Stand(true, true);
                }
                else
                {
                    // When two players claim the same seat, the rules decide who has to get up.
                    bool lost = false;
                    foreach (Player other in Player.PlayerList)
                    {
                        if (other == null || other.Pointer == occupant.Player.Pointer || !other.IsSpawned)
                            continue;
                        // Only players whose animator has the casual sitting flag count here.
                        // Sit's own occupancy test counts any spawned player.
                        if (GameApi.AnimatorOf(other._animation)?.GetBool("IsCasualSitting") != true) continue;
                        Vector3 feet = PlayerFeet(other);
                        if (FurnitureSeatRules.Occupied(occupant.Seated.x, occupant.Seated.y, occupant.Seated.z,
                                feet.x, feet.y, feet.z) &&
                            FurnitureSeatRules.LosesConflict(occupant.Player.PlayerCode, other.PlayerCode))
                        {
                            lost = true;
                            break;
                        }
                    }
                    if (lost)
                    {
                        Stand(true, true);
                        mod.Notify("That seat is already occupied.", 4f);
                    }
                    else
                    {
                        // These flags are re-applied every frame, so any change made to them
                        // elsewhere while seated lasts at most one frame.
                        occupant.Movement.CanMove = false;
                        occupant.Movement.CanJump = false;
                        // Unforced Stand can refuse when no exit is clear. In that case the player
                        // stays seated and is told to clear space.
                        if (Time.realtimeSinceStartup - occupant.EnteredAt > .3f &&
                            occupant.Camera.ActiveUIElementCount == 0 &&
                            GameInput.GetButtonDown(GameInput.ButtonCode.Jump))
                            Stand();
                    }
                }
            }

            // Refresh runs every frame. The chair scan below runs at most twice a second.
            LiveFurnishings.Refresh();
            if (Time.realtimeSinceStartup < _nextScan) return;
            _nextScan = Time.realtimeSinceStartup + .5f;

            // Destroyed items are collected first and removed afterwards. Removing a seat that is
            // occupied stands the player.
            Stale.Clear();
            foreach (KeyValuePair<string, Chair> entry in Chairs)
                if (entry.Value.Item == null || entry.Value.Item.IsDestroyed) Stale.Add(entry.Key);
            foreach (string id in Stale) Remove(id);

            // Discovery runs only when the furnishing list changed or an inactive seat is still
            // waiting.
            if (_pendingDiscovery || _revision != LiveFurnishings.Revision)
            {
                _pendingDiscovery = false;
                foreach (BuildableItem item in LiveFurnishings.Items)
                {
                    if (item == null || !item.Initialized || item.IsDestroyed) continue;
                    // An empty family means the item is not seating.
                    if (FurnitureSeatRules.Family(item.ItemInstance?.ID ?? "").Length == 0) continue;
                    string id = item.GUID.ToString();
                    if (Chairs.ContainsKey(id)) continue;
                    // Inactive items are not registered yet. They are retried on a later scan.
                    if (!item.gameObject.activeInHierarchy) _pendingDiscovery = true;
                    else Register(item, id);
                }
                _revision = LiveFurnishings.Revision;
            }

            // Prompts are disabled while builder input is blocked or the game is in build mode.
            // SetInteractableState is called only on chairs whose stored state differs.
            bool blocked = mod.InputBlocked || (NetworkSingleton<BuildManager>.Instance?.isBuilding ?? false);
            foreach (Chair chair in Chairs.Values)
            {
                if (chair.Interaction == null || chair.Blocked == blocked) continue;
                chair.Interaction.SetInteractableState(blocked
                    ? InteractableObject.EInteractableState.Disabled
                    : InteractableObject.EInteractableState.Default);
                chair.Blocked = blocked;
            }
        }

        /// <summary>
        /// Returns the cached shape for the family if it has one. Otherwise it measures this item's
        /// meshes. Example: upper points averaging local z = -0.3 with the bounds centre at z = 0
        /// give Front = +z, so Width = size.x and Depth = size.z, both times the x scale.
        /// </summary>
        private static Geometry Measure(BuildableItem item, string family)
        {
            if (Shapes.TryGetValue(family, out Geometry known)) return known;

            // Measures the child named "Furniture model" when it exists, otherwise the whole item.
            Transform model = item.transform.Find("Furniture model") ?? item.transform;
            Bounds local = SceneModels.LocalBounds(model.gameObject);

            // Sample every readable shared mesh with a per-mesh stride and express each point
            // in the model's local space.
            List<Vector3> points = [];
            foreach (MeshFilter filter in model.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null || !filter.sharedMesh.isReadable) continue;
                Il2CppStructArray<Vector3> vertices = filter.sharedMesh.vertices;
                // Limits how many vertices are taken from each mesh. Example: 10,000 vertices
                // gives stride 2 and 5,000 samples, while 7,999 gives stride 1.
                int stride = Math.Max(1, vertices.Length / 4000);
                for (int i = 0; i < vertices.Length; i += stride)
                    points.Add(model.InverseTransformPoint(
                        filter.transform.TransformPoint(vertices[i])));
            }

            Vector3 upper = Vector3.zero;
            int seen = 0;
            foreach (Vector3 point in points)
            {
                // Only points in the top 28% of the bounds height count toward the upper mass.
                if (point.y <= local.min.y + local.size.y * .72f) continue;
                upper += point; seen++;
            }
            // Points from the upper mass toward the centre, which is away from a backrest. If
            // there are no upper points, model forward is used.
            Vector3 front = seen > 0 ? local.center - upper / seen : Vector3.forward;
            front = Vector3.ProjectOnPlane(front, Vector3.up);
            // 0.0009 is 0.03 squared, so a horizontal offset shorter than 3 cm falls back to
            // forward.
            if (front.sqrMagnitude < .0009f) front = Vector3.forward;
            front.Normalize();
            // Converts the direction from model space to item space and flattens it again, because
            // the model may be rotated relative to the item.
            front = item.transform.InverseTransformDirection(model.TransformDirection(front));
            front.y = 0;
            front.Normalize();

            Vector3 size = local.size;
            // Only the x scale is used, and it is applied to all three sizes.
            float scale = Math.Abs(model.localScale.x);
            // For a front along z, width is size.x; along x, it is size.z. Diagonal fronts mix the
            // two by the absolute components.
            float width = (Math.Abs(front.z) * size.x + Math.Abs(front.x) * size.z) * scale;
            float depth = (Math.Abs(front.x) * size.x + Math.Abs(front.z) * size.z) * scale;
            // Example: a dining stool 0.8 m tall gives 0.8 * 0.94 = 0.752, which lies within
            // [0.45, 0.85]. Another family 1.0 m tall gives 0.48, which lies within [0.35, 0.62].
            float heightEstimate = Math.Clamp(size.y * scale * (family == "diningstool" ? .94f : .48f),
                family == "diningstool" ? .45f : .35f,
                family == "diningstool" ? .85f : .62f);

            // The 90th percentile height of the points in the front, central band is the seat surface.
            float seatTop = heightEstimate, seatCentre = 0;
            if (points.Count > 0)
            {
                // The horizontal right-hand side relative to Front. Cross(up, forward) is +x.
                Vector3 across = Vector3.Cross(Vector3.up, front);
                // Moves the samples from model space into item space, where Front is expressed.
                List<Vector3> itemPoints = points.Select(p =>
                    item.transform.InverseTransformPoint(model.TransformPoint(p))).ToList();
                float depthMin = itemPoints.Min(p => Vector3.Dot(p, front));
                float depthMax = itemPoints.Max(p => Vector3.Dot(p, front));
                float across0 = itemPoints.Min(p => Vector3.Dot(p, across));
                float across1 = itemPoints.Max(p => Vector3.Dot(p, across));
                float span = depthMax - depthMin, acrossSpan = across1 - across0;
                // Keeps points in the front 55% of the depth and the middle 56% of the width (22%
                // trimmed from each side), which excludes the backrest and arms.
                List<float> rank = itemPoints.Where(p =>
                {
                    float d = Vector3.Dot(p, front), a = Vector3.Dot(p, across);
                    return d >= depthMax - span * .55f &&
                        a >= across0 + acrossSpan * .22f && a <= across1 - acrossSpan * .22f;
                }).Select(p => p.y).OrderBy(y => y).ToList();
                // With fewer than 8 band points, the height estimate stays as SeatTop and
                // SeatCentre stays 0. With 100 points, rank[90] is taken.
                if (rank.Count >= 8)
                {
                    seatTop = rank[(int)(rank.Count * .9f)];
                    // 30% of the depth back from the front edge. Example: a depth from -0.3 to 0.3
                    // gives span 0.6 and a centre at 0.12.
                    seatCentre = depthMax - span * .3f;
                }
            }

            var shape = new Geometry(front, width, depth, heightEstimate,
                FurnitureSeatRules.Count(family, width), seatTop, seatCentre);
            // Cached before logging. The log note is keyed by family.
            Shapes[family] = shape;
            BuilderMod.Instance?.NoteOnce("seat " + family, FormattableString.Invariant(
                $"Seat {family}: cushion top {seatTop:F2} m, cushion centre {seatCentre:F2} m forward, width {width:F2}, depth {depth:F2}."));
            return shape;
        }

        /// <summary>
        /// Must run on an active item. It measures the item, collects its solid colliders, and
        /// attaches a key-press InteractableObject whose start event calls Sit.
        /// </summary>
        private static void Register(BuildableItem item, string id)
        {
            string family = FurnitureSeatRules.Family(item.ItemInstance?.ID ?? "");
            var chairData = new Chair
            {
                Item = item,
                Shape = Measure(item, family),
                Reclines = FurnitureSeatRules.Reclines(family),
                Colliders = item.GetComponentsInChildren<Collider>(true)
                    .Where(c => c != null && c.enabled && !c.isTrigger).ToArray(),
            };
            // The component is created in code, so its events are assigned fresh instances before
            // any listener is added.
            var interaction = item.gameObject.AddComponent<InteractableObject>();
            interaction.onHovered = new UnityEvent();
            interaction.onInteractStart = new UnityEvent();
            interaction.onInteractEnd = new UnityEvent();
            interaction.SetInteractionType(InteractableObject.EInteractionType.Key_Press);
            interaction.SetMessage(chairData.Prompt);
            interaction.MaxInteractionRange = 2.8f;
            interaction.Priority = 5;
            // The prompt is anchored on the first solid collider, or on the item's bounding
            // collider if there is none.
            interaction.displayLocationCollider = chairData.Colliders.FirstOrDefault() ??
                item.BoundingCollider;
            interaction.displayLocationPoint = item.transform;
            // The wrapped delegate is kept on the chair, because Remove must pass the same
            // instance to RemoveListener.
            chairData.Action = new Action(() => Sit(chairData));
            interaction.onInteractStart.AddListener(chairData.Action);
            chairData.Interaction = interaction;
            Chairs[id] = chairData;
            // A single exit listener serves all chairs. It is registered with priority 5 and
            // removed in Dispose.
            if (_exit == null)
            {
                _exit = (Action<ExitAction>)Exit;
                GameInput.RegisterExitListener(_exit, 5);
            }
        }

        // A reclining seat has one point along the furniture's front axis; other seats are
        // spread across the width.
        private static Vector3 SeatPoint(Chair chair, int index)
        {
            // Reclining seats use one point ReclinedEye().Horizontal along Front. Both kinds are
            // lifted 3.5 cm above the item origin.
            if (chair.Reclines)
            {
                Transform furniture = chair.Item.transform;
                return furniture.TransformPoint(chair.Shape.Front * FurnitureSeatRules.ReclinedEye().Horizontal +
                    Vector3.up * .035f);
            }

            Vector3 across = Vector3.Cross(Vector3.up, chair.Shape.Front);
            // Upright seats are offset across the width by SideOffset for this index, plus 3 cm
            // toward the front.
            return chair.Item.transform.TransformPoint(across * FurnitureSeatRules.SideOffset(index,
                    chair.Shape.Count, chair.Shape.Width) +
                chair.Shape.Front * .03f + Vector3.up * .035f);
        }

        /// <summary>
        /// True if any other spawned player's feet fall on the point by
        /// FurnitureSeatRules.Occupied, whether that player is sitting or not.
        /// </summary>
        private static bool Occupied(Vector3 point, Player actor)
        {
            foreach (Player player in Player.PlayerList)
            {
                if (player == null || player.Pointer == actor.Pointer || !player.IsSpawned)
                    continue;
                Vector3 feet = PlayerFeet(player);
                if (FurnitureSeatRules.Occupied(point.x, point.y, point.z, feet.x, feet.y, feet.z))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Bound to the chair's interact event. Interacting again with the same chair after 0.3 s
        /// stands the player. Interacting with another chair while seated does nothing.
        /// </summary>
        private static void Sit(Chair chair)
        {
            BuilderMod mod = BuilderMod.Instance;
            Player actor = Player.Local;
            if (_occupant != null)
            {
                if (_occupant.Chair == chair && Time.realtimeSinceStartup - _occupant.EnteredAt > .3f)
                    Stand();
                return;
            }
            // Refuses while builder input is blocked, UI is open, or the game is in build mode. A
            // missing mod counts as blocked.
            if ((mod?.InputBlocked ?? true) || actor == null ||
                PlayerSingleton<PlayerCamera>.Instance?.ActiveUIElementCount != 0 ||
                (NetworkSingleton<BuildManager>.Instance?.isBuilding ?? false)) return;
            // UsefulHomes decides whether this player may use the item, and its error text is
            // shown to the player.
            if (!UsefulHomes.ValidateUse(chair.Item, actor, out string error))
            {
                mod.Notify(error, 4f);
                return;
            }
            PlayerMovement movement = PlayerSingleton<PlayerMovement>.Instance;
            PlayerCamera camera = PlayerSingleton<PlayerCamera>.Instance;
            // The player must be free to move, out of vehicles and ladders, standing, and
            // conscious.
            if (movement == null || camera == null || movement.Controller == null ||
                !movement.CanMove || actor.IsInVehicle || movement.IsOnLadder ||
                movement.IsCrouched || actor.IsRagdolled || actor.IsUnconscious) return;

            // Builds every seat point, drops those taken by another player or whose capsule is
            // blocked (the chair itself excluded), and sorts the rest by squared distance from the
            // player.
            Vector3[] seats = Enumerable.Range(0, chair.Shape.Count).Select(i => SeatPoint(chair, i))
                .Where(p => !Occupied(p, actor) && ClearCapsule(p, movement.Controller, chair.Item, true))
                .OrderBy(p => (p - actor.transform.position).sqrMagnitude).ToArray();
            if (seats.Length == 0)
            {
                mod.Notify("There isn't a free, clear seat here.", 4f);
                return;
            }
            Vector3 seated = seats[0];

            var occupant = new Occupant
            {
                Chair = chair,
                Player = actor,
                Movement = movement,
                Camera = camera,
                Controller = movement.Controller,
                Entry = PlayerFeet(actor),
                Seated = seated,
                FurniturePosition = chair.Item.transform.position,
                FurnitureRotation = chair.Item.transform.rotation,
                CouldMove = movement.CanMove,
                CouldJump = movement.CanJump,
                CameraOffset = camera.cameraOffsetFromTop,
                EnteredAt = Time.realtimeSinceStartup,
            };
            // The occupant is stored before any change is made, so that the catch's forced Stand
            // can undo whatever the try block completed.
            _occupant = occupant;
            try
            {
                // Only colliders that are still present are touched, and the prior ignore state of
                // each is recorded.
                foreach (Collider collider in chair.Colliders)
                    if (collider != null)
                    {
                        bool was = Physics.GetIgnoreCollision(occupant.Controller, collider);
                        occupant.Collisions.Add((collider, was));
                        if (!was) Physics.IgnoreCollision(occupant.Controller, collider, true);
                    }
                movement.CanMove = false;
                movement.CanJump = false;
                // Faces the seat front in world space. A degenerate direction keeps the player's
                // current facing.
                Vector3 forward = chair.Item.transform.TransformDirection(chair.Shape.Front);
                forward.y = 0;
                GameApi.Teleport(movement, seated, Quaternion.LookRotation(
                    forward.sqrMagnitude > .0001f ? forward.normalized : actor.transform.forward, Vector3.up), true);
                // The seat top is not an eye position: raise the camera above it.
                float eyeY = chair.Item.transform.TransformPoint(new Vector3(0,
                    chair.Shape.SeatTop, 0)).y;
                // Converts the local cushion top to world height and adds either the reclined eye
                // height or 0.75 m.
                SetEyeHeight(camera, eyeY + (chair.Reclines ? FurnitureSeatRules.ReclinedEye().Vertical : EyeAboveSeat));
                // This flag is what Tick's conflict check, LateTick and HasOccupant read from
                // other players.
                actor.SendAnimationBool("IsCasualSitting", true);
                chair.Interaction.SetMessage(chair.Reclines ? "Get up" : "Stand up");
                mod.Notify(chair.Reclines ? "Lying down. Space or Esc to get up." : "Seated. Space or Esc to stand up.", 4f);
            }
            catch
            {
                // Restores what was changed without teleporting, then rethrows the original
                // exception.
                Stand(true, false);
                throw;
            }
        }

        // World height is target + local offset * base-to-target ratio + vertical local offset,
        // where the ratio is the measured derivative of PlayerCamera.GetTargetLocalY().
        private static void SetEyeHeight(PlayerCamera camera, float eyeWorldY)
        {
            Transform native = camera.transform;
            Transform target = native.parent;
            if (target == null) return;
            float currentOffset = camera.cameraOffsetFromTop;
            float currentTarget = camera.GetTargetLocalY();
            const float probe = .1f;
            camera.cameraOffsetFromTop = currentOffset + probe;
            float slope = (camera.GetTargetLocalY() - currentTarget) / probe;
            camera.cameraOffsetFromTop = currentOffset;
            if (!float.IsFinite(slope) || Math.Abs(slope) < .05f) return;

            // The vertical gap between the rendering camera and this transform is subtracted, so
            // the rendering camera itself ends up at the wanted height.
            float local = camera.Camera != null ? camera.Camera.transform.position.y - native.position.y : 0;
            Vector3 origin = target.position;
            float targetY = target.InverseTransformPoint(new Vector3(origin.x, eyeWorldY - local, origin.z)).y;
            float wanted = currentOffset + (targetY - currentTarget) / slope;
            if (!float.IsFinite(wanted)) return;
            camera.cameraOffsetFromTop = Mathf.Clamp(wanted, -3, 3);
        }

        // Check the controller's whole capsule, not just one ray. The local player and, when asked,
        // the furniture are excluded so the capsule does not reject the seat it is occupying.
        private static bool ClearCapsule(Vector3 feet, CharacterController controller,
            BuildableItem chair, bool ignoreChair)
        {
            // The capsule starts 0.06 m above the feet and has a radius 0.025 m smaller than the
            // controller's, so its lowest point is 0.085 m up and the floor is not counted. Its
            // top is 0.025 m below the controller height.
            float radius = controller.radius, height = Math.Max(controller.height, radius * 2);
            int count = Physics.OverlapCapsuleNonAlloc(feet + Vector3.up * (radius + .06f),
                feet + Vector3.up * (height - radius), Math.Max(.05f, radius - .025f),
                Hits, -1, QueryTriggerInteraction.Ignore);
            // A full buffer may have missed colliders, so the point is reported as blocked.
            if (count >= Hits.Length) return false;
            for (int i = 0; i < count; i++)
            {
                Collider hit = Hits[i];
                if (hit == null || hit.Pointer == controller.Pointer ||
                    hit.transform.IsChildOf(controller.transform)) continue;
                if (Player.Local != null && hit.transform.IsChildOf(Player.Local.transform)) continue;
                if (ignoreChair && chair != null && hit.transform.IsChildOf(chair.transform)) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Finds a player's foot point from the controller, or else the capsule collider, or else
        /// the root. Enabled colliders use their world bounds. Disabled ones are computed from
        /// centre and height. FeetY then takes the root height and the root-to-bottom offset.
        /// </summary>
        private static Vector3 PlayerFeet(Player player)
        {
            Vector3 root = player.transform.position;
            CharacterController controller = player.CharacterController;
            if (controller != null)
            {
                Vector3 bottom = controller.enabled && controller.gameObject.activeInHierarchy
                    ? new Vector3(controller.bounds.center.x, controller.bounds.min.y, controller.bounds.center.z)
                    : controller.transform.TransformPoint(controller.center -
                        Vector3.up * (controller.height * .5f));
                return new Vector3(bottom.x, FurnitureSeatRules.FeetY(root.y, root.y - bottom.y), bottom.z);
            }
            CapsuleCollider capsule = player.CapCol;
            if (capsule != null)
            {
                Vector3 bottom = capsule.enabled && capsule.gameObject.activeInHierarchy
                    ? new Vector3(capsule.bounds.center.x, capsule.bounds.min.y, capsule.bounds.center.z)
                    : capsule.transform.TransformPoint(capsule.center -
                        Vector3.up * (capsule.direction == 1 ? capsule.height * .5f : capsule.radius));
                return new Vector3(bottom.x, FurnitureSeatRules.FeetY(root.y, root.y - bottom.y), bottom.z);
            }
            return root;
        }

        /// <summary>
        /// Casts down from 1.6 m above the point for 4 m, so surfaces from 1.6 m above to 2.4 m
        /// below are found. Walkable hits have a normal y of at least 0.65, about 49 degrees of
        /// slope. The player and chair are skipped. The nearest hit is lifted 2.5 cm and must pass
        /// a capsule check that does not exclude the chair.
        /// </summary>
        private static bool Landing(Vector3 near, Occupant occupant, out Vector3 point)
        {
            point = near;
            const int mask = -1;
            int found = Physics.RaycastNonAlloc(near + Vector3.up * 1.6f, Vector3.down,
                GroundHits, 4, mask, QueryTriggerInteraction.Ignore);
            if (found >= GroundHits.Length) return false;
            float best = float.PositiveInfinity;
            for (int i = 0; i < found; i++)
            {
                RaycastHit hit = GroundHits[i];
                if (hit.collider == null || hit.normal.y < .65f) continue;
                if (hit.collider.transform.IsChildOf(occupant.Player.transform)) continue;
                if (occupant.Chair.Item != null && hit.collider.transform.IsChildOf(occupant.Chair.Item.transform)) continue;
                if (hit.distance < best)
                {
                    best = hit.distance;
                    point = hit.point + Vector3.up * .025f;
                }
            }
            return float.IsFinite(best) && ClearCapsule(point, occupant.Controller, null, false);
        }

        private static bool FindExit(Occupant occupant, out Vector3 point)
        {
            point = occupant.Entry;
            if (occupant.Chair.Item != null)
            {
                Vector3 front = occupant.Chair.Item.transform.TransformDirection(occupant.Chair.Shape.Front);
                Vector3 across = Vector3.Cross(Vector3.up, front);
                // Tries the front, right, left and back sides in that order. Example: width 1.8,
                // depth 0.8 and controller radius 0.3 give a distance of 0.9 + 0.3 + 0.3 = 1.5 m.
                foreach (Vector3 dir in new[] { front, across, -across, -front })
                    if (Landing(occupant.Seated + dir * (Math.Max(occupant.Chair.Shape.Width,
                        occupant.Chair.Shape.Depth) * .5f + occupant.Controller.radius + .3f), occupant, out point))
                        return true;
            }
            // Then tries the entry point itself, then eight points 1.25 m around it at 45-degree
            // steps.
            if (Landing(occupant.Entry, occupant, out point)) return true;
            for (int i = 0; i < 8; i++)
                if (Landing(occupant.Entry + Quaternion.Euler(0, i * 45, 0) * Vector3.forward * 1.25f,
                    occupant, out point)) return true;
            return false;
        }

        /// <summary>
        /// Returns false only when unforced and no exit is clear, in which case the player stays
        /// seated. Forced calls fall back to the entry point.
        /// </summary>
        internal static bool Stand(bool forced = false, bool moveToExit = true)
        {
            Occupant occupant = _occupant;
            if (occupant == null) return true;
            Vector3 exit = occupant.Entry;
            if (moveToExit && occupant.Controller != null && !FindExit(occupant, out exit))
            {
                if (!forced)
                {
                    BuilderMod.Instance?.Notify("Clear some space beside the chair before standing up.", 4f);
                    return false;
                }
                exit = occupant.Entry;
            }
            // Cleared before any side effect, so an exception below cannot leave the player
            // recorded as seated.
            _occupant = null;
            try
            {
                if (occupant.Player != null && occupant.Player.IsSpawned)
                    occupant.Player.SendAnimationBool("IsCasualSitting", false);
                // The teleport is skipped for a player who is arrested, unconscious, ragdolled or
                // dead.
                if (moveToExit && occupant.Movement != null && occupant.Player != null &&
                    !occupant.Player.IsArrested && !occupant.Player.IsUnconscious && !occupant.Player.IsRagdolled &&
                    (occupant.Player.Health?.IsAlive ?? true))
                    occupant.Movement.Teleport(exit, true);
            }
            finally
            {
                // Runs even if the teleport throws. Collision ignores, camera offset and the
                // prompt text are always restored. Movement flags are restored only for a live,
                // spawned player.
                foreach ((Collider collider, bool was) in occupant.Collisions)
                    if (occupant.Controller != null && collider != null)
                        Physics.IgnoreCollision(occupant.Controller, collider, was);
                if (occupant.Camera != null) occupant.Camera.cameraOffsetFromTop = occupant.CameraOffset;
                bool playerAlive = occupant.Player != null && occupant.Player.IsSpawned &&
                    !occupant.Player.IsArrested && !occupant.Player.IsUnconscious && !occupant.Player.IsRagdolled &&
                    (occupant.Player.Health?.IsAlive ?? true);
                if (occupant.Movement != null && playerAlive)
                {
                    occupant.Movement.CanMove = occupant.CouldMove;
                    occupant.Movement.CanJump = occupant.CouldJump;
                }
                if (occupant.Chair.Interaction != null) occupant.Chair.Interaction.SetMessage(occupant.Chair.Prompt);
            }
            return true;
        }

        /// <summary>
        /// The exit action is consumed only while seated with no UI open. It stays consumed even if
        /// Stand then refuses for lack of space.
        /// </summary>
        private static void Exit(ExitAction action)
        {
            if (!IsSeated || action.Used) return;
            if (PlayerSingleton<PlayerCamera>.Instance?.ActiveUIElementCount != 0) return;
            action.Use();
            Stand();
        }

        internal static bool IsSeated => _occupant != null;

        /// <summary>
        /// Stands the player first if they occupy this chair, then unhooks and destroys the added
        /// interaction component.
        /// </summary>
        private static void Remove(string id)
        {
            Chair chair = Chairs[id];
            if (_occupant?.Chair == chair) Stand(true);
            if (chair.Interaction != null)
            {
                chair.Interaction.onInteractStart.RemoveListener(chair.Action);
                UnityEngine.Object.Destroy(chair.Interaction);
            }
            Chairs.Remove(id);
        }

        /// <summary>
        /// Stands without moving the player, removes every chair and hip lift, drops the exit
        /// listener and resets the scan state. Discovery then starts afresh on the next loaded
        /// frame.
        /// </summary>
        internal static void Dispose()
        {
            Stand(true, false);
            foreach (string id in Chairs.Keys.ToArray()) Remove(id);
            foreach (nint pointer in Lifts.Keys.ToArray()) Release(pointer);
            if (_exit != null)
            {
                GameInput.DeregisterExitListener(_exit);
                _exit = null;
            }
            Chairs.Clear();
            Shapes.Clear();
            Stale.Clear();
            _revision = -1;
            _nextScan = 0;
            _pendingDiscovery = false;
        }

        /// <summary>
        /// The hip offset applied to one player. Current is the offset added this frame, and
        /// Written is the hip position that was set.
        /// </summary>
        private sealed class Lift
        {
            internal Transform Hips;
            internal Vector3 Current, Written;
            internal bool HasWritten;
        }

        /// <summary>
        /// Keyed by the native pointer of each player.
        /// </summary>
        private static readonly Dictionary<nint, Lift> Lifts = new();

        // After the animation has run, the hips of every player sitting on one of these seats are
        // set on its cushion, at its centre (a lounger lays the body back as well); the hips of a
        // player who got up are let go.
        internal static void LateTick()
        {
            if (Chairs.Count == 0 && Lifts.Count == 0) return;
            var seen = new HashSet<nint>();
            foreach (Player player in Player.PlayerList)
            {
                Animator animator = player != null && player.IsSpawned ? GameApi.AnimatorOf(player._animation) : null;
                Chair chair = animator != null && animator.GetBool("IsCasualSitting") ? ChairUnder(player) : null;
                Transform hips = chair != null ? animator.GetBoneTransform(HumanBodyBones.Hips) : null;
                if (hips == null) continue;
                // A new lift is made when the player has none or their hips transform changed. The
                // old one is released first.
                if (!Lifts.TryGetValue(player.Pointer, out Lift lift) || lift.Hips != hips)
                {
                    Release(player.Pointer);
                    Lifts[player.Pointer] = lift = new Lift { Hips = hips };
                }
                seen.Add(player.Pointer);
                // Finds the hips' animated position before this mod's offset, then works in the
                // furniture's local space.
                Vector3 natural = Natural(lift), front = chair.Shape.Front;
                Transform seat = chair.Item.transform;
                Vector3 local = seat.InverseTransformPoint(natural);
                // Reclining puts the hips at a fixed spot along Front, at the cushion top plus the
                // height from ReclineHeight.
                if (chair.Reclines) local = front * FurnitureSeatRules.ReclineHipsForward +
                    Vector3.up * (chair.Shape.SeatTop + ReclineHeight(animator));
                else
                {
                    // Across the seat the hips stay where the animation put them.
                    local += front * (chair.Shape.SeatCentre - Vector3.Dot(local, front));
                    local.y = chair.Shape.SeatTop + HipsAboveSeat;
                }
                hips.position = seat.TransformPoint(local);
                lift.Current = hips.position - natural;
                lift.Written = hips.position;
                lift.HasWritten = true;
                if (!chair.Reclines) continue;
                Vector3 facing = seat.TransformDirection(front);
                facing.y = 0;
                Recline(animator, facing.normalized);
            }
            // Players who are no longer sitting on a chair, or no longer listed, have their offset
            // undone.
            foreach (nint key in Lifts.Keys.Where(k => !seen.Contains(k)).ToArray()) Release(key);
        }

        /// <summary>
        /// If the hips are still exactly where this code put them, the animation did not rewrite
        /// them, so the stored offset is removed. Otherwise their current position is already the
        /// animated one. This keeps the offset from building up frame after frame.
        /// </summary>
        private static Vector3 Natural(Lift lift)
        {
            return lift.HasWritten && (lift.Hips.position - lift.Written).sqrMagnitude < 1e-10f
                ? lift.Hips.position - lift.Current
                : lift.Hips.position;
        }

        private static readonly (HumanBodyBones UpperArm, HumanBodyBones Forearm, HumanBodyBones Hand, bool Left)[] Arms =
        [
            (HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand, true),
            (HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand, false),
        ];
        private static readonly (HumanBodyBones Thigh, HumanBodyBones Shin, HumanBodyBones Foot, HumanBodyBones Toes)[] Legs =
        [
            (HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, HumanBodyBones.LeftToes),
            (HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot, HumanBodyBones.RightToes),
        ];

        // Turns a bone about an axis so the line from its left child to its right child
        // lines up with the given direction.
        private static void Square(Transform turn, Transform l, Transform r, Vector3 axis, Vector3 across)
        {
            if (turn == null || l == null || r == null) return;
            Vector3 from = Vector3.ProjectOnPlane(r.position - l.position, axis);
            Vector3 to = Vector3.ProjectOnPlane(across, axis);
            if (from.sqrMagnitude < 1e-6f || to.sqrMagnitude < 1e-6f) return;
            // Rotates about the axis by the signed angle between the projected child-to-child line
            // and the projected target.
            turn.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(from, to, axis), axis) * turn.rotation;
        }

        /// <summary>
        /// Rotates a bone so its child lies along the direction. The child and everything below it
        /// move with it.
        /// </summary>
        private static void Aim(Animator animator, HumanBodyBones bone, HumanBodyBones child, Vector3 direction)
        {
            Transform transform = animator.GetBoneTransform(bone), end = animator.GetBoneTransform(child);
            if (transform == null || end == null) return;
            Vector3 current = end.position - transform.position;
            if (current.sqrMagnitude < 1e-6f) return;
            transform.rotation = Quaternion.FromToRotation(current, direction) * transform.rotation;
        }

        /// <summary>
        /// Bones are set in order from hips to spine, shoulders, head, arms and legs, because each
        /// rotation moves every bone below it. With tilt 50 degrees, up = -0.643 * front + 0.766 *
        /// world up, so the trunk leans 40 degrees back from vertical.
        /// </summary>
        internal static void Recline(Animator animator, Vector3 front)
        {
            const float tilt = 50 * Mathf.Deg2Rad;
            Vector3 across = Vector3.Cross(Vector3.up, front);
            Vector3 up = -front * Mathf.Cos(tilt) + Vector3.up * Mathf.Sin(tilt);

            Square(animator.GetBoneTransform(HumanBodyBones.Hips),
                animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg),
                animator.GetBoneTransform(HumanBodyBones.RightUpperLeg), Vector3.up, across);
            // Aims the spine at the neck, or at the head when there is no neck bone.
            Aim(animator, HumanBodyBones.Spine,
                animator.GetBoneTransform(HumanBodyBones.Neck) != null ?
                    HumanBodyBones.Neck : HumanBodyBones.Head, up);
            Square(animator.GetBoneTransform(HumanBodyBones.Spine),
                animator.GetBoneTransform(HumanBodyBones.LeftUpperArm),
                animator.GetBoneTransform(HumanBodyBones.RightUpperArm), up, across);
            Transform neck = animator.GetBoneTransform(HumanBodyBones.Neck),
                head = animator.GetBoneTransform(HumanBodyBones.Head);
            if (neck != null && head != null)
            {
                // Fall back to the model's own eye transforms where the avatar maps none.
                Transform leftEye = animator.GetBoneTransform(HumanBodyBones.LeftEye) ??
                    head.Find("Eyes/LeftEye");
                Transform rightEye = animator.GetBoneTransform(HumanBodyBones.RightEye) ??
                    head.Find("Eyes/RightEye");
                Vector3 headVector = head.position - neck.position;
                // The head turns about its own neck-to-head axis, so its eye line matches across.
                Square(head, leftEye, rightEye, headVector.normalized, across);
            }
            foreach (var arm in Arms)
            {
                Vector3 side = arm.Left ? -across : across;
                // Each upper arm hangs down the trunk and slightly outward. Each forearm points
                // forward and a little out.
                Aim(animator, arm.UpperArm, arm.Forearm, (-up + side * .3f).normalized);
                Aim(animator, arm.Forearm, arm.Hand, (front * .7f - up * .3f + side * .1f).normalized);
            }
            // Thighs point forward and slightly up, shins forward and down, and feet mostly up.
            Vector3 hip = (front + Vector3.up * .12f).normalized, knee = (front - Vector3.up * .2f).normalized;
            foreach (var leg in Legs)
            {
                Aim(animator, leg.Thigh, leg.Shin, hip);
                Aim(animator, leg.Shin, leg.Foot, knee);
                Aim(animator, leg.Foot, leg.Toes, (Vector3.up * .8f + front * .6f).normalized);
            }
        }

        // Height of the hips above the midpoint of the upper legs, plus a margin, clamped.
        internal static float ReclineHeight(Animator animator)
        {
            Transform hips = animator.GetBoneTransform(HumanBodyBones.Hips),
                left = animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg),
                right = animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
            // The rule default is used when a bone is missing. Example: hips 0.08 above the thigh
            // midpoint add 0.08 to ReclineThighsAboveSeat, and the result is clamped to [0.05,
            // 0.3].
            if (hips == null || left == null || right == null) return FurnitureSeatRules.ReclineHipsAboveSeat;
            return Mathf.Clamp(FurnitureSeatRules.ReclineThighsAboveSeat + hips.position.y - (left.position.y + right.position.y) * .5f, .05f, .3f);
        }

        private static void Release(nint key)
        {
            // The offset is undone only if the hips still hold the written position. If the
            // animation has since rewritten them, nothing needs undoing. Errors are reported once
            // through QuietFailure.
            if (!Lifts.Remove(key, out Lift lift)) return;
            try
            {
                if (lift.Hips != null && lift.HasWritten &&
                    (lift.Hips.position - lift.Written).sqrMagnitude < 1e-10f) lift.Hips.position -= lift.Current;
            }
            catch (Exception error) { QuietFailure.Once("Releasing a seated pose", error); }
        }

        /// <summary>
        /// Returns the first chair whose bounds contain the point 0.4 m above the player's feet.
        /// The bounds are grown by 0.3 m in total size. Without a bounding collider, a 2 x 1.5 x 2
        /// m box centred 0.5 m above the item is used.
        /// </summary>
        private static Chair ChairUnder(Player player)
        {
            Vector3 feet = PlayerFeet(player) + Vector3.up * .4f;
            foreach (Chair chair in Chairs.Values)
            {
                if (chair.Item == null || chair.Item.IsDestroyed) continue;
                Bounds bounds = chair.Item.BoundingCollider != null ? chair.Item.BoundingCollider.bounds :
                    new Bounds(chair.Item.transform.position + Vector3.up * .5f, new Vector3(2, 1.5f, 2));
                bounds.Expand(.3f);
                if (bounds.Contains(feet)) return chair;
            }
            return null;
        }

        // True if any spawned player is sitting within this furniture's bounds.
        internal static bool HasOccupant(BuildableItem item)
        {
            // Non-seat items are never occupied. The test uses the same bounds and foot point as
            // ChairUnder and includes the local player.
            if (FurnitureSeatRules.Family(item.ItemInstance?.ID ?? "").Length == 0) return false;
            Bounds bounds = item.BoundingCollider != null ? item.BoundingCollider.bounds :
                new Bounds(item.transform.position + Vector3.up * .5f, new Vector3(2, 1.5f, 2));
            bounds.Expand(.3f);
            foreach (Player player in Player.PlayerList)
                if (player != null && player.IsSpawned &&
                    GameApi.AnimatorOf(player._animation)?.GetBool("IsCasualSitting") == true &&
                    bounds.Contains(PlayerFeet(player) + Vector3.up * .4f)) return true;
            return false;
        }
    }
}
