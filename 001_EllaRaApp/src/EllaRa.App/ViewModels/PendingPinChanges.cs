/*
 * Overlay of pin changes sent to the server but not yet echoed back. Request and RequestOrder
 * record what was asked for. Effective and OrderOf answer from those intents ahead of server data.
 * Settle drops whatever a new server snapshot already agrees with, and Forget drops one
 * conversation's intent after a failed send.
 */
using EllaRa.Core.Protocol;

namespace EllaRa.App.ViewModels;

/// <summary>
/// 已经发给服务器、还没等到回声的置顶改动。回声到达前列表按这里的意愿显示，
/// 免得旧快照把刚点的置顶 / 取消置顶又翻回去；服务器说法和意愿一致了就放下。
/// </summary>
public sealed class PendingPinChanges
{
    /// <summary>
    /// Keyed case-insensitively, like every key comparison in this class, so keys that differ only
    /// in case share one intent.
    /// </summary>
    private readonly Dictionary<string, bool> _pinned = new(StringComparer.OrdinalIgnoreCase);
    private List<string>? _order;

    /// <summary>记下一次置顶 / 取消置顶。</summary>
    public void Request(string key, bool pinned) => _pinned[key] = pinned;

    /// <summary>记下拖动后置顶区的整串顺序。</summary>
    public void RequestOrder(IReadOnlyList<string> keys)
    {
        _order = keys.ToList();
        // Every key in a dragged order is also recorded as wanting to be pinned, so Effective
        // shows it pinned until the server confirms.
        foreach (var key in keys) _pinned[key] = true;
    }

    /// <summary>这个会话现在该不该显示成置顶：有待确认的意愿就听意愿。</summary>
    public bool Effective(string key, bool serverPinned)
        => _pinned.TryGetValue(key, out var wanted) ? wanted : serverPinned;

    /// <summary>待确认的置顶顺序里的位置；没有待确认顺序或不在其中时为 null。</summary>
    public int? OrderOf(string key)
    {
        if (_order is null) return null;
        var index = _order.FindIndex(candidate => string.Equals(candidate, key, StringComparison.OrdinalIgnoreCase));
        return index < 0 ? null : index;
    }

    /// <summary>服务器快照到了：和意愿一致的改动放下，置顶顺序一致时顺序也放下。</summary>
    public void Settle(IReadOnlyList<ConversationPref> server)
    {
        var pinned = server.Where(pref => pref.Pinned)
            .ToDictionary(pref => pref.ConversationKey, pref => pref, StringComparer.OrdinalIgnoreCase);
        foreach (var key in _pinned.Keys.ToList())
        {
            // An intent is dropped once the server agrees with it: it wanted pinned and the key is
            // among the server's pinned entries, or it wanted unpinned and the key is absent.
            if (pinned.ContainsKey(key) == _pinned[key]) _pinned.Remove(key);
        }
        if (_order is not null)
        {
            var serverOrder = pinned.Values.OrderBy(pref => pref.SortOrder).Select(pref => pref.ConversationKey).ToList();
            if (serverOrder.SequenceEqual(_order, StringComparer.OrdinalIgnoreCase)) _order = null;
        }
    }

    /// <summary>发送失败：放弃这个会话的意愿，回到服务器的说法。</summary>
    public void Forget(string key)
    {
        _pinned.Remove(key);
        if (_order is not null && _order.Any(candidate => string.Equals(candidate, key, StringComparison.OrdinalIgnoreCase))) _order = null;
    }
}
