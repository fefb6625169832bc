using System.Collections.Generic;

namespace EllaRa.Core.Chat;

/// <summary>
/// A bounded memo for deriving one human-readable text from a snapshot — the preview
/// under each conversation in the rail.
/// </summary>
/// <remarks>
/// Computes once per key rather than once per frame. Bounded with a reset at the limit,
/// because the keys are open sets — conversation ids and per-instance transcript
/// revisions — and without a limit every room opened this session would stay resident.
/// </remarks>
public sealed class TextMemo<TKey, TValue> where TKey : notnull
{
    private readonly Dictionary<TKey, TValue> _map;
    private readonly object _gate = new();

    public TextMemo(int limit, IEqualityComparer<TKey>? comparer = null)
    {
        _map = new Dictionary<TKey, TValue>(comparer);
        Limit = limit;
    }

    /// <summary>The bound. Public so the tests pin the number they draw open-set
    /// keys under, instead of repeating the literal next to it.</summary>
    public int Limit { get; }

    public int Count { get { lock (_gate) { return _map.Count; } } }

    /// <summary>The memoised value for <paramref name="key"/>, building it once on a miss.</summary>
    /// <remarks>
    /// The build runs outside the lock: it walks a whole transcript, and a lock must
    /// never be held across work that can throw or take long. Two threads racing a
    /// miss compute twice and the last write wins — wasted work, never a wrong value,
    /// which beats serialising every derive.
    /// </remarks>
    public TValue Value(TKey key, Func<TKey, TValue> build)
    {
        lock (_gate) { if (_map.TryGetValue(key, out var cached)) return cached; }
        var value = build(key);
        lock (_gate) { if (_map.Count >= Limit) _map.Clear(); _map[key] = value; }
        return value;
    }

    public bool Contains(TKey key) { lock (_gate) { return _map.ContainsKey(key); } }

    public void Clear() { lock (_gate) _map.Clear(); }
}
