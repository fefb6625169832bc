/*
 * Builds the one-line system message for a server share notice: the server's own text wins,
 * otherwise the action picks a template filled with the sender, the agent name and a role label
 * from AgentShareRules.
 */
namespace EllaRa.Core.Protocol;

/// <summary>
/// 服务器推来的「有人刚共享/取消/改了」提示。
/// </summary>
public sealed record AgentShareNotice(
    string Action,
    string AgentId,
    string AgentName,
    string Role,
    string ByName,
    string? Text)
{
    /// <summary>给系统消息用的一句话：优先用服务器现成拟好的，没有就按动作自己拟。</summary>
    public string Sentence
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Text)) return Text.Trim();
            var by = ByName.Trim().Length > 0 ? ByName.Trim() : "主人";
            var name = AgentName.Trim().Length > 0 ? AgentName.Trim() : AgentId;
            // Any action other than revoked or changed, unknown ones included, is worded as a new
            // grant.
            return Action switch
            {
                "revoked" => $"{by} 已取消共享「{name}」给你",
                "changed" => $"{by} 把「{name}」的共享角色改为{AgentShareRules.RoleLabel(Role)}",
                _ => $"{by} 把「{name}」共享给了你（{AgentShareRules.RoleLabel(Role)}）",
            };
        }
    }
}
