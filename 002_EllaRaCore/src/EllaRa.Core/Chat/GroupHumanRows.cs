/*
 * Builds the group detail page's human roster from a server group. Build copies the human list and
 * prepends the owner when missing. It orders the owner first, then active members, then the rest,
 * and maps each into a row with display name, labels, self flag and kick permission. Heading
 * reruns Build to count active rows, CanInvite gates the invite entry on feature switches and
 * group state, and InviteCandidates filters a directory list against the current humans.
 */
using System.Globalization;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

/// <summary>
/// 详情页真人成员名单(HUMAN_10_MEMBERS_DESIGN_20260807 §4.1/§4.2)。
///
/// **边界**:群详情从不按 `kind` 分子行 —— 10 人名单按状态排(群主 → joined
/// → invited → left),真人/AI 靠 ⛯ 角标分辨(§6)。行顺序由服务端名单算。
/// </summary>
public static class GroupHumanRows
{
    /// <summary>与服务端 GROUP_HUMAN_MAX 同值(not-found-and-fix-15)。</summary>
    public const int HumanMax = 10;

    /// <summary>
    /// 邀新决策说明:账号级统一继承(ACCOUNT_LEVEL_GROUP_JOIN_PLAN §1),
    /// 入口用"使用",不再用"担当"(那词绑死了岗位/成本池)。
    /// </summary>
    public const string InviteInformed = "加入后可使用该助手的全部能力";

    /// <summary>
    /// 展示名优先级:群内昵称(`group.humanNames`,服务端持久状态,§3.5)→
    /// 自己的账号真实名(`myName`,本地事实)→ role 兜底(群主|同事)。群内
    /// 昵称空白不算命中。
    /// </summary>
    public static IReadOnlyList<GroupHumanRow> Build(ServerGroup group, string myUserId, string? myName = null)
    {
        var humans = group.Humans.ToList();
        var ownerUserId = group.OwnerUserId;
        if (!string.IsNullOrEmpty(ownerUserId) &&
            humans.All(item => item.UserId != ownerUserId))
        {
            // With a non-empty owner id, the owner always appears in the roster, even if the
            // humans list omits them.
            humans.Insert(0, new GroupHuman(ownerUserId, "owner", "active"));
        }
        // Kick rights need ownership of a writable group; each row further excludes the owner and
        // the viewer.
        var iAmOwner = group.IAmOwner && !group.ReadOnly;
        // OrderBy is stable, so server order holds within buckets 0/1/2: [invited B, owner A,
        // joined C] becomes A, C, B.
        return humans
            .OrderBy(item => item.IsOwner ? 0 : item.IsActive ? 1 : 2)
            .Select(item =>
            {
                var isMe = !string.IsNullOrEmpty(myUserId) &&
                           string.Equals(myUserId, item.UserId, StringComparison.Ordinal);
                return new GroupHumanRow(
                    UserId: item.UserId,
                    Name: DisplayName(group, item, isMe, myName),
                    RoleLabel: item.IsOwner ? "群主" : "成员",
                    StateLabel: item.IsActive ? null : "待对方同意",
                    IsMe: isMe,
                    CanKick: iAmOwner && !item.IsOwner && !isMe);
            })
            .ToList();
    }

    /// <summary>群内昵称 › 真实名 › role 兜底。</summary>
    internal static string DisplayName(ServerGroup group, GroupHuman item, bool isMe, string? myName)
    {
        var name = group.HumanName(item.UserId);
        // A nickname entry counts only if it is non-blank; otherwise the name falls through to the
        // viewer's own name or the role fallback.
        if (group.HumanNames.TryGetValue(item.UserId, out var nick) && nick.Trim().Length > 0)
        {
            return name;
        }
        // The account name applies only to the viewer's own row and is returned trimmed.
        if (isMe && myName is string trimmed && trimmed.Trim().Length > 0)
        {
            return trimmed.Trim();
        }
        return item.IsOwner ? "群主" : "同事";
    }

    /// <summary>详情页「真人成员 (active/10)」标题。</summary>
    public static string Heading(ServerGroup group, string myUserId, string? myName = null)
    {
        var rows = Build(group, myUserId, myName);
        // Counts rows without a state label, i.e. active ones: an owner, one joined member and one
        // pending member give 真人成员 (2/10).
        return $"真人成员 ({rows.Count(row => row.StateLabel is null)}/{HumanMax})";
    }

    /// <summary>
    /// 入口显隐:两个开关都开 + 还能加人(userGroupEnabled && isInvite)。
    ///
    /// 账号级单群继承（ACCOUNT_LEVEL_GROUP_JOIN_PLAN §1）：旧 group AI 开关可为
    /// false，但只要用户组开关为 true 就继续可用。上限由服务端判定。
    /// </summary>
    public static bool CanInvite(ServerGroup group, bool featureOn, bool multiOn = false)
    {
        // 多群总开关开(MULTI_GROUP_CHAT_PLAN §10):泛化邀请对象是同事,不限
        // AI 成员/owner 唯一 AI 的旧前提;非只读、还能加人时可用。
        if (multiOn)
        {
            return featureOn && group is { ReadOnly: false };
        }
        // Without the multi-group switch, the caller must also own the group and Members must hold
        // exactly one entry; a null group fails both patterns.
        return featureOn && group is { ReadOnly: false, IAmOwner: true, Members: { Count: 1 } };
    }

    /// <summary>
    /// 选择单来源（ORG_ROSTER_PLAN §8.3）：从候选名单里排除已在群里的人、
    /// 群主与自己，保持传入的顺序。
    /// </summary>
    public static IReadOnlyList<WebDirectoryPerson> InviteCandidates(
        IEnumerable<WebDirectoryPerson> people,
        ServerGroup group,
        string myUserId)
    {
        var taken = group.Humans.Select(item => item.UserId).ToHashSet(StringComparer.Ordinal);
        var ownerUserId = group.OwnerUserId;
        if (!string.IsNullOrEmpty(ownerUserId))
        {
            taken.Add(ownerUserId);
        }
        if (!string.IsNullOrEmpty(myUserId))
        {
            taken.Add(myUserId);
        }
        return people
            .Where(person => !taken.Contains(person.Id.ToString(CultureInfo.InvariantCulture)))
            .ToList();
    }

}
