/*
 * Combines three stored settings into one of four authorization modes and provides the writes that
 * switch between them, shared by the tray and the settings page. Switching is done by changing
 * those same settings, never by storing the mode itself.
 */
using EllaRa.Core.LocalHost;

namespace EllaRa.App.Services;

/// <summary>
/// 「这台电脑」授权的几档说法和切换动作，托盘、设置页共用一套。
/// 档位由三样已有的设置合成：本机工具总开关、完全访问的退出勾选（<see cref="ILocalFullAccessPreference.OptedOut"/>）、
/// 写授权（<see cref="WriteGrants"/>：全部可写，或勾了哪些位置）。权限档本身仍由 <see cref="LocalFullAccess"/> 推导。
/// </summary>
public static class ComputerAuth
{
    /// <summary>
    /// 现在是哪一档：总开关关着 = 关；没退出完全访问或写授权是「全部」= 整台电脑；
    /// 勾了位置 = 指定文件夹；什么都没勾 = 只读。
    /// </summary>
    public static ComputerAuthMode ModeOf(bool toolsEnabled, bool optedOut, WriteGrants grants)
    {
        if (!toolsEnabled) return ComputerAuthMode.Off;
        // Not having opted out wins over the grants. Example: tools on, not opted out and two
        // roots ticked still gives WholeComputer.
        if (!optedOut || grants.AllWritable) return ComputerAuthMode.WholeComputer;
        return grants.WritableRoots.Count > 0 ? ComputerAuthMode.Folders : ComputerAuthMode.ReadOnly;
    }

    /// <summary>一句话的状态（托盘菜单、设置页）。</summary>
    public static string StatusText(ComputerAuthMode mode) => mode switch
    {
        ComputerAuthMode.Off => "电脑授权：未开启",
        ComputerAuthMode.ReadOnly => "电脑授权：只读，助手只能看和查找",
        ComputerAuthMode.WholeComputer => "电脑授权：整台电脑都可用",
        ComputerAuthMode.Folders => "电脑授权：只能改指定的文件夹",
        _ => "电脑授权：未开启",
    };

    /// <summary>总开关重新打开算一次新的授权：上次「退出完全访问」的勾选作废。</summary>
    public static void OnSwitchedOn(ILocalFullAccessPreference preference) => preference.OptedOut = false;

    /// <summary>选「整台电脑」：写授权改成全部可写（勾过的位置留着，切回「指定文件夹」时还在）。</summary>
    public static void ChooseWholeComputer(WriteGrants grants) => grants.AllWritable = true;

    /// <summary>选「指定文件夹」：退出完全访问，写授权收窄到勾选的位置。</summary>
    public static void ChooseFolders(WriteGrants grants, ILocalFullAccessPreference preference)
    {
        // Both writes are needed, because ModeOf returns WholeComputer while either OptedOut is
        // false or AllWritable is true.
        preference.OptedOut = true;
        grants.AllWritable = false;
    }

    /// <summary>「指定文件夹」下面那行说明：列出前几个位置的展示名，多的只报个数。</summary>
    public static string FoldersSummary(IReadOnlyList<WriteGrantEntry> entries)
    {
        if (entries.Count == 0) return "还没勾选位置，现在只能看、不能改";
        // Example: five entries list the first three labels followed by a total of 5. Exactly
        // three entries list all three with no count.
        const int shown = 3;
        var names = string.Join("、", entries.Take(shown).Select(entry => entry.Label));
        return entries.Count <= shown
            ? "可以改：" + names
            : $"可以改：{names} 等 {entries.Count} 个位置";
    }
}
