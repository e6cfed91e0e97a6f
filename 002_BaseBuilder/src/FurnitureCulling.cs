using Il2CppScheduleOne.EntityFramework;
using UnityEngine;

namespace BaseBuilder;

/// <summary>
///     Makes a piece of our furniture drop out in the distance by giving it an LOD group with a single level: below
///     a small fraction of the screen the engine hides the piece.
/// </summary>
internal static class FurnitureCulling
{
    /// <summary>The fraction of the screen's height below which a piece is hidden.</summary>
    internal const float SmallestOnScreen = 0.01f;

    /// <summary>
    /// Keyed by the native object pointer; the count of renderers lets Fit notice when a piece
    /// gains or loses renderers.
    /// </summary>
    private static readonly Dictionary<nint, (LODGroup Group, int Renderers)> Groups = new();
    private static readonly List<BuildableItem> Queue = new();
    private static readonly List<nint> Gone = new();
    private static int _index, _revision = -1, _fresh;
    private static float _next;

    /// <summary>How many pieces are being managed.</summary>
    internal static int Count => Groups.Count;

    /// <summary>Manages a few more pieces a frame.</summary>
    internal static void Tick()
    {
        // A new revision restarts the queue from the current item list and drops entries whose LOD
        // group Unity has destroyed.
        if (LiveFurnishings.Revision != _revision)
        {
            _revision = LiveFurnishings.Revision;
            Queue.Clear();
            Queue.AddRange(LiveFurnishings.Items);
            _index = 0;
            // Every item in a new list counts as fresh, so it is visited four per frame without
            // waiting.
            _fresh = Queue.Count;
            Gone.Clear();
            foreach (var each in Groups)
            {
                if (each.Value.Group == null)
                {
                    Gone.Add(each.Key);
                }
            }

            foreach (var key in Gone)
            {
                Groups.Remove(key);
            }
        }

        if (Queue.Count == 0)
        {
            return;
        }

        // Once the fresh pass is done, only one item every half second is rechecked, cycling
        // through the queue.
        if (_fresh <= 0)
        {
            if (Time.realtimeSinceStartup < _next)
            {
                return;
            }

            _next = Time.realtimeSinceStartup + 0.5f;
        }

        // A piece costs a new LODGroup the first time it is seen, so catch a whole base up in a burst the first time
        // through and then just keep an eye on whatever turns up on the base later.
        for (var ticket = 0; ticket < (_fresh > 0 ? 4 : 1); ticket++)
        {
            if (_index >= Queue.Count)
            {
                _index = 0;
            }

            var item = Queue[_index++];
            if (_fresh > 0)
            {
                _fresh--;
            }
            if (item != null && !item.IsDestroyed && item.Initialized && Ours(item))
            {
                Fit(item);
            }
        }
    }

    /// <summary>Puts a piece under an LOD group that hides it below <see cref="SmallestOnScreen"/>.</summary>
    private static void Fit(BuildableItem item)
    {
        var renderers = (from each in item.GetComponentsInChildren<Renderer>(true)
            where each != null && (each.TryCast<MeshRenderer>() != null || each.TryCast<SkinnedMeshRenderer>() != null)
            select each).ToArray();
        Groups.TryGetValue(item.Pointer, out var held);
        // Unchanged renderer count means the existing group still covers the piece.
        if (held.Group != null && held.Renderers == renderers.Length)
        {
            return;
        }
        var group = held.Group;
        if (group == null)
        {
            // A piece with an enabled LOD group of its own is left alone so the two groups do not
            // compete.
            if (renderers.Length == 0 || item.GetComponentsInChildren<LODGroup>(true).Any(g => g != null && g.enabled))
            {
                return;
            }
            group = item.gameObject.AddComponent<LODGroup>();
            // No fading, so a piece simply vanishes at the threshold.
            group.fadeMode = LODFadeMode.None;
        }
        group.SetLODs(new[] { new LOD { screenRelativeTransitionHeight = SmallestOnScreen, renderers = new(renderers) } });
        group.RecalculateBounds();
        Groups[item.Pointer] = (group, renderers.Length);
    }

    /// <summary>Whether a piece is one this mod put there.</summary>
    private static bool Ours(BuildableItem item)
    {
        return (item.ItemInstance?.ID ?? "").StartsWith("bb_decor_", StringComparison.Ordinal)
            || (item.ParentProperty != null && CustomProperties.IsCustom(item.ParentProperty));
    }

    /// <summary>Forgets every piece and everything queued.</summary>
    internal static void Clear()
    {
        Groups.Clear();
        Queue.Clear();
        _revision = -1;
        // Revision -1 forces the next Tick to rebuild the queue.
        _index = _fresh = 0;
        _next = 0f;
    }
}
