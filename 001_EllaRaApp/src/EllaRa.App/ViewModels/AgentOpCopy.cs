/*
 * Supplies the user-facing text and timeouts for creating and removing agents. It also builds the
 * option lists for where a new agent runs and which model it starts with. Placement and model each
 * pair a builder (Options, Ready) with a Reconcile that keeps the user's previous pick after a
 * refresh, falling back down a fixed chain. Everything is static and stateless: callers pass in
 * placements, model lists and the current selection.
 */
using EllaRa.Core.App;
using EllaRa.Core.Protocol;
using EllaRa.Core.Workspace;

namespace EllaRa.App.ViewModels;

/// <summary>建造 / 移除 Agent 这两件事的文案和超时：状态机在 MainViewModel，字在这里。</summary>
public static class AgentOpCopy
{
    /// <summary>建造要拉起一整套运行环境，给足时间。</summary>
    public static readonly TimeSpan CreateTimeout = TimeSpan.FromSeconds(90);

    /// <summary>移除只是服务器改一笔账，不用等那么久。</summary>
    public static readonly TimeSpan DeleteTimeout = TimeSpan.FromSeconds(30);

    /// <summary>超时时列表还在忙：请求大概丢了。</summary>
    public const string TimedOut = "服务器一直没有回应，这次操作没有完成，稍后再试";

    /// <summary>超时时列表已经不忙了，但没等到结果：刷新一下看是否已经生效。</summary>
    public const string NoChange = "没有等到结果，已刷新列表，看看是否已经生效";

    /// <summary>
    /// Any op other than Delete gets the longer create timeout.
    /// </summary>
    public static TimeSpan TimeoutFor(AgentOp op) => op == AgentOp.Delete ? DeleteTimeout : CreateTimeout;

    /// <summary>进行中那一行提示；空闲时为空串（界面据此收起）。</summary>
    public static string Status(AgentOp op) => op switch
    {
        AgentOp.Create => "正在建造 Agent，通常要几十秒…",
        AgentOp.Delete => "正在移除 Agent…",
        _ => string.Empty,
    };

    public static string CreateButtonText(bool creating) => creating ? "正在创建…" : "创建";

    /// <summary>现在为什么不能建；能建时返回 null。账号权限还没读到时按「不能建」处理。</summary>
    public static string? CreateBlocked(bool isConnected, bool? canCreate)
    {
        // Connection is checked before permission, so a disconnected client shows the connection
        // message even when canCreate is false.
        if (!isConnected) return "还没连上服务，连上后才能创建";
        return canCreate switch
        {
            true => null,
            false => "当前账号不能再创建 Agent",
            null => "正在确认账号权限，稍等一下再创建",
        };
    }
}

/// <summary>删除 Agent 弹窗的文案。</summary>
public static class AgentDeleteCopy
{
    public static string Title(string name) => $"删除「{name}」？";

    public static string BodyFor(string name) =>
        $"删除后「{name}」会从你的所有设备上移除，和它的对话记录一起归档 90 天。";

    /// <summary>不能删的原因；可以删时返回 null。</summary>
    public static string? BlockedReason(AgentSummary agent)
    {
        // Deletable takes precedence over sharing: an agent shared to the user that is marked
        // deletable gets no reason.
        if (agent.Deletable) return null;
        return agent.IsSharedToMe
            ? "这是别人分享给你的 Agent，只有它的所有者能删除。不想看到可以隐藏它。"
            : "这个 Agent 不是你创建的，不能在这里删除。不想看到可以隐藏它。";
    }

    /// <summary>勾了要下线的成果时，按钮要把后果说出来。</summary>
    public static string ConfirmLabel(bool anyAssetChecked) => anyAssetChecked ? "删除并归档所选" : "删除";

    public static string Bytes(long bytes) => WorkspaceSize.Label(bytes);
}

/// <summary>新 Agent 放在哪里跑：云端，或者账号下的某台设备。</summary>
public sealed record PlacementOption(AgentPlacement? Node, string Label, string Hint)
{
    /// <summary>放在用户自己的设备上（而不是云端）。</summary>
    public bool IsLocal => Node is not null;

    /// <summary>创建请求里的 nodeId；云端为 null。</summary>
    public int? NodeId => Node?.Id;

    /// <summary>
    /// Returning the label lets a list control that falls back to ToString display the option's
    /// name.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>「放在哪里运行」选项的生成与保持选中。</summary>
public static class AgentPlacementCopy
{
    public const string CloudLabel = "云端";
    public const string CloudHint = "在云端运行，关掉电脑也照常工作。";

    /// <summary>账号下没有设备时不给选项（选择器整块不显示）；有设备时云端排第一。</summary>
    public static IReadOnlyList<PlacementOption> Options(IReadOnlyList<AgentPlacement> placements)
    {
        if (placements.Count == 0) return Array.Empty<PlacementOption>();
        // Capacity is one more than the device count, to hold the leading cloud option, whose Node
        // is null.
        var options = new List<PlacementOption>(placements.Count + 1) { new(null, CloudLabel, CloudHint) };
        foreach (var node in placements)
        {
            // A blank or whitespace-only name falls back to the device id; for example, id 7
            // becomes "设备 7". Offline devices get a suffix on the label, and the hint uses the
            // unsuffixed name.
            var name = node.Name.Trim().Length > 0 ? node.Name.Trim() : $"设备 {node.Id}";
            options.Add(new PlacementOption(node, node.Online ? name : name + "（离线）", HintFor(node, name)));
        }
        return options;
    }

    /// <summary>列表刷新后保住原来的选择（按设备 id 认），认不出就回到第一项。</summary>
    public static PlacementOption? Reconcile(IReadOnlyList<PlacementOption> options, PlacementOption? current)
    {
        if (options.Count == 0) return null;
        // Matching is by NodeId. A cloud pick (null) finds the new cloud option, and a device pick
        // finds its rebuilt option even though the record instance is new.
        if (current is not null && options.FirstOrDefault(option => option.NodeId == current.NodeId) is { } same)
            return same;
        return options[0];
    }

    private static string HintFor(AgentPlacement node, string name)
    {
        if (!node.Online) return $"「{name}」现在离线，Agent 要等它上线后才能工作。";
        var models = node.Models;
        // At most three model names are listed. With five models, the hint shows the first three
        // followed by " 等".
        return models.Count == 0
            ? $"在「{name}」上运行，用这台设备的文件和工具。"
            : $"在「{name}」上运行，可用本机模型：{string.Join("、", models.Take(3))}{(models.Count > 3 ? " 等" : string.Empty)}";
    }
}

/// <summary>创建 Agent 时的模型选择：和新对话的模型菜单同一份，外加选中项的保持。</summary>
public static class AgentCreateModelCopy
{
    /// <summary>新对话菜单已有模型就用它；还没拿到时才拿账号默认列表垫着。</summary>
    public static IReadOnlyList<ModelOption> Source(IReadOnlyList<ModelOption> accountOptions, IReadOnlyList<ModelOption> modelOptions) =>
        modelOptions.Count > 0 ? modelOptions : accountOptions;

    /// <summary>
    /// 现在就能用的模型：云端模型都算；本地模型只有账号下有设备在线时才算（没有在线设备就没人跑它）。
    /// 同一个 Ref 只留第一条。
    /// </summary>
    public static IReadOnlyList<ModelOption> Ready(IReadOnlyList<ModelOption> options, IReadOnlyList<AgentPlacement> placements)
    {
        // Online devices are collected once, so each option's check does not refilter the
        // placements.
        var online = placements.Where(node => node.Online).ToList();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var ready = new List<ModelOption>(options.Count);
        foreach (var option in options)
        {
            // A local model is dropped when no online device serves it, so with no device online
            // every local model is dropped. Deduplication by Ref runs after this check, so a
            // skipped local entry does not claim its Ref.
            if (option.IsLocal && !online.Any(node => Serves(node, option))) continue;
            if (seen.Add(option.Ref)) ready.Add(option);
        }
        return ready;
    }

    /// <summary>保住当前选择；没有就选账号给新 Agent 的默认模型，再不行选服务器标的当前模型，最后第一项。</summary>
    public static ModelOption? Reconcile(IReadOnlyList<ModelOption> options, ModelOption? current, string? defaultRef)
    {
        if (options.Count == 0) return null;
        // Fallback order: the option with the current pick's Ref, then defaultRef, then the option
        // flagged Current, then the first option.
        return (current is null ? null : options.FirstOrDefault(option => option.Ref == current.Ref))
            ?? (string.IsNullOrEmpty(defaultRef) ? null : options.FirstOrDefault(option => option.Ref == defaultRef))
            ?? options.FirstOrDefault(option => option.Current)
            ?? options[0];
    }

    // 设备没报模型清单时按「能跑本地模型」算；报了就要对得上名字。
    private static bool Serves(AgentPlacement node, ModelOption option) =>
        node.Models.Count == 0
        || node.Models.Any(label => string.Equals(label, option.Label, StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(label, option.Ref, StringComparison.OrdinalIgnoreCase));
}
