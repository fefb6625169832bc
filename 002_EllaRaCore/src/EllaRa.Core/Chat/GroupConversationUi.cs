/*
 * Defines one assistant row for the group page, combining an agent summary with badge text and
 * flags; computed properties expose its id and name, whether a badge is drawn, and an initial that
 * falls back to "?" for blank names.
 */
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

/// <summary>群页「群助理」的一行：绑定该群的助手，连同行首归属徽章文案、是否我的、能否移除。</summary>
/// <param name="Agent">助手摘要。</param>
/// <param name="OwnerLabel">行首归属徽章文案；空串时不绘制。</param>
/// <param name="IsMine">是否我自己的助手。</param>
/// <param name="CanRemove">是否给移除按钮。</param>
public sealed record GroupAgentRow(AgentSummary Agent, string OwnerLabel, bool IsMine, bool CanRemove)
{
    public string AgentId => Agent.Id;

    public string Name => Agent.DisplayName;

    /// <summary>名称首字；名称为空白时即 "?"。</summary>
    public string Initial => Name.Trim().Length <= 0 ? "?" : Name.Trim()[..1];

    /// <summary>有归属文案的那些行（web 的「仅有文案的行后面才放分隔点」）。</summary>
    public bool HasOwnerLabel => OwnerLabel.Length > 0;
}
