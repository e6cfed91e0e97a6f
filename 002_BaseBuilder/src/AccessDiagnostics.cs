/*
 * Checks one anchor's pieces for reachability problems and returns them as messages tied to piece
 * ids. It flags missing doors, blocked doorways, and door automation that is off while the
 * property has employees. It also flags a raised foundation with no entrance, and buildable items
 * that the navmesh cannot reach from the first door. Delivery spots on the same property that fail
 * their placement check are reported too.
 */
using Il2CppScheduleOne.PlayerScripts;

using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace BaseBuilder;

/// <summary>One actionable problem and the piece it concerns.</summary>
internal sealed record AccessIssue(string Message, string PieceId);

/// <summary>Read-only reachability diagnostics. Diagnoses; never changes doors or colliders.</summary>
static class AccessDiagnostics
{
    internal static List<AccessIssue> Scan(BuilderMod mod, Anchor anchor)
    {
        var result = new List<AccessIssue>();
        var property = mod.CustomBases?.Properties.GetValueOrDefault(anchor.Id);
        Piece[] everything = mod.State.Pieces.Where(p => p.AnchorId == anchor.Id).ToArray();
        Piece[] doors = everything.Where(Rules.IsDoor).ToArray();
        if (!doors.Any()) result.Add(new("No entrance door has been placed.", everything.First().Id));
        foreach (Piece door in doors)
        {
            (float x, float y, float z) = Rules.Position(anchor, door);
            Quaternion turn = Quaternion.Euler(0f, (anchor.Rotation + door.Rotation) * 90f, 0f);
            // The probe box sits 1.2 up and 2 forward in the door's turned frame, with
            // half-extents 0.65, 1.1 and 0.65, so it covers a 1.3 by 2.2 space in front of the
            // doorway. Trigger colliders are skipped, as are layer 2 (Ignore Raycast), colliders
            // that resolve to the door itself and anything under the local player.
            if (Physics.OverlapBox(new Vector3(x, y, z) + turn * new Vector3(0f, 1.2f, 2f), new Vector3(.65f, 1.1f, .65f), turn, ~0, QueryTriggerInteraction.Ignore)
                .Any(c => c != null && c.gameObject.layer != 2 && mod.Renderer?.Hit(c)?.Data.Id != door.Id && !c.transform.IsChildOf(Player.Local.transform)))
                result.Add(new("Doorway obstructed by equipment or another object.", door.Id));
            // When there is no property the lifted comparison yields false, so the automation
            // warning needs a known property with employees.
            if (!door.AutoDoor && property?.Employees.Count > 0)
                result.Add(new("Worker door automation is off.", door.Id));
        }
        // A foundation taller than 0.55 counts as raised and needs some piece that
        // Rules.IsEntrance accepts.
        if (everything.Any(p => p.Kind == PieceKind.Foundation && p.FoundationHeight > .55f)
            && !everything.Any(Rules.IsEntrance))
            result.Add(new("Raised base has no entrance steps.", everything.First(p => p.Kind == PieceKind.Foundation).Id));
        Piece goal = everything.FirstOrDefault(Rules.IsDoor);
        if (property != null && goal != null)
        {
            (float x, float y, float z) = Rules.Position(anchor, goal);
            // Paths start from the navmesh point within 1 unit of a spot 0.1 above the first door.
            // If no such point exists, no item paths are checked.
            if (NavMesh.SamplePosition(new Vector3(x, y + .1f, z), out var start, 1f, NavMesh.AllAreas))
                foreach (var item in property.BuildableItems)
                {
                    if (item == null) continue;
                    var path = new NavMeshPath();
                    if (!NavMesh.SamplePosition(item.transform.position, out var end, 1.5f, NavMesh.AllAreas)
                        || !NavMesh.CalculatePath(start.position, end.position, NavMesh.AllAreas, path)
                        || path.status != NavMeshPathStatus.PathComplete)
                        result.Add(new("Check worker access to " + item.name + ".", goal.Id));
                    // The cap counts every issue gathered so far, not just path issues, so earlier
                    // problems shorten the item loop.
                    if (result.Count >= 16) break;
                }
        }
        // Delivery spots are gathered from every anchor sharing this property code, not just this
        // anchor. Spots that Deliveries reports busy are skipped.
        foreach (Piece spot in mod.State.Pieces.Where(p => p.Kind == PieceKind.DeliverySpot && mod.State.Anchors.First(a => a.Id == p.AnchorId).PropertyCode == anchor.PropertyCode))
            if (!DeliverySpots.CheckPlacement(mod.State.Anchors.First(a => a.Id == spot.AnchorId), spot, Player.Local, mod.Renderer, out string reason)
                && !(mod.Deliveries?.IsBusy(spot.Id) ?? false))
                result.Add(new("Delivery approach: " + reason, spot.Id));
        return result;
    }
}
