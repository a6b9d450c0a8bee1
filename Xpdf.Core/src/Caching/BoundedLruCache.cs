/*
 * Caches values up to a total cost computed by a caller-supplied function. It keeps a linked list
 * ordered from most to least recently used and a dictionary from key to list node, both guarded by
 * one lock. TryGet and Set move or insert entries at the front, and Set then evicts from the back
 * until the summed cost fits the limit.
 */
namespace Xpdf.Core.Caching;

/// <summary>
/// 비용 상한이 있는 LRU 캐시다. 조회와 삽입에서만 순서를 갱신한다.
/// </summary>
public sealed class BoundedLruCache<TKey, TValue> where TKey : notnull
{
    /// <summary>
    /// The cost is stored with the entry so that eviction and replacement subtract exactly what was
    /// added, without calling the cost function again.
    /// </summary>
    private readonly record struct Entry(TKey Key, TValue Value, long Cost);

    private readonly object _gate = new();
    private readonly long _maximumCost;
    private readonly Func<TValue, long> _costOf;
    private readonly LinkedList<Entry> _order = new();
    private readonly Dictionary<TKey, LinkedListNode<Entry>> _index;
    private long _cost;

    public BoundedLruCache(long maximumCost, Func<TValue, long> costOf,
        IEqualityComparer<TKey>? comparer = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumCost, 1);
        ArgumentNullException.ThrowIfNull(costOf);
        _maximumCost = maximumCost;
        _costOf = costOf;
        _index = new Dictionary<TKey, LinkedListNode<Entry>>(comparer);
    }

    public long Cost { get { lock (_gate) return _cost; } }
    public int Count { get { lock (_gate) return _index.Count; } }

    public bool TryGet(TKey key, out TValue value)
    {
        ArgumentNullException.ThrowIfNull(key);
        lock (_gate)
        {
            if (!_index.TryGetValue(key, out var node))
            {
                value = default!;
                return false;
            }
            _order.Remove(node);
            _order.AddFirst(node);
            value = node.Value.Value;
            return true;
        }
    }

    public void Set(TKey key, TValue value)
    {
        ArgumentNullException.ThrowIfNull(key);
        // The cost function runs before the lock is taken, and a negative result is rejected so
        // the running total only grows by non-negative amounts.
        long cost = _costOf(value);
        if (cost < 0) throw new ArgumentOutOfRangeException(nameof(value), "비용은 0 이상이어야 합니다.");
        lock (_gate)
        {
            if (_index.TryGetValue(key, out var existing))
            {
                _cost -= existing.Value.Cost;
                _order.Remove(existing);
                _index.Remove(key);
            }
            // An entry costlier than the whole limit is not stored. Any older value under the same
            // key was already dropped above, so the key ends up absent.
            if (cost > _maximumCost) return;
            var node = _order.AddFirst(new Entry(key, value, cost));
            _index[key] = node;
            _cost += cost;
            Trim();
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _index.Clear();
            _order.Clear();
            _cost = 0;
        }
    }

    private void Trim()
    {
        while (_cost > _maximumCost && _order.Last is { } node)
        {
            _order.RemoveLast();
            _index.Remove(node.Value.Key);
            _cost -= node.Value.Cost;
        }
    }
}
