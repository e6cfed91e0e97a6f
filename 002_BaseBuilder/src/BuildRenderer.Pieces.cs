/*
 * Assembles a building piece as a Unity object from boxes, generated meshes and shared meshes,
 * picking materials from the chosen build style. Create lays out the plain parts for each piece
 * kind through the local Part and Frame helpers, which pass one BuildScope by reference to AddBox
 * and AddFrame. For solid copies it may also add triggers, mesh colliders, navigation obstacles or
 * a foundation body. Designed solid pieces then hide every plain renderer while AddDesign builds
 * the detailed version, and show them again if that fails. Pieces left without a design may
 * receive a combined body, and TownWalkingBlock separately carves a walking block under
 * foundations, stairs and entrance steps.
 */
using System;
using UnityEngine;
using UnityEngine.AI;

namespace BaseBuilder;

/// <summary>
/// Builds the appearance of pieces out of ordinary Unity primitives, coloured by the chosen
/// build style.
/// </summary>
internal sealed partial class BuildRenderer : IDisposable
{
    /// <summary>Builds a piece's object: its parts and, for solid copies, its bodies and design.</summary>
    private GameObject Create(
        PieceKind kind,
        BuildStyle style,
        bool solid,
        float depth = 1f,
        WallVariant? variant = null,
        bool pier = false)
    {
        // Every part, pivot and mesh child created below is parented under this root, which is
        // what gets returned.
        var root = new GameObject("Piece");
        // Only solid copies can take a design; a non-solid copy always keeps its plain parts.
        bool design = solid && (WallLayout.Designed(kind) || StructureDesign.Designed(kind));
        // The body material for the style, used by any part that is not given another material.
        Material material = _styles[style];
        // Timber takes _timberTrim and Metal takes _trim for framing; any other style reuses its
        // body material, so its trim parts match the body.
        Material framing = style == BuildStyle.Timber ? _timberTrim! : style == BuildStyle.Metal ? _trim! : material;
        // The same scope is handed by reference to AddBox and AddFrame on every call, so any
        // change they make to it is seen by later parts of this piece.
        var scope = new BuildScope { root = root, kind = kind, material = material, framing = framing, solid = solid, design = design, style = style };
        // An omitted material or parent reaches AddBox as null; the rotation steps further down
        // assume the box just added with no parent is root's last child.
        void Part(string name, Vector3 position, Vector3 size, Material? m = null, Transform? parent = null)
            => AddBox(name, position, size, m, parent, ref scope);
        // A wall's frame: the posts at both ends, the top beam and the skirting.
        void Frame() => AddFrame(ref scope);

        // Most kinds share one local layout: a 4 m cell centred on the origin with y = 0 at floor
        // level; wall-like pieces sit on its +z edge at z = 2.
        switch (kind)
        {
            case PieceKind.DeliverySpot:
                // A bare bay marking; the solid copy gets a flat trigger just above the ground.
                BayVisual.Create(root.transform);
                // The trigger is centred 0.025 m up and 0.05 m thick, so it spans exactly 0 to
                // 0.05 m over a 4.5 m by 7.5 m area.
                if (solid)
                {
                    var col = root.AddComponent<BoxCollider>();
                    col.isTrigger = true;
                    col.center = new Vector3(0f, 0.025f, 0f);
                    col.size = new Vector3(4.5f, 0.05f, 7.5f);
                }
                break;
            case PieceKind.Floor:
                // Centred at -0.11 with a height of 0.22, so the slab's top face lies exactly at y
                // = 0.
                Part(
                    "Floor",
                    new Vector3(0f, -0.11f, 0f),
                    new Vector3(4f, 0.22f, 4f)
                );
                break;
            case PieceKind.Foundation:
                // The mass runs from y = 0 down to -depth; with depth 1 it is centred at -0.5 and
                // spans 0 to -1.
                Part(
                    "Foundation mass",
                    new Vector3(0f, -depth * 0.5f, 0f),
                    new Vector3(4f, depth, 4f)
                );
                if (solid)
                {
                    // The solid copy hides the plain mass and builds its own body.
                    root.transform.Find("Foundation mass").GetComponent<Renderer>().enabled = false;
                    // The pier flag is passed through unchanged to FoundationBody.
                    FoundationBody(root, style, depth, pier);
                }
                break;
            case PieceKind.EntranceSteps:
                // A run of treads from the bottom of the footing up to the floor.
                int treads = Math.Max(2, (int)Math.Ceiling(depth / 0.1875f));
                for (int s = 0; s < treads; s++)
                {
                    // Tread tops climb evenly from -depth + depth/treads up to 0; with depth 0.6
                    // and 4 treads they are -0.45, -0.3, -0.15 and 0.
                    float top = -depth + (s + 1) * depth / treads;
                    // Each tread is a solid block from 0.08 m below the footing bottom up to its
                    // own top, in a 4/treads-deep slice along z; the first tread (s = 0) sits at
                    // the -z end, so the run climbs toward +z.
                    Part(
                        "Entrance tread " + (s + 1),
                        new Vector3(0f, (top - depth - 0.08f) * 0.5f, -2f + (s + 0.5f) * 4f / treads),
                        new Vector3(2.4f, top + depth + 0.08f, 4f / treads)
                    );
                }
                break;
            case PieceKind.Wall:
                // The panel is 2.9 m tall centred at 1.5, spanning 0.05 to 2.95 m, 0.24 m thick on
                // the +z edge.
                Part(
                    "Wall panel",
                    new Vector3(0f, 1.5f, 2f),
                    new Vector3(3.9f, 2.9f, 0.24f)
                );
                // Only this wall and the opening pieces below call Frame; the half wall gets a
                // capping instead.
                Frame();
                break;
            case PieceKind.HalfWall:
                // A 1.3 m panel standing from 0 to 1.3 m; the capping centred at 1.33 and 0.06 m
                // thick rests exactly on its top.
                Part(
                    "Wall panel",
                    new Vector3(0f, 0.65f, 2f),
                    new Vector3(3.98f, 1.3f, 0.24f)
                );
                Part(
                    "Capping",
                    new Vector3(0f, 1.33f, 2f),
                    new Vector3(4f, 0.06f, 0.3f),
                    framing
                );
                break;
            case PieceKind.Railing:
            case PieceKind.Fence:
                // The fence stands 0.55 m taller than a railing.
                const float BarH = 1.05f; // railing height
                // Gives a height of 1.05 m for a railing and 1.6 m for a fence.
                float barH = kind == PieceKind.Fence ? BarH + 0.55f : BarH;
                // Posts sit 0.07 m in from each side (3.86 m apart); the rails span the full 4 m.
                for (int i = -1; i <= 1; i += 2)
                {
                    // With i = -1 and then 1 the posts land at x = ±1.93, each 0.14 m square and
                    // barH tall from the ground.
                    Part(
                        "Post",
                        new Vector3(i * 1.93f, barH * 0.5f, 2f),
                        new Vector3(0.14f, barH, 0.14f),
                        framing
                    );
                }
                // The rail's width works out to 4.0 m; centred at barH - 0.05 and 0.1 m tall, its
                // top is flush with the post tops.
                Part(
                    "Top rail",
                    new Vector3(0f, barH - 0.05f, 2f),
                    new Vector3(3.86f + 2 * 0.07f, 0.1f, 0.14f),
                    framing
                );
                Part(
                    "Lower rail",
                    new Vector3(0f, 0.2f, 2f),
                    new Vector3(3.86f + 2 * 0.07f, 0.08f, 0.12f),
                    framing
                );
                // Twelve spindles spread evenly from x = -1.78 to 1.78, a gap of 3.56 / 11 ≈ 0.324
                // m; fence spindles are 0.14 m wide against 0.055 m for a railing, and all take
                // the body material.
                int spindles = 12;
                for (int i = 0; i < spindles; i++)
                {
                    Part(
                        "Spindle",
                        new Vector3(-1.78f + i * 3.56f / (spindles - 1), barH * 0.5f, 2f),
                        new Vector3(
                            kind == PieceKind.Fence ? 0.14f : 0.055f,
                            barH - 0.12f,
                            0.055f
                        )
                    );
                }
                // The obstacle covers the full 4 m length and the bar height, 0.16 m thick; with
                // carveOnlyStationary false it keeps carving even while the object moves.
                if (solid)
                {
                    var blocker = root.AddComponent<NavMeshObstacle>();
                    blocker.shape = NavMeshObstacleShape.Box;
                    blocker.center = new Vector3(0f, barH * 0.5f, 2f);
                    blocker.size = new Vector3(3.86f + 2 * 0.07f, barH, 0.16f);
                    blocker.carving = true;
                    blocker.carveOnlyStationary = false;
                }
                break;
            case PieceKind.GableWall:
            case PieceKind.SlopeWall:
                // The triangle of a gable or slope wall; solid copies get a mesh collider.
                var infill = new GameObject(
                    kind == PieceKind.GableWall ? "Gable wall" : "Slope wall"
                );
                infill.transform.SetParent(root.transform, false);
                infill.transform.localPosition = new Vector3(0f, 0f, 2f);
                Mesh infillMesh = InfillMesh(kind);
                infill.AddComponent<MeshFilter>().sharedMesh = infillMesh;
                infill.AddComponent<MeshRenderer>().sharedMaterial = material;
                if (solid)
                {
                    infill.AddComponent<MeshCollider>().sharedMesh = infillMesh;
                }
                break;
            case PieceKind.StairRailing:
                // A handrail and lower rail following the stair pitch, a post at each end and
                // balusters down to the treads.
                const float RailSlope = 3f / 4f; // rise 3 m over a 4 m run
                const float RailRise = 0.95f; // rail top 0.95 m above the tread surface
                // The length of each sloped rail box, measured along its own tilted axis.
                const float RailRun = 4.875f;

                // Top of the tread surface under a point along the run: 0.1875 at the -2 end (the
                // first tread) up to 3.1875 at +2, one tread above the upper floor.
                static float RailLine(float along) => 0.1875f + RailSlope * (along + 2f);
                // About -36.87°; under Unity's rotation a negative pitch about x lifts the +z end,
                // so the rails climb the same way as the stair.
                float railDrop =
                    -Mathf.Atan2(3f, 4f) * Mathf.Rad2Deg;

                // The lower post stands on the ground at z = -1.9; its height is RailLine(-1.9) +
                // 0.95 + 0.05 = 1.2625 m, so it rises just past the rail.
                Part(
                    "Stair post",
                    new Vector3(0f, (RailLine(-1.9f) + RailRise + 0.05f) * 0.5f, -1.9f),
                    new Vector3(0.12f, RailLine(-1.9f) + RailRise + 0.05f, 0.12f),
                    framing
                );
                // The upper post starts at the 3 m upper floor instead of the ground:
                // RailLine(1.9) + 1.0 = 4.1125, so it is 1.1125 m tall and centred at 3.556.
                Part(
                    "Stair post",
                    new Vector3(
                        0f,
                        (3f + RailLine(1.9f) + RailRise + 0.05f) * 0.5f,
                        1.9f
                    ),
                    new Vector3(
                        0.12f,
                        RailLine(1.9f) + RailRise + 0.05f - 3f,
                        0.12f
                    ),
                    framing
                );
                // Centred mid-run at RailLine(0) + 0.95 = 2.6375 m; the tilt that follows carries
                // it along the slope.
                Part(
                    "Stair handrail",
                    new Vector3(0f, RailLine(0f) + RailRise, 0f),
                    new Vector3(0.09f, 0.08f, RailRun),
                    framing
                );
                // Rotates the handrail just added, relying on AddBox having appended it as root's
                // last child.
                root.transform.GetChild(root.transform.childCount - 1).localRotation = Quaternion.Euler(
                    railDrop,
                    0f,
                    0f
                );
                // The lower rail follows the same line, 0.20 m above the tread surfaces, and is
                // tilted the same way.
                Part(
                    "Stair lower rail",
                    new Vector3(0f, RailLine(0f) + 0.20f, 0f),
                    new Vector3(0.06f, 0.06f, RailRun),
                    framing
                );
                root.transform.GetChild(root.transform.childCount - 1).localRotation = Quaternion.Euler(
                    railDrop,
                    0f,
                    0f
                );
                // 12 balusters, each reaching from the tread it stands over up to the rail.
                for (int i = 0; i < 12; i++)
                {
                    // Balusters run from -1.65 to 1.65 in 0.3 m steps.
                    float along = -1.65f + i * 0.3f;
                    // Top of the tread under this point: for along = -1.65, 0.35 / 0.25 = 1.4,
                    // floor 1, plus 1 gives tread 2, so baseY = 0.375.
                    float baseY = (Mathf.Floor((along + 2f) / 0.25f) + 1f) * 0.1875f;
                    // For along = -1.65 the top is 0.1875 + 0.2625 + 0.95 = 1.4, so that baluster
                    // is 1.025 m tall.
                    float topY = RailLine(along) + RailRise;
                    Part(
                        "Stair baluster",
                        new Vector3(0f, (baseY + topY) * 0.5f, along),
                        new Vector3(0.045f, topY - baseY, 0.045f)
                    );
                }
                break;
            case PieceKind.SupportColumn:
                // A 3 m column from the floor with 0.2 m thick base and capital blocks flush with
                // its bottom and top.
                Part(
                    "Column",
                    new Vector3(0f, 1.5f, 0f),
                    new Vector3(0.34f, 3f, 0.34f)
                );
                Part(
                    "Column base",
                    new Vector3(0f, 0.1f, 0f),
                    new Vector3(0.5f, 0.2f, 0.5f),
                    framing
                );
                Part(
                    "Column capital",
                    new Vector3(0f, 2.9f, 0f),
                    new Vector3(0.5f, 0.2f, 0.5f),
                    framing
                );
                // The obstacle matches the base footprint and full height; carveOnlyStationary is
                // left at Unity's default here.
                if (solid)
                {
                    var blocker = root.AddComponent<NavMeshObstacle>();
                    blocker.shape = NavMeshObstacleShape.Box;
                    blocker.center = new Vector3(0f, 1.5f, 0f);
                    blocker.size = new Vector3(0.5f, 3f, 0.5f);
                    blocker.carving = true;
                }
                break;
            case PieceKind.Doorway:
                // Two 1.1 m wall segments at ±1.35 cover 0.8 to 1.9 m on each side, leaving a 1.6
                // m opening that the lintel closes from 2.4 to 3.0 m.
                Part(
                    "Left wall",
                    new Vector3(-1.35f, 1.5f, 2f),
                    new Vector3(1.1f, 2.9f, 0.24f)
                );
                Part(
                    "Right wall",
                    new Vector3(1.35f, 1.5f, 2f),
                    new Vector3(1.1f, 2.9f, 0.24f)
                );
                Part(
                    "Lintel",
                    new Vector3(0f, 2.7f, 2f),
                    new Vector3(1.6f, 0.6f, 0.24f)
                );
                // The leaf hangs on a pivot at the jamb edge.
                var pivot = new GameObject("Door pivot").transform;
                // The pivot sits on the opening's -x edge at x = -0.8, so turning it about y
                // swings the whole leaf around that edge.
                pivot.SetParent(root.transform, false);
                pivot.localPosition = new Vector3(-0.8f, 0f, 2f);
                // Metal doors use the body material and every other style uses _timberTrim,
                // including styles that are not timber.
                Material leaf = style == BuildStyle.Metal ? material : _timberTrim!;
                // The leaf nearly fills the opening, with stiles and rails on both faces.
                Part(
                    "Door",
                    new Vector3(0.8f, 1.2f, 0f),
                    new Vector3(0.8f * 2f - 0.016f, 1.2f * 2f - 0.016f, 0.12f),
                    leaf,
                    pivot
                );
                // f picks the face (±0.075 in z, just outside the 0.12 m leaf) and u the side, so
                // the loops add two stiles and two rails to each face, eight pieces in all.
                for (int f = -1; f <= 1; f += 2)
                {
                    for (int u = -1; u <= 1; u += 2)
                    {
                        Part(
                            "Door stile",
                            new Vector3(0.8f + u * 0.745f, 1.2f, f * 0.075f),
                            new Vector3(0.08f, 1.2f * 2f - 0.016f, 0.04f),
                            leaf,
                            pivot
                        );
                        Part(
                            "Door rail",
                            new Vector3(0.8f, 1.2f + u * 1.14f, f * 0.075f),
                            new Vector3(0.8f * 2f - 0.016f, 0.1f, 0.04f),
                            leaf,
                            pivot
                        );
                    }
                }
                // A middle rail and a handle go on each face; the handle sits at x = 1.4, about
                // 0.19 m from the free edge, and always uses _trim.
                for (int f = -1; f <= 1; f += 2)
                {
                    Part(
                        "Door middle rail",
                        new Vector3(0.8f, 1.05f, f * 0.075f),
                        new Vector3(0.8f * 2f - 0.04f, 0.09f, 0.04f),
                        leaf,
                        pivot
                    );
                    Part(
                        "Handle",
                        new Vector3(1.4f, 1.05f, f * 0.085f),
                        new Vector3(0.14f, 0.06f, 0.09f),
                        _trim,
                        pivot
                    );
                }
                // Side jambs at ±0.817, 0.07 m thick, cover the opening's edges from 0.782 to
                // 0.852 m.
                for (int i = -1; i <= 1; i += 2)
                {
                    Part(
                        "Door jamb",
                        new Vector3(i * 0.817f, 1.2f, 2f),
                        new Vector3(0.07f, 1.2f * 2f, 0.32f),
                        leaf
                    );
                }
                // This thin strip and the next line the bottom (0 to 0.008) and top (2.392 to 2.4)
                // of the opening.
                Part(
                    "Door jamb",
                    new Vector3(0f, 0.004f, 2f),
                    new Vector3(0.8f * 2f, 0.008f, 0.16f),
                    leaf
                );
                Part(
                    "Door jamb",
                    new Vector3(0f, 2.396f, 2f),
                    new Vector3(0.8f * 2f, 0.008f, 0.16f),
                    leaf
                );
                Frame();
                break;
            case PieceKind.Window:
                // A sash set into a wall panel.
                Part(
                    "Left wall",
                    new Vector3(-1.35f, 1.5f, 2f),
                    new Vector3(1.1f, 2.9f, 0.24f)
                );
                Part(
                    "Right wall",
                    new Vector3(1.35f, 1.5f, 2f),
                    new Vector3(1.1f, 2.9f, 0.24f)
                );
                // The sill wall spans 0.05 to 1.1 m and the lintel 2.3 to 2.95 m, leaving a 1.6 m
                // by 1.2 m opening for the glass centred at 1.7.
                Part(
                    "Sill wall",
                    new Vector3(0f, 0.575f, 2f),
                    new Vector3(1.6f, 1.05f, 0.24f)
                );
                Part(
                    "Lintel",
                    new Vector3(0f, 2.625f, 2f),
                    new Vector3(1.6f, 0.65f, 0.24f)
                );
                Part(
                    "Glass",
                    new Vector3(0f, 1.7f, 2f),
                    new Vector3(1.6f, 1.2f, 0.04f),
                    _glass
                );
                // Per side, one vertical frame at x = ±0.8 and one horizontal frame at y = 1.1 or
                // 2.3, framing the glass edges.
                for (int i = -1; i <= 1; i += 2)
                {
                    Part(
                        "Window frame",
                        new Vector3(i * 0.8f, 1.7f, 2f),
                        new Vector3(0.07f, 1.3f, 0.28f),
                        framing
                    );
                    Part(
                        "Window frame",
                        new Vector3(0f, 1.7f + i * 0.6f, 2f),
                        new Vector3(1.65f, 0.07f, 0.28f),
                        framing
                    );
                }
                Frame();
                break;
            case PieceKind.LargeWindow:
                // A big sash, 2.9 m wide and 2.0 m tall above a low 0.55 m sill wall, with a
                // mullion down the middle.
                Part(
                    "Left wall",
                    new Vector3(-1.7f, 1.5f, 2f),
                    new Vector3(0.5f, 2.9f, 0.24f)
                );
                Part(
                    "Right wall",
                    new Vector3(1.7f, 1.5f, 2f),
                    new Vector3(0.5f, 2.9f, 0.24f)
                );
                // Side segments at ±1.7 leave a 2.9 m opening; the sill wall fills 0.05 to 0.6 m
                // and the lintel 2.6 to 2.95 m.
                Part(
                    "Sill wall",
                    new Vector3(0f, 0.325f, 2f),
                    new Vector3(2.9f, 0.55f, 0.24f)
                );
                Part(
                    "Lintel",
                    new Vector3(0f, 2.775f, 2f),
                    new Vector3(2.9f, 0.35f, 0.24f)
                );
                Part(
                    "Glass",
                    new Vector3(0f, 1.6f, 2f),
                    new Vector3(2.9f, 2f, 0.04f),
                    _glass
                );
                // Vertical frames at x = ±1.45 and horizontal ones at 1.6 ± 1, i.e. 0.6 and 2.6,
                // the glass edges.
                for (int i = -1; i <= 1; i += 2)
                {
                    Part(
                        "Window frame",
                        new Vector3(i * 1.45f, 1.6f, 2f),
                        new Vector3(0.08f, 2.1f, 0.28f),
                        framing
                    );
                    Part(
                        "Window frame",
                        new Vector3(0f, 1.6f + i, 2f),
                        new Vector3(2.98f, 0.08f, 0.28f),
                        framing
                    );
                }
                // The 0.05 m mullion down the middle of the glass.
                Part(
                    "Window frame",
                    new Vector3(0f, 1.6f, 2f),
                    new Vector3(0.05f, 2f, 0.22f),
                    framing
                );
                Frame();
                break;
            case PieceKind.DoubleDoor:
            case PieceKind.GarageDoor:
                // The double door opens 2.8 m by 2.4 m, the garage door 3.5 m by 2.6 m.
                float openW = kind == PieceKind.DoubleDoor ? 2.8f : 3.5f; // the opening between the jambs
                // Doors are 2.4 m or 2.6 m tall, and the lintel fills the rest of the 3 m height.
                float openH = kind == PieceKind.DoubleDoor ? 2.4f : 2.6f;
                // For the double door (3.9 - 2.8) / 2 = 0.55 m, for the garage door 0.2 m.
                float sideW = (3.9f - openW) * 0.5f; // each wall segment beside the opening
                // Both passes use the same part name; i = -1 and 1 mirror the segment and jamb to
                // each side, with jambs 0.017 m outside the opening edge.
                for (int i = -1; i <= 1; i += 2)
                {
                    Part(
                        "Left wall",
                        new Vector3(i * (openW * 0.5f + sideW * 0.5f), 1.5f, 2f),
                        new Vector3(sideW, 2.9f, 0.24f)
                    );
                    Part(
                        "Door jamb",
                        new Vector3(i * (openW * 0.5f + 0.017f), openH * 0.5f, 2f),
                        new Vector3(0.07f, openH, 0.32f),
                        framing
                    );
                }
                // Spans from openH to 3 m, for example 2.4 to 3.0 m (0.6 m tall) for the double
                // door.
                Part(
                    "Lintel",
                    new Vector3(0f, (openH + 3f) * 0.5f, 2f),
                    new Vector3(openW, 3f - openH, 0.24f)
                );
                // A 0.01 m head jamb just under the lintel, across the full opening.
                Part(
                    "Door jamb",
                    new Vector3(0f, openH - 0.005f, 2f),
                    new Vector3(openW, 0.01f, 0.32f),
                    framing
                );
                var doorPivot = new GameObject("Door pivot").transform;
                doorPivot.SetParent(root.transform, false);
                if (kind == PieceKind.GarageDoor)
                {
                    // One panel hung on a pivot at the head jamb, ribbed on its -z face,
                    // with a low pull handle.
                    doorPivot.localPosition = new Vector3(0f, openH, 2f);
                    Part(
                        "Door",
                        new Vector3(0f, -openH * 0.5f, 0f),
                        new Vector3(openW - 0.018f, openH - 0.018f, 0.12f),
                        _trim,
                        doorPivot
                    );
                    // Eight ribs at evenly spaced heights, (i + 0.5) / 8 of the door height
                    // measured up from its bottom, 0.04 m shorter than the opening.
                    for (int i = 0; i < 8; i++) // ribs across the panel
                    {
                        Part(
                            "Door rail",
                            new Vector3(0f, ((i + 0.5f) * openH / 8f) - openH, -0.075f),
                            new Vector3(openW - 40f / 1000f, 0.035f, 0.035f),
                            framing,
                            doorPivot
                        );
                    }
                    // The handle sits 0.35 m above the panel's bottom edge, on the same face as
                    // the ribs.
                    Part(
                        "Handle",
                        new Vector3(0f, (0.35f) - openH, -0.09f),
                        new Vector3(0.4f, 0.045f, 0.06f),
                        framing,
                        doorPivot
                    );
                }
                else
                {
                    // Two leaves, the left one on a pivot at the left jamb.
                    doorPivot.localPosition = new Vector3(-openW * 0.5f, 0f, 2f);
                    Part(
                        "Door",
                        new Vector3(openW * 0.25f, openH * 0.5f, 0f),
                        new Vector3(openW * 0.5f - 0.018f, openH - 0.018f, 0.12f),
                        framing,
                        doorPivot
                    );
                    // The handle sits 0.17 m in from the meeting edge, at 1.05 m, on the -z face.
                    Part(
                        "Handle",
                        new Vector3(openW * 0.5f - 0.17f, 1.05f, -0.09f),
                        new Vector3(0.14f, 0.06f, 0.09f),
                        _trim,
                        doorPivot
                    );
                    // A stile along the meeting edge of the leaves.
                    Part(
                        "Door stile",
                        new Vector3(openW * 0.5f, openH * 0.5f, -0.065f),
                        new Vector3(0.035f, openH - 0.018f, 0.055f),
                        framing,
                        doorPivot
                    );
                    // The right leaf hangs on its own pivot at the right jamb.
                    var rightPivot = new GameObject("Right door pivot").transform;
                    rightPivot.SetParent(root.transform, false);
                    rightPivot.localPosition = new Vector3(openW * 0.5f, 0f, 2f);
                    Part(
                        "Door",
                        new Vector3(-openW * 0.25f, openH * 0.5f, 0f),
                        new Vector3(openW * 0.5f - 0.018f, openH - 0.018f, 0.12f),
                        framing,
                        rightPivot
                    );
                    Part(
                        "Handle",
                        new Vector3(-openW * 0.5f + 0.17f, 1.05f, -0.09f),
                        new Vector3(0.14f, 0.06f, 0.09f),
                        _trim,
                        rightPivot
                    );
                }
                Frame();
                break;
            case PieceKind.LightSwitch:
                // A switch plate with a dark rocker on the wall face.
                Part(
                    "Switch plate",
                    new Vector3(0f, 1.2f, 1.83f),
                    new Vector3(0.15f, 0.24f, 0.045f),
                    _trim
                );
                Part(
                    "Rocker",
                    new Vector3(0f, 1.2f, 1.799f),
                    new Vector3(0.055f, 0.12f, 0.025f),
                    framing
                );
                break;
            case PieceKind.Driveway:
                // A driveway slab from its own mesh; solid copies get a mesh collider.
                var drive = new GameObject("Driveway");
                drive.transform.SetParent(root.transform, false);
                // Unlike the ramp's shared mesh, a new driveway mesh is built from depth on every
                // call and shared only between this piece's filter and collider.
                Mesh driveMesh = DrivewayMesh(depth);
                drive.AddComponent<MeshFilter>().sharedMesh = driveMesh;
                drive.AddComponent<MeshRenderer>().sharedMaterial = material;
                if (solid)
                {
                    drive.AddComponent<MeshCollider>().sharedMesh = driveMesh;
                }
                break;
            case PieceKind.Ramp:
                // A ramp built from the shared ramp mesh.
                var ramp = new GameObject("Ramp");
                ramp.transform.SetParent(root.transform, false);
                ramp.AddComponent<MeshFilter>().sharedMesh = _rampMesh;
                ramp.AddComponent<MeshRenderer>().sharedMaterial = material;
                if (solid)
                {
                    ramp.AddComponent<MeshCollider>().sharedMesh = _rampMesh;
                }
                break;
            case PieceKind.Stairs:
            case PieceKind.NarrowStairs:
                // 16 treads rising the full 3 m, 0.1875 m each.
                int steps = 16;
                for (int i = 0; i < steps; i++)
                {
                    float top = (i + 1) * 3f / steps;
                    Part(
                        "Stair " + (i + 1),
                        new Vector3(0f, (top - 0.18f) / 2f, -2f + (i + 0.5f) * 4f / steps),
                        new Vector3(
                            kind == PieceKind.NarrowStairs ? 2f : 4f,
                            top + 0.18f,
                            0.25f
                        ),
                        material
                    );
                }
                break;
            case PieceKind.Roof:
            case PieceKind.RoofRidge:
            case PieceKind.RoofGable:
                // Two slopes under a ridge cap; a plain roof closes both ends with gables, a gable
                // roof only its +z end, a ridge piece neither.
                float slope = Mathf.Atan2(1.25f, 2f) * Mathf.Rad2Deg;
                for (int i = -1; i <= 1; i += 2)
                {
                    // Each slope is centred at x = ±1 halfway up; tilting by -i × slope raises its
                    // inner end, so both meet at the ridge.
                    Part(
                        "Roof slope",
                        new Vector3(i * 1f, 0.625f, 0f),
                        new Vector3(2.35f, 0.18f, 4f),
                        _roof
                    );
                    root.transform.GetChild(root.transform.childCount - 1).localRotation =
                        Quaternion.Euler(0f, 0f, -i * slope);
                }
                // The ridge cap sits at 1.28 m along z, just above the 1.25 m peak.
                Part(
                    "Ridge cap",
                    new Vector3(0f, 1.28f, 0f),
                    new Vector3(0.18f, 0.12f, 4f),
                    _trim
                );
                for (int i = -1; i <= 1; i += 2)
                {
                    // A ridge piece leaves the loop at once, so it gets no gables.
                    if (kind == PieceKind.RoofRidge)
                    {
                        break;
                    }
                    if (kind == PieceKind.RoofGable && i == -1)
                    {
                        continue; // a gable roof leaves its -z end open
                    }
                    // Gables sit at z = ±2 and share the one _gableMesh; solid copies reuse it for
                    // the collider.
                    var gable = new GameObject("Gable");
                    gable.transform.SetParent(root.transform, false);
                    gable.transform.localPosition = new Vector3(0f, 0f, i * 2f);
                    gable.AddComponent<MeshFilter>().sharedMesh = _gableMesh;
                    gable.AddComponent<MeshRenderer>().sharedMaterial = material;
                    if (solid)
                    {
                        gable.AddComponent<MeshCollider>().sharedMesh = _gableMesh;
                    }
                }
                break;
            case PieceKind.FlatRoof:
                // A flat roof slab.
                Part(
                    "Flat roof",
                    new Vector3(0f, 0.02f, 0f),
                    new Vector3(4f, 0.18f, 4f),
                    _roof
                );
                break;
            case PieceKind.SlopedRoof:
                // A single slope over the piece - the low edge at the -z eave, rising 1.25 m over
                // the 4 m run.
                Part(
                    "Single roof slope",
                    new Vector3(0f, 0.625f, 0f),
                    new Vector3(4f, 0.18f, Mathf.Sqrt(4f * 4f + 1.25f * 1.25f)),
                    _roof
                );
                root.transform.GetChild(root.transform.childCount - 1).localRotation = Quaternion.Euler(
                    -Mathf.Atan2(1.25f, 4f) * Mathf.Rad2Deg,
                    0f,
                    0f
                );
                break;
            case PieceKind.HipRoof:
                var hip = new GameObject("Hip roof");
                hip.transform.SetParent(root.transform, false);
                // A new hip mesh is built on each call; the roof material is used whatever the
                // style.
                Mesh hipMesh = HipMesh();
                hip.AddComponent<MeshFilter>().sharedMesh = hipMesh;
                hip.AddComponent<MeshRenderer>().sharedMaterial = _roof;
                if (solid)
                {
                    hip.AddComponent<MeshCollider>().sharedMesh = hipMesh;
                }
                break;
        }

        // Only reached while design is still true, i.e. for solid copies of designed kinds.
        if (design)
        {
            // Designed pieces hide their plain parts and take the detailed design instead.
            MeshRenderer[] parts = root.GetComponentsInChildren<MeshRenderer>(
                true
            );

            foreach (MeshRenderer p in parts)
            {
                p.enabled = false;
            }

            // A missing variant is taken as WallVariant.Plain; the same depth the plain parts used
            // is passed on.
            if (
                !AddDesign(
                    root,
                    kind,
                    style,
                    variant ?? WallVariant.Plain,
                    depth
                )
            )
            {
                // No design could be built - the plain parts show again.
                foreach (MeshRenderer p in parts)
                {
                    p.enabled = true;
                }

                // Clearing the flag lets the failed piece fall through to the plain body step
                // below.
                design = false;
            }
        }

        // Delivery spots and garden patches never get a combined body; GardenPatch has no case
        // above, so its root reaches here empty.
        if (
            !design && solid && kind != PieceKind.DeliverySpot
            && kind != PieceKind.GardenPatch
        )
        {
            // The check uses a fresh Piece carrying only this kind, so only the kind decides it.
            if (
                !Rules.IsGroundSupport(new Piece { Kind = kind })
            )
            {
                // Runs only for solid, undesigned pieces that are not ground support.
                CombineBody(root, kind, style);
            }
        }
        return root;
    }


    /// <summary>
    /// Adds a carving navigation obstacle in the space under a foundation, a stair or a run of
    /// entrance steps; other kinds and spans too low to matter get none.
    /// </summary>
    private static void TownWalkingBlock(GameObject root, PieceKind kind, float depth)
    {
        // Any span under 0.4 m gets no block at all.
        const float Entry = 0.4f; // the lowest gap worth blocking
        // The top and bottom of the blocked band:
        float bandTop,
            bandBottom;
        // x0 and x1 bound the block along the piece's z axis, while reach is half its width along
        // x.
        float x0 = -1.85f,
            x1 = 1.85f; // 3.7 m along the piece
        float reach = 1.85f; // half the width across the piece
        switch (kind)
        {
            case PieceKind.Foundation:
                // A foundation needs depth of at least 0.48 m; the block then runs from -0.3 down
                // to 0.5 m below the footing, so depth 1 gives -0.3 to -1.5.
                if (depth - 0.08f < Entry)
                {
                    return;
                }

                bandTop = -0.3f;
                bandBottom = -depth - 0.5f;
                break;
            case PieceKind.Stairs:
            case PieceKind.NarrowStairs:
                // The stair band is fixed at -0.15 to -1 m, 3.3 m long, and 1.3 m wide for narrow
                // stairs or 3.3 m for full ones.
                bandTop = -0.15f;
                bandBottom = -1f;
                x0 = -1.65f;
                x1 = 1.65f;
                reach = kind == PieceKind.NarrowStairs ? 0.65f : 1.65f;
                break;
            case PieceKind.EntranceSteps:
                // Starts at the first tread that stands high enough.
                int treads = Math.Max(2, (int)Math.Ceiling(depth / 0.1875f));
                // The height each tread adds, matching the entrance step layout in Create.
                float thickness = depth / treads;
                // The first tread whose top stands at least 0.4 m above the footing bottom; the
                // small 1e-3 keeps a ratio that lands on a whole number from rounding up. With
                // depth 1: 6 treads, 0.4 / 0.1667 = 2.4, so first = 2.
                int first = (int)Math.Ceiling(Entry / thickness - 1e-3f) - 1;
                // This happens when depth is under 0.4 m: depth 0.3 gives 2 treads of 0.15, and
                // first = 2.
                if (first >= treads)
                {
                    return; // no tread stands high enough
                }

                // The block starts 0.3 m past the front of that tread: for depth 1, -2 + 1.333 +
                // 0.3 ≈ -0.367, giving a 2.217 m span.
                x0 = -2f + first * 4f / treads + 0.3f;
                x1 = 1.85f;
                reach = 0.9f;
                // The band runs from 0.1 m above the footing bottom down to 0.5 m below it.
                bandTop = -depth + 0.1f;
                bandBottom = -depth - 0.5f;
                if (x0 >= x1 - 0.1f)
                {
                    return; // too short a span to block
                }

                break;
            default:
                return;
        }

        // The block is a child named TownBlockName, centred in the band; the z centre and length
        // come from x0 and x1.
        var block = new GameObject(TownBlockName);
        block.transform.SetParent(root.transform, false);
        block.transform.localPosition = new Vector3(
            0f,
            (bandTop + bandBottom) * 0.5f,
            (x0 + x1) * 0.5f
        );
        var blocker = block.AddComponent<NavMeshObstacle>();

        blocker.shape = NavMeshObstacleShape.Box;
        blocker.center = Vector3.zero;
        // The box is 2 × reach wide, as tall as the band and x1 - x0 long, for example 3.7 m by
        // 1.2 m by 3.7 m for a 1 m foundation.
        blocker.size = new Vector3(reach * 2f, bandTop - bandBottom, x1 - x0);
        blocker.carving = true;
        // Unlike the railing obstacle, this one carves only while stationary.
        blocker.carveOnlyStationary = true;
    }

}
