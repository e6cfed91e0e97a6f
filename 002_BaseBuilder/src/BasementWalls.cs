/*
 * Apply builds a key from the basement decks, the full-wall slots and the anchor transforms, and
 * returns early while that key and the built walls are unchanged. Otherwise Clear destroys the old
 * root, and every wall is rebuilt as a child of one new root. The scaled cube meshes are cached
 * per size in a static dictionary that Clear leaves intact, so rebuilds reuse them. Count tallies
 * the wall objects made since the last Clear, and Is tests colliders against the current root.
 */
using Il2CppScheduleOne;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.EntityFramework;
using MelonLoader;
using HarmonyLib;
using Il2CppInterop.Runtime;
using System.Linq;
using UnityEngine.Events;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Runtime;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using Random = UnityEngine.Random;
using System.Collections.Generic;

namespace BaseBuilder;

/// <summary>
/// Plain basement retaining walls around the lowest-deck (level -1) pieces. The whole ring is
/// rebuilt whenever those decks, the full walls covering their edges or their anchors change.
/// The walls are full-height, Concrete, drawn from shared per-size meshes and carry box colliders.
/// Free-placed decks are ignored.
///
/// Geometry is in local anchor space and rotated about the anchor's Y turn, so the walls turn with
/// the base rather than fitting one orientation. Edges that already hold a full wall are left open.
/// </summary>
static class BasementWalls
{
    /// <summary>
    /// Besides the wall thickness, this also sets how far each wall's bottom sits below its deck.
    /// </summary>
    private const float Thick = 0.2f;
    private static GameObject _root;
    /// <summary>
    /// Holds the key of the last rebuild. Clear resets it to empty so the next Apply always
    /// rebuilds.
    /// </summary>
    private static string _key = "";
    /// <summary>
    /// Keyed by the exact size vector. Entries outlive Clear and are reused on later rebuilds.
    /// </summary>
    private static readonly Dictionary<Vector3, Mesh> Meshes = new();

    internal static int Count { get; private set; }

    /// <summary>True when the collider belongs to one of the retaining walls.</summary>
    internal static bool Is(Collider collider) => collider != null && _root != null
        && collider.transform.IsChildOf(_root.transform);

    internal static void Apply(World world)
    {
        BuildRenderer r = BuilderMod.Instance?.Renderer;
        if (r == null) return;

        var basement = world.Pieces.Where(p => Rules.IsDeck(p) && p.Level == Rules.BasementLevel && !p.FreePlaced).ToList();
        Dictionary<string, Anchor> anchors = world.Anchors.ToDictionary(a => a.Id, a => a);
        HashSet<string> covered = new(world.Pieces.Where(p => p.Level == Rules.BasementLevel && Rules.IsFullWall(p)).Select(Rules.Slot));
        // A deck d1 at X 2, Z 3, OffsetY 0 contributes "d1:2,3,0". The three sections are the
        // decks, the ordinal-sorted covered slots and the anchor transforms (the raw id when an
        // anchor is missing). Deck order follows world.Pieces, so reordering alone forces a
        // rebuild.
        string key = string.Join(";", basement.Select(p => $"{p.Id}:{p.X},{p.Z},{p.OffsetY}"))
            + "|" + string.Join(";", covered.OrderBy(s => s, StringComparer.Ordinal))
            + "|" + string.Join(";", basement.Select(p => p.AnchorId).Distinct()
                .Select(id => anchors.TryGetValue(id, out var a) ? $"{a.X},{a.Y},{a.Z},{a.Rotation}" : id));

        // With no basement decks no root is expected, so an unchanged key skips the rebuild even
        // though _root is null.
        if (key == _key && (_root != null || basement.Count == 0)) return;

        Clear();
        // The key is stored before the empty check, so a world with no basement decks is not
        // cleared again on every call.
        _key = key;
        if (basement.Count == 0) return;

        Material material = r.Design(WallMat.Body, BuildStyle.Concrete);
        _root = new GameObject("BaseBuilder basement retaining walls");

        foreach (IGrouping<string, Piece> group in basement.GroupBy(p => p.AnchorId))
        {
            if (!anchors.TryGetValue(group.Key, out Anchor a)) continue;
            // Tiles are per anchor, so decks under different anchors never hide each other's
            // edges.
            HashSet<(int x, int z)> tiles = new(group.Select(p => (p.X, p.Z)));
            Quaternion turn = Quaternion.Euler(0f, a.Rotation * 90f, 0f);
            foreach (Piece p in group)
            {
                (float x, float y, float z) = Rules.LocalPosition(p);
                float bottom = y - Thick;
                float height = 3.2f;
                // A tile edge lies 2.0 from the centre, so a 0.2-thick wall centred at 2.1 spans
                // 2.0 to 2.2, just outside the deck. For a deck at y 0, the bottom is -0.2 and the
                // centre is 1.4.
                float half = 2.1f;
                for (int facing = 0; facing < 4; facing++)
                {
                    if (!Open(facing)) continue;
                    (int dx, int dz) = Rules.Forward(facing);
                    Box("Retaining wall", x + dx * half, z + dz * half,
                        dx != 0 ? new Vector3(Thick, height, 4f) : new Vector3(4f, height, Thick));
                    // Pairing each facing only with the next one, wrapping 3 to 0, visits each
                    // pair of adjacent edges once, so every outer corner gets at most one post.
                    int side = (facing + 1) & 3;
                    (int sx, int sz) = Rules.Forward(side);
                    // A post is skipped when the diagonal tile holds a deck, because that corner
                    // is not exposed.
                    if (!Open(side) || tiles.Contains((p.X + dx + sx, p.Z + dz + sz))) continue;
                    Box("Retaining wall corner", x + (dx + sx) * half, z + (dz + sz) * half,
                        new Vector3(Thick, height, Thick));
                }

                // An edge is open when no same-anchor deck borders it and no full wall holds that
                // slot. The probe Wall piece exists only to produce the matching Rules.Slot key.
                bool Open(int r)
                {
                    (int dx, int dz) = Rules.Forward(r);
                    return !tiles.Contains((p.X + dx, p.Z + dz)) && !covered.Contains(Rules.Slot(new Piece
                    {
                        AnchorId = p.AnchorId, Kind = PieceKind.Wall, X = p.X, Z = p.Z, Level = p.Level, Rotation = r
                    }));
                }

                void Box(string name, float ox, float oz, Vector3 size)
                {
                    (float rx, float rz) = Rules.Rotate(ox, oz, a.Rotation);
                    var w = new GameObject(name);
                    w.transform.SetParent(_root.transform, false);
                    w.transform.SetPositionAndRotation(new Vector3(a.X + rx, a.Y + bottom + height / 2f, a.Z + rz), turn);
                    // The type name is needed because the local Box function hides the static mesh
                    // helper.
                    w.AddComponent<MeshFilter>().sharedMesh = BasementWalls.Box(size);
                    w.AddComponent<MeshRenderer>().sharedMaterial = material;
                    w.AddComponent<BoxCollider>().size = size;
                    Count++;
                }
            }
        }
    }

    private static Mesh Box(Vector3 size)
    {
        // A cached mesh that Unity has destroyed compares equal to null and is rebuilt.
        if (Meshes.TryGetValue(size, out Mesh mesh) && mesh != null) return mesh;
        var source = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // The built-in cube mesh is copied, so scaling never alters the shared primitive. The
        // temporary cube is then destroyed.
        Mesh template = UnityEngine.Object.Instantiate(source.GetComponent<MeshFilter>().sharedMesh);
        UnityEngine.Object.Destroy(source);
        mesh = template;
        mesh.name = "BaseBuilder retaining wall " + size;
        // Only the static dictionary references these meshes, so this flag keeps them alive
        // through unused-asset unloads.
        mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
        var vertices = mesh.vertices;
        var normals = mesh.normals;
        UnityEngine.Vector2[] uv = new Vector2[vertices.Length];
        UnityEngine.Vector3[] scaled = new Vector3[vertices.Length];
        for (int i = 0; i < vertices.Length; i++)
        {
            // The cube's vertices lie at ±0.5, so scaling yields a box of exactly size, centred on
            // the object.
            Vector3 v = Vector3.Scale(vertices[i], size);
            Vector3 n = normals[i];
            scaled[i] = v;
            // Each vertex is projected onto the plane its face normal picks, in world units
            // halved, so the texture repeats every 2 units. A 4-long wall shows two repeats.
            uv[i] = Math.Abs(n.y) > 0.5f ? new Vector2(v.x, v.z) / 2f : Math.Abs(n.x) > 0.5f ? new Vector2(v.z, v.y) / 2f : new Vector2(v.x, v.y) / 2f;
        }
        mesh.vertices = scaled;
        mesh.uv = uv;
        mesh.RecalculateBounds();
        mesh.RecalculateTangents();
        Meshes[size] = mesh;
        return mesh;
    }

    internal static void Clear()
    {
        // Destroying the root removes every child wall with it.
        if (_root != null) UnityEngine.Object.Destroy(_root);
        _root = null;
        _key = "";
        Count = 0;
    }
}
