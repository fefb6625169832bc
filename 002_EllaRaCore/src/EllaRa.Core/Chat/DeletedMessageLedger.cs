namespace EllaRa.Core.Chat;

/// <summary>
/// "Deleted" markers for message ids, kept per conversation in insertion order
/// and capped at <see cref="PerConversationLimit"/> ids each (oldest dropped first).
/// Keys: <c>group:&lt;groupId&gt;</c> for group conversations, else the peer id.
/// </summary>
public sealed class DeletedMessageLedger
{
    public const int PerConversationLimit = 500;

    private readonly Dictionary<string, List<string>> _byConversation = new(StringComparer.Ordinal);

    public DeletedMessageLedger()
    {
    }

    public DeletedMessageLedger(IReadOnlyDictionary<string, IReadOnlyList<string>> byConversation)
    {
        foreach (var (key, ids) in byConversation) Insert(ids, key);
    }

    public static string GroupKey(string groupId) => "group:" + groupId;

    public bool IsEmpty => _byConversation.Values.All(list => list.Count == 0);

    /// <summary>Non-empty entries only, preserving order.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> ByConversation
        => _byConversation.Where(pair => pair.Value.Count > 0)
            .ToDictionary(pair => pair.Key, pair => (IReadOnlyList<string>)pair.Value.ToList(), StringComparer.Ordinal);

    public IReadOnlySet<string> Ids(string conversation)
        => _byConversation.TryGetValue(conversation, out var list)
            ? list.ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);

    public bool Contains(string id, string conversation)
        => _byConversation.TryGetValue(conversation, out var list) && list.Contains(id, StringComparer.Ordinal);

    /// <summary>New markers, order-preserving, deduped per conversation, capped by dropping oldest first. Returns whether anything was added.</summary>
    public bool Insert(IEnumerable<string> ids, string conversation)
    {
        if (!_byConversation.TryGetValue(conversation, out var list)) list = [];
        var inserted = false;
        foreach (var id in ids)
        {
            if (string.IsNullOrEmpty(id) || list.Contains(id, StringComparer.Ordinal)) continue;
            list.Add(id);
            inserted = true;
        }
        if (!inserted) return false;
        if (list.Count > PerConversationLimit) list.RemoveRange(0, list.Count - PerConversationLimit);
        _byConversation[conversation] = list;
        return true;
    }

    /// <summary>Removes one marker; true when it was present.</summary>
    public bool Remove(string id, string conversation)
    {
        if (!_byConversation.TryGetValue(conversation, out var list)) return false;
        var index = list.FindIndex(candidate => string.Equals(candidate, id, StringComparison.Ordinal));
        if (index < 0) return false;
        list.RemoveAt(index);
        if (list.Count == 0) _byConversation.Remove(conversation);
        return true;
    }

    public void Clear() => _byConversation.Clear();
}
