using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

/// <summary>
/// Pure state rules for the compact model pill: chip text, header subtitle and menu notice.
/// </summary>
public static class ModelPillPolicy
{
    /// <summary>Display when no model name is known.</summary>
    public const string Placeholder = "选择模型";

    /// <summary>Notice when the server lacks model control.</summary>
    public const string Unsupported = "当前服务端未提供模型切换能力。";

    /// <summary>Notice while a switch is awaiting the server.</summary>
    public const string Switching = "正在切换，等待服务器确认…";

    /// <summary>Notice when the options list arrived empty.</summary>
    public const string EmptyList = "尚未取得模型列表，点击重试。";

    /// <summary>Chip text for the agent's model: the trimmed label, else the trimmed model id; null when neither is set.</summary>
    public static string? Display(AgentSummary agent)
    {
        var label = agent?.ModelLabel?.Trim() ?? string.Empty;
        if (label.Length > 0) return label;
        var model = agent?.Model?.Trim() ?? string.Empty;
        return model.Length > 0 ? model : null;
    }

    /// <summary>Full title: the agent's model first, else the selected option's label, else the placeholder.</summary>
    public static string Title(AgentSummary agent, ModelOption selected)
        => Display(agent) ?? (selected?.Label.Trim() is { Length: > 0 } label ? label : Placeholder);

    /// <summary>Whether the roster model changed: both values present and different.</summary>
    public static bool RosterModelChanged(string previous, string current)
    {
        var before = previous?.Trim() ?? string.Empty;
        var after = current?.Trim() ?? string.Empty;
        return before.Length > 0 && after.Length > 0
            && !string.Equals(before, after, StringComparison.Ordinal);
    }

    /// <summary>Header subtitle: the title for a single agent, null for groups, a missing agent or the placeholder.</summary>
    public static string? HeaderSubtitle(AgentSummary agent, ModelOption selected, bool isGroup)
    {
        if (isGroup || agent is null) return null;
        var title = Title(agent, selected);
        return title != Placeholder ? title : null;
    }

    /// <summary>Menu notice: offline, unsupported, switching, or an empty arrived list; null otherwise.</summary>
    public static string? MenuNotice(bool online, string connectionLabel, bool supportsControl,
        bool listArrived, int optionCount, bool switching)
    {
        if (!online)
        {
            var trimmed = connectionLabel?.Trim().TrimEnd('…', '。') ?? string.Empty;
            return (trimmed.Length > 0 ? trimmed : "未连接") + "，连接恢复后可切换模型。";
        }
        if (!supportsControl) return Unsupported;
        if (switching) return Switching;
        if (!listArrived || optionCount != 0) return null;
        return EmptyList;
    }
}
