/*
 * Builds the credential rows for the settings page from two capability catalogs. Collect walks the
 * installed items and keeps the first occurrence of each key. From turns each item into an entry
 * whose state, detail text, readiness, clear permission and button label depend on whether it uses
 * web authorization or typed inputs. Entries that are not ready sort first, then all entries sort
 * by title, ignoring case under the current culture.
 */
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Capabilities;

/// <summary>
/// 设置页「凭据」里的一行：一个已添加的插件用到的授权码或网页授权，以及它现在的状态。
/// 只读快照，每次目录刷新都从能力目录重新算一遍；值本身从不经过客户端，这里只有「填没填、授没授权」。
/// </summary>
public sealed record CredentialEntry(
    string Key,
    string Title,
    CredentialKind Kind,
    CredentialState State,
    string Detail,
    string? AuthUrl)
{
    /// <summary>
    /// Maps each state to its label. Any value not listed yields an empty string.
    /// </summary>
    public string StateText => State switch
    {
        CredentialState.Saved => "已保存",
        CredentialState.Partial => "部分填写",
        CredentialState.Missing => "未填写",
        CredentialState.Authorized => "已授权",
        CredentialState.Pending => "待授权",
        CredentialState.Expired => "授权已过期",
        _ => string.Empty,
    };

    /// <summary>插件现在能用：授权码的必填项都在，或网页授权有效。</summary>
    public bool IsReady { get; init; }

    /// <summary>服务器上存着东西（填过的值或授权令牌）时才能清除。</summary>
    public bool CanClear { get; init; }

    /// <summary>主按钮的字；没有可做的事时为 null。</summary>
    public string? ActionLabel { get; init; }

    /// <summary>
    /// 从两份能力目录收集需要凭据的已添加插件：私有目录优先，公共目录里同 key 的不再重复。
    /// 没准备好的排在前面，其余按名字排。
    /// </summary>
    public static IReadOnlyList<CredentialEntry> Collect(
        IReadOnlyList<CapabilityItem> catalog, IReadOnlyList<PublicCapabilityItem> publicCatalog)
    {
        var entries = new List<CredentialEntry>();
        // The set is shared by both loops, so a key already taken from the private catalog is
        // skipped in the public one. It also drops repeats within a single catalog.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in catalog)
        {
            // Installed is checked before the key is recorded. An uninstalled private item
            // therefore does not reserve its key, and an installed public item with the same key
            // can still appear. An installed item that From rejects does reserve it.
            if (!item.Installed || !seen.Add(item.Key)) continue;
            if (From(item.Key, item.Name, item.Oauth, item.AuthState, item.Inputs, item.InputsSet) is { } entry)
                entries.Add(entry);
        }
        foreach (var item in publicCatalog)
        {
            if (!item.Installed || !seen.Add(item.Key)) continue;
            if (From(item.Key, item.Name, item.Oauth, item.AuthState, item.Inputs, item.InputsSet) is { } entry)
                entries.Add(entry);
        }
        // Ordering by a bool puts false before true, so entries that are not ready come first.
        return entries
            .OrderBy(entry => entry.IsReady)
            .ThenBy(entry => entry.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private static CredentialEntry? From(
        string key, string name, bool oauth, CapabilityAuthState? auth,
        IReadOnlyList<CapabilityInput> inputs, IReadOnlyList<string> inputsSet)
    {
        // A blank or whitespace-only name falls back to the key as the title.
        var title = name.Trim().Length > 0 ? name.Trim() : key;
        if (oauth)
        {
            // A null auth state matches neither pattern and counts as pending.
            var state = auth switch
            {
                { IsOk: true } => CredentialState.Authorized,
                { IsExpired: true } => CredentialState.Expired,
                _ => CredentialState.Pending,
            };
            var detail = auth?.Reason is { Length: > 0 } reason ? "网页授权 · " + reason : "网页授权";
            return new CredentialEntry(key, title, CredentialKind.Oauth, state, detail,
                string.IsNullOrWhiteSpace(auth?.Url) ? null : auth!.Url)
            {
                IsReady = state == CredentialState.Authorized,
                CanClear = state is CredentialState.Authorized or CredentialState.Expired,
                ActionLabel = state == CredentialState.Authorized ? "重新授权" : "去授权",
            };
        }

        // An item without web authorization and without inputs needs no credential, so it gets no
        // row.
        if (inputs.Count == 0) return null;
        var set = new HashSet<string>(inputsSet, StringComparer.Ordinal);
        // filled counts any input, required or optional, whose name appears in inputsSet. Names in
        // inputsSet that match no input are ignored.
        var filled = inputs.Count(input => set.Contains(input.Name));
        var missing = inputs.Where(input => input.Required && !set.Contains(input.Name)).ToList();
        // Example with required A and optional B. With set {B}, filled is 1 and A is missing,
        // giving Partial, not ready, label 修改. With set {A}, the state is Saved and the entry is
        // ready. If only optional inputs exist and none are set, the state is Missing but IsReady
        // is still true.
        var inputState = filled == 0 ? CredentialState.Missing
            : missing.Count > 0 ? CredentialState.Partial
            : CredentialState.Saved;
        var inputDetail = $"授权码 · 已填 {filled}/{inputs.Count} 项"
            + (missing.Count > 0 ? "，缺「" + string.Join("」「", missing.Select(input => input.Title)) + "」" : string.Empty);
        return new CredentialEntry(key, title, CredentialKind.Inputs, inputState, inputDetail, null)
        {
            IsReady = missing.Count == 0,
            CanClear = filled > 0,
            ActionLabel = filled == 0 ? "去填写" : "修改",
        };
    }
}
