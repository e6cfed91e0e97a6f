using System;
using System.Collections.Generic;

namespace BaseBuilder;

/// <summary>
/// A small time-and-count bounded answer cache. Capacity is admission control for a new
/// key rather than only an eviction count: an authenticated requester must not be able to
/// demand unlimited work by presenting unlimited fresh identifiers.
/// </summary>
internal sealed class ReplayCache<T>
{
    private readonly int _capacity;
    private readonly float _retain;
    private readonly Dictionary<string, T> _values = new(StringComparer.Ordinal);
    private readonly Queue<(string key, float at)> _order = new();

    internal ReplayCache(int capacity, float retainSeconds)
    {
        _capacity = capacity;
        _retain = retainSeconds;
    }

    internal bool TryGetValue(string key, out T value) => _values.TryGetValue(key, out value);

    /// <summary>A new request is accepted only when its remembered answer can be stored.</summary>
    internal bool HasRoom(float now)
    {
        Retire(now);
        // Expired entries are retired first, so capacity counts only live answers and refuses new
        // keys when full.
        return _values.Count < _capacity;
    }

    internal void Set(string key, T value, float now)
    {
        // A key is queued only when first stored, so overwriting keeps its original time and it
        // still expires on schedule.
        if (!_values.ContainsKey(key)) _order.Enqueue((key, now));
        _values[key] = value;
        Retire(now);
    }

    private void Retire(float now)
    {
        while (_order.Count > 0 && now - _order.Peek().at >= _retain) _values.Remove(_order.Dequeue().key);
    }

    internal void Clear()
    {
        _values.Clear();
        _order.Clear();
    }
}
