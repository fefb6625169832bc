namespace EllaRa.Core.App;

/// <summary>
/// 侧栏的键盘导航：↑/↓ 找相邻的一行，Ctrl+1..9 找侧栏编号对应的那一行。
/// 两者都只看界面上实际显示的行 id 顺序（置顶区在前，其余在后）。
/// </summary>
public static class SidebarOrder
{
    /// <summary>Ctrl+数字最多寻址这么多行。</summary>
    public const int ShortcutCount = 9;

    /// <summary>
    /// 从 <paramref name="selectedId"/> 往 <paramref name="step"/> 方向走一步的那一行；
    /// 没有选中或选中的不在列表里时，向下从第一行、向上从最后一行开始。走出两端时不动（返回 null）。
    /// </summary>
    public static string? Neighbor(string? selectedId, IReadOnlyList<string> ids, int step)
    {
        if (ids.Count == 0 || step == 0) return null;
        var index = selectedId is null ? -1 : IndexOf(ids, selectedId);
        if (index < 0) return step > 0 ? ids[0] : ids[^1];
        var next = index + Math.Sign(step);
        return next < 0 || next >= ids.Count ? null : ids[next];
    }

    /// <summary>第 <paramref name="index"/> 行（从 0 数，Ctrl+1 是 0）；超出显示行数或超出九个快捷键时为 null。</summary>
    public static string? ShortcutTarget(IReadOnlyList<string> ids, int index)
        => index >= 0 && index < ShortcutCount && index < ids.Count ? ids[index] : null;

    private static int IndexOf(IReadOnlyList<string> ids, string id)
    {
        for (var i = 0; i < ids.Count; i++)
            if (string.Equals(ids[i], id, StringComparison.Ordinal)) return i;
        return -1;
    }
}
