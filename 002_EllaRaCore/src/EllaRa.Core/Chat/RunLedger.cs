using System.Linq;

namespace EllaRa.Core.Chat;

/// <summary>Remembers runs that already ended, so a transport-level resume can
/// drop the server's replay of their buffered outcome.</summary>
/// <remarks>
/// The server tracks a chat per client and resends the message-id buffer plus
/// active runs on every Hello-with-cursor resume. The message ids catch a result
/// retried under its own id; a reply minted independently for the same request
/// carries neither the request's message id nor its run id, so an active-run
/// tail was admitted as a new turn and its buffered outcomes replayed. Run ids
/// are client-minted and never reused, so a terminal run is identified by its id
/// for as long as this ledger remembers it.
/// </remarks>
public sealed class RunLedger
{
    /// <summary>Bounded so an arbitrarily long session cannot grow the set
    /// without limit.</summary>
    public const int Capacity = 128;

    /// <summary>How long after a run settles its late frames are still
    /// treated as a tail.</summary>
    public static readonly TimeSpan LateFrameWindow = TimeSpan.FromSeconds(5);

    /// <summary>The server's ACK timeout for a stop. A locally stopped run can
    /// receive progress that predates the stop at most this long after its own
    /// success result.</summary>
    public static readonly TimeSpan StoppedWindow = TimeSpan.FromSeconds(30);

    private readonly Func<DateTimeOffset> _clock;
    private readonly Queue<string> _order = new();
    private readonly Dictionary<string, DateTimeOffset> _settledAt = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> _stoppedAt = new(StringComparer.Ordinal);

    public RunLedger(Func<DateTimeOffset>? clock = null) => _clock = clock ?? (() => DateTimeOffset.UtcNow);

    public int Count => _settledAt.Count;

    public bool Contains(string runId)
        => runId is { Length: > 0 } && _settledAt.ContainsKey(runId);

    /// <summary>A successful run is only suppressed briefly: the ordinary race is
    /// progress frames draining after the result. A replayed success later must
    /// be able to resume its persisted reply-time workflow.</summary>
    public bool IsLateTail(string runId)
        => runId is { Length: > 0 }
           && ((_settledAt.TryGetValue(runId, out var settledAt)
                && _clock() - settledAt < LateFrameWindow)
               || (_stoppedAt.TryGetValue(runId, out var stoppedAt)
                   && _clock() - stoppedAt < StoppedWindow));

    /// <summary>Remember a locally stopped run for the server's whole stop-ACK
    /// window. A stop has no result frame; without a client time this set would
    /// have to pin its bounded capacity forever or forget too early.</summary>
    public void Stop(string runId)
    {
        if (runId is not { Length: > 0 }) return;
        var now = _clock();
        foreach (var entry in _stoppedAt.Where(entry => now - entry.Value >= StoppedWindow).Select(entry => entry.Key).ToList())
            _stoppedAt.Remove(entry);
        _stoppedAt[runId] = now;
        Add(runId);
    }

    /// <summary>A known run counts as resumed only once its late-tail window
    /// has expired.</summary>
    public bool IsResumed(string runId)
        => Contains(runId) && !IsLateTail(runId);

    /// <summary>Record a settled run at the current time; a run already
    /// recorded only has its time refreshed.</summary>
    public void Add(string runId)
    {
        if (runId is not { Length: > 0 }) return;
        var fresh = !_settledAt.ContainsKey(runId);
        _settledAt[runId] = _clock();
        if (!fresh) return;
        _order.Enqueue(runId);

        while (_order.Count > Capacity)
        {
            var evicted = _order.Dequeue();
            // A run reopened and recorded again can have more than one entry in
            // the queue; only forget it once its last entry has aged out.
            if (!_order.Contains(evicted)) _settledAt.Remove(evicted);
        }
    }

    /// <summary>A fresh explicit dispatch supersedes this UI session's prior
    /// "stopped" or "settled" appearance of the run.</summary>
    public bool Reopen(string runId) => runId is { Length: > 0 } &&
                                        (_stoppedAt.Remove(runId) | _settledAt.Remove(runId));
}
