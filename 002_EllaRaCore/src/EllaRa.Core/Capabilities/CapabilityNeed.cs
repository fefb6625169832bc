/*
 * Works out, for an installed and enabled capability, the one thing that blocks its use right now:
 * required inputs that are not yet set, or a sign-in that needs a browser. Both catalog item types
 * feed one core Of, which checks missing inputs before sign-in, and Collect runs both catalogs
 * through it, keeping at most one need per key.
 */
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Capabilities;

/// <summary>
/// 把已装能力「现在手上干不了什么」从能力目录里扒出来：缺必填输入，或要先登录。
/// </summary>
public enum CapabilityNeedKind
{
    /// <summary>缺必填输入</summary>
    Inputs,
    /// <summary>要登录，且需要浏览器</summary>
    Auth,
}

public sealed record CapabilityNeed(
    string Key,
    string Title,
    string Summary,
    string Icon,
    CapabilityNeedKind Kind,
    IReadOnlyList<CapabilityInput> MissingInputs,
    CapabilityAuthState? AuthState)
{
    public bool IsAuth => Kind == CapabilityNeedKind.Auth;
    public bool IsInputs => Kind == CapabilityNeedKind.Inputs;

    /// <summary>已安装且启用的一条能力里，有没有必须主动来办？</summary>
    public static CapabilityNeed? Of(CapabilityItem item)
        => Of(item.Key, item.Name, item.Summary, item.Icon, item.Installed && item.Enabled,
            item.AuthState, item.Inputs, item.InputsSet);

    public static CapabilityNeed? Of(PublicCapabilityItem item)
        => Of(item.Key, item.Name, item.Summary, item.Icon, item.Installed && item.Enabled,
            item.AuthState, item.Inputs, item.InputsSet);

    /// <summary>
    /// Returns null when the capability is not installed, or when nothing is missing and no browser
    /// sign-in is pending. An Inputs need still carries the auth state, so the caller can tell
    /// whether a sign-in will follow.
    /// </summary>
    public static CapabilityNeed? Of(
        string key,
        string title,
        string summary,
        string icon,
        bool installed,
        CapabilityAuthState? auth,
        IReadOnlyList<CapabilityInput> inputs,
        IReadOnlyList<string> inputsSet)
    {
        if (!installed) return null;
        // Names are compared ordinally, so they are case-sensitive: a required input "Token" is
        // not satisfied by a set name "token".
        var set = new HashSet<string>(inputsSet, StringComparer.Ordinal);
        var missing = inputs.Where(i => i.Required && !set.Contains(i.Name)).ToList();
        // 同时缺两样先补输入，输入填完若还要登录再提示
        if (missing.Count > 0)
            return new CapabilityNeed(key, title, summary, icon, CapabilityNeedKind.Inputs, missing, auth);
        // Only an auth state that says NeedsBrowser counts; a null auth state, or one without that
        // flag, gives no need.
        if (auth is { NeedsBrowser: true })
            return new CapabilityNeed(key, title, summary, icon, CapabilityNeedKind.Auth,
                Array.Empty<CapabilityInput>(), auth);
        return null;
    }

    /// <summary>catalog 和公共目录可能有同名重复，按 key 合并</summary>
    public static List<CapabilityNeed> Collect(
        IEnumerable<CapabilityItem> catalog,
        IEnumerable<PublicCapabilityItem> publicCatalog)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<CapabilityNeed>();
        foreach (var item in catalog)
        {
            var need = Of(item);
            // Add returns false for a key already seen, so on duplicates the first catalog's entry
            // wins over the public one. Items with no need never claim their key.
            if (need != null && seen.Add(need.Key)) result.Add(need);
        }
        foreach (var item in publicCatalog)
        {
            var need = Of(item);
            if (need != null && seen.Add(need.Key)) result.Add(need);
        }
        return result;
    }
}
