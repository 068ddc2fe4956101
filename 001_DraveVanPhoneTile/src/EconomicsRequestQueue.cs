/*
 * Deduplicates work items by key and hands them out in first-in, first-out order, with at most
 * MaxConcurrent (3) running at once. A key stays known from Enqueue until Complete, so it cannot
 * be queued again while it is pending or running. Each started item must be completed exactly once
 * to free its slot.
 */
using System.Collections.Generic;


namespace DraveVan.PhoneTile;


public sealed class EconomicsRequestQueue<T>
{
    public const int MaxConcurrent = 3;
    private readonly Queue<(string Key, T Value)> _pending = new();
    private readonly HashSet<string> _knownKeys = new();
    private int _active;

    public int ActiveCount => _active;
    public int PendingCount => _pending.Count;

    public bool Enqueue(string key, T value)
    {
        if (!_knownKeys.Add(key)) return false;
        _pending.Enqueue((key, value));
        return true;
    }

    public bool TryStart(out T value)
    {
        if (_active >= MaxConcurrent || _pending.Count == 0)
        {
            value = default!;
            return false;
        }
        (_, value) = _pending.Dequeue();
        _active++;
        return true;
    }

    public void Complete(string key)
    {
        _knownKeys.Remove(key);
        if (_active > 0) _active--;
    }
}
