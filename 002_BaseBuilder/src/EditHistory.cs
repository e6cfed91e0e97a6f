namespace BaseBuilder;

// ---------------------------------------------------------------------------
// Edit HISTORY — the per-player undo stacks and the fingerprints that
// keep them honest.
// ---------------------------------------------------------------------------
//
// An edit is undone by re-applying a restore request that puts back the
// pieces (and their anchors) as they were before the edit.
//
// * Fingerprint — a content hash of the pieces an edit touched, taken the
//   moment after it applied, so the live world can be checked against it
//   before the restore is used.
// ---------------------------------------------------------------------------

public sealed class EditHistory
{
    private readonly Dictionary<string, Stack<BuildRequest>> _undo = new();
    /// <summary>
    /// Ids are sorted first so the same set of pieces hashes the same whatever order it is given
    /// in; an id with no live piece contributes a null entry rather than being dropped.
    /// </summary>
    public static string Fingerprint(World world, IEnumerable<string> ids)
    {
        var picked = ids.OrderBy(x => x)
            .Select(id => world.Pieces.FirstOrDefault(p => p.Id == id))
            .ToList();
        return Codec.Hash(Codec.Encode(picked));
    }

    // Record only changed ids and only those touched by this apply. The
    // restore ids are an exact inverse of the pre-state; empty patches are
    // ignored.
    public void Record(string player, World before, World after)
    {
        // An id counts as changed when it was added, removed or re-encoded differently, so the
        // union covers both sides.
        var changed = before.Pieces.Select(p => p.Id)
            .Union(after.Pieces.Select(p => p.Id))
            .Where(id => Codec.Encode(before.Pieces.FirstOrDefault(p => p.Id == id)) != Codec.Encode(after.Pieces.FirstOrDefault(p => p.Id == id)))
            .ToList();
        // Empty edits are not recorded; an edit that only adds pieces may touch up to 512 ids, any
        // other up to 64, and larger edits get no undo entry.
        if (changed.Count == 0 || changed.Count > (changed.All(id => !before.Pieces.Any(p => p.Id == id)) ? 512 : 64)) return;
        // The restore removes every changed id, then puts back only the pieces that existed
        // before, so pieces the edit added disappear on undo.
        var restore = new BuildRequest
        {
            Action = "restore",
            PlayerCode = player,
            RemoveTargets = changed,
            Expected = Fingerprint(after, changed),
            Pieces = before.Pieces.Where(p => changed.Contains(p.Id)).Select(p => p.Copy()).ToList(),
            RestoreAnchors = before.Anchors.Where(a => before.Pieces.Any(p => changed.Contains(p.Id) && p.AnchorId == a.Id)).Select(a => a.Copy()).ToList(),
        };
        if (!_undo.TryGetValue(player, out var s)) _undo[player] = s = new();

        // The stack holds at most 32 entries: the newest 31 are kept, reversed so they are pushed
        // back oldest first, and the oldest entry is dropped.
        if (s.Count >= 32)
        {
            var bounded = s.Take(31).Reverse().ToArray();
            s.Clear();
            foreach (var item in bounded) s.Push(item);
        }
        s.Push(restore);
    }
    // Copy through an immutable payload boundary; never let callers mutate the
    // stored request.
    public BuildRequest? Peek(string player) => _undo.TryGetValue(player, out var s) && s.Count > 0 ? Codec.Decode<BuildRequest>(Codec.Encode(s.Peek()), Codec.MaxBytes) : null;
    public void Pop(string player) { if (_undo.TryGetValue(player, out var s) && s.Count > 0) s.Pop(); }
    public void Clear() => _undo.Clear();
}
