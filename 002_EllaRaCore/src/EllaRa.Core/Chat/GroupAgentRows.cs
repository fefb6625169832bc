/*
 * Turns a server group's member id list into display rows for the agent section, each with an
 * agent summary, a source label, a mine flag and a removal permission. Build indexes the roster by
 * id and then, for each member, looks up the roster entry and the group's per-member info, asking
 * OwnerLabel for the label and NameOf for a placeholder name when the roster lacks the agent.
 * CanAddAgents and AddCandidates separately decide whether the add entry is usable and which
 * roster agents are not yet members.
 */
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

/// <summary>
/// 布局 ②「Agent（N）」分组的纯逻辑，拆出来便于单测：标签/权限集中在 domain，
/// 不散在 ViewModel/XAML 里各写一份。
/// </summary>
public static class GroupAgentRows
{
    /// <summary>「我的」/「共享」两种来源标签。</summary>
    public const string MineLabel = "我的";
    public const string SharedLabel = "共享";

    /// <summary>把 group 的 id 列表拼成可渲染的行清单。roster 是用户名下
    /// Agent 全集（可以是空的，group 仍带着 id 时照样出行、退回占位画像）；
    /// myUserId 用来标「我的」。顺序跟着 group.Members 走，不重排。</summary>
    public static IReadOnlyList<GroupAgentRow> Build(
        ServerGroup group, string myUserId, IEnumerable<AgentSummary> roster)
    {
        // Ordinal keys mean ids that differ only in case stay distinct.
        var byId = new Dictionary<string, AgentSummary>(StringComparer.Ordinal);
        foreach (var agent in roster)
        {
            // TryAdd keeps the first roster entry when an id repeats instead of throwing.
            byId.TryAdd(agent.Id, agent);
        }

        // A group owner may remove any member of a writable group, but only while more than one
        // member remains, so the last member is never removable.
        var canRemoveAny = group.IAmOwner && !group.ReadOnly && group.Members.Count > 1;

        return [.. group.Members.Select(id =>
        {
            byId.TryGetValue(id, out var rosterAgent);
            group.MemberInfo.TryGetValue(id, out var info);

            var label = OwnerLabel(rosterAgent, info, myUserId);
            // An empty or missing adder id or an empty myUserId yields false, so two blank ids
            // never count as a match.
            var iAmOwner = info?.AddedByUserId is { Length: > 0 }
                && myUserId is { Length: > 0 }
                && string.Equals(info.AddedByUserId, myUserId, StringComparison.Ordinal);
            // A non-owner may remove only agents they added themselves, under the same writable
            // and more-than-one-member conditions; e.g. three members, not owner, AddedByUserId
            // equal to myUserId gives true.
            var canRemove = canRemoveAny || (!group.ReadOnly && !group.IAmOwner && iAmOwner && group.Members.Count > 1);

            // 占位画像优先用 roster，没有才退到 group 携带的名字和归属。
            var agent = rosterAgent ?? new AgentSummary(id, NameOf(id, null, info, group))
            {
                OwnerUserId = info?.OwnerUserId,
                OwnerName = info?.OwnerName ?? string.Empty,
            };

            // The mine flag is read back from the label, so it follows whichever rule OwnerLabel
            // applied.
            return new GroupAgentRow(agent, label, label == GroupAgentRows.MineLabel, canRemove);
        })];
    }

    /// <summary>Agent 行的来源标签：roster 里有的按 source 标「我的」/「共享」；
    /// 没有对应 roster 项才退到 owner_user_id==自己 → 「我的」，别人的
    /// 家 Agent 标「xx的」。</summary>
    public static string OwnerLabel(AgentSummary? rosterAgent, GroupMemberInfo? info, string myUserId)
    {
        // A roster entry decides outright: IsSharedToMe alone picks shared or mine, and member
        // info is ignored.
        if (rosterAgent is { } byId)
        {
            return byId.IsSharedToMe ? GroupAgentRows.SharedLabel : GroupAgentRows.MineLabel;
        }

        if (info is null)
        {
            // With no roster entry and no member info, the label is empty.
            return string.Empty;
        }

        // roster 里找不到，退到 owner_user_id 自己判断。
        var ownerUserId = info.OwnerUserId;
        if (ownerUserId is { Length: > 0 }
            && myUserId is { Length: > 0 }
            && string.Equals(ownerUserId, myUserId, StringComparison.Ordinal))
        {
            return GroupAgentRows.MineLabel;
        }

        // Otherwise the trimmed owner name gets the possessive suffix, e.g. " ops " becomes
        // "ops的"; a blank name gives an empty label.
        return info.OwnerName.Trim().Length > 0 ? $"{info.OwnerName.Trim()}的" : string.Empty;
    }

    /// <summary>展示名：roster 优先，没有再用 group 携带的 name，最后退到
    /// group 自己的成员名兜底。</summary>
    public static string NameOf(string agentId, AgentSummary? rosterAgent, GroupMemberInfo? info,
        ServerGroup group)
    {
        // Each source counts only when non-blank after trimming; Build passes no roster agent, so
        // placeholders always come from member info or MemberName.
        if (rosterAgent is { } byId && byId.Name.Trim().Length > 0)
        {
            return byId.Name.Trim();
        }

        if (info is not null && info.Name.Trim().Length > 0)
        {
            return info.Name.Trim();
        }

        return group.MemberName(agentId);
    }

    /// <summary>布局 ② 的「添加 Agent」入口可用条件：群主永远可用；非群主
    /// 只有开了开关才行。只读群一律不行。</summary>
    public static bool CanAddAgents(ServerGroup? group, bool multiOn) =>
        group is not null && !group.ReadOnly && (group.IAmOwner || multiOn);

    /// <summary>「可加入」候选 = roster − 群内，保持 roster 原顺序（不重排）；
    /// 群内用 HashSet&lt;string&gt;.Contains 判定。</summary>
    public static IReadOnlyList<AgentSummary> AddCandidates(
        ServerGroup group, IEnumerable<AgentSummary> roster)
    {
        // Where keeps roster order, and duplicate roster entries pass through unchanged.
        var inGroup = group.Members.ToHashSet(StringComparer.Ordinal);
        return [.. roster.Where(agent => !inGroup.Contains(agent.Id))];
    }
}
