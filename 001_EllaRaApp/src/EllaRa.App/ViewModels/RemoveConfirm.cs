/*
 * Two-step remove confirmation that keeps at most one armed row key in a single field. Arm
 * replaces any previous key. Confirm succeeds only for the armed key, compared case-sensitively,
 * and clears it. Reset clears the key and returns it.
 */
namespace EllaRa.App.ViewModels;

/// <summary>
/// 「移除」两步走：先点一下把那一行按钮变成「确认移除」，再点一次才真的移除。
/// 同一时间只有一行处在待确认状态；按钮文字在核心的 RemoveConfirmCopy 里。
/// </summary>
public sealed class RemoveConfirm
{
    private string? _armed;

    public bool IsArmed(string key) => _armed is not null && string.Equals(_armed, key, StringComparison.Ordinal);

    /// <summary>让这一行进入待确认；别的行随之解除。</summary>
    public void Arm(string key) => _armed = key;

    /// <summary>第二下：只有这一行正处在待确认时才算数，算数后状态清空。</summary>
    public bool Confirm(string key)
    {
        if (!IsArmed(key)) return false;
        _armed = null;
        return true;
    }

    /// <summary>取消待确认，返回刚才待确认的那一行（本来就没有时返回 null）。</summary>
    public string? Reset()
    {
        var previous = _armed;
        _armed = null;
        return previous;
    }
}
