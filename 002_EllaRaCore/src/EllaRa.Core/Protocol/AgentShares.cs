/*
 * Holds the client-side rules for agent sharing: the server feature flag, the three role strings,
 * their display labels, and who may grant, revoke or re-role whom. Owners can act on any share,
 * managers only on collaborators, and any other role gets nothing. Server error codes map to
 * user-facing text, with null telling the caller to show the server's own message.
 */
using System.Collections.Generic;

namespace EllaRa.Core.Protocol;

public static class AgentShareRules
{
    /// <summary>服务器的 hello.features 里带这个才说明它认识共享协议。</summary>
    public const string Feature = "agent_shares_v1";

    public const string Owner = "owner";
    public const string Manager = "manager";
    public const string Collaborator = "collaborator";

    /// <summary>被共享出去的身份：管理者和协作者。</summary>
    public static bool IsSharedRole(string role)
    {
        // Owner is not a shared role, so this returns false for owner and for any unknown string.
        return role == Manager || role == Collaborator;
    }

    public static string RoleLabel(string role)
    {
        switch (role)
        {
            case Owner:
                return "主人";
            case Manager:
                return "管理者";
            case Collaborator:
                return "协作者";
            default:
                // Unknown roles get an empty label, which also makes Tag empty and leaves the
                // parentheses in a grant sentence empty.
                return "";
        }
    }

    /// <summary>共享条目上显示的角色小章；不是共享身份时为空。</summary>
    public static string Tag(string role)
    {
        return IsSharedRole(role) ? "共享·" + RoleLabel(role) : "";
    }

    /// <summary>授予规则：主人能派管理者和协作者，管理者只能派协作者。</summary>
    public static bool CanGrant(string myRole, string role)
    {
        switch (myRole)
        {
            case Owner:
                return IsSharedRole(role);
            case Manager:
                return role == Collaborator;
            default:
                return false;
        }
    }

    /// <summary>收回或改角色：主人能动任何一条，管理者只能动协作者。</summary>
    public static bool CanManage(string myRole, string targetRole)
    {
        switch (myRole)
        {
            case Owner:
                // An owner may manage any target role, even owner or an unknown string, because
                // targetRole is not checked here.
                return true;
            case Manager:
                return targetRole == Collaborator;
            default:
                return false;
        }
    }

    /// <summary>这个身份可以发出去的角色集合，按「最该选的」排在前面。</summary>
    public static IReadOnlyList<string> GrantableRoles(string myRole)
    {
        switch (myRole)
        {
            case Owner:
                // Collaborator is listed before manager, following the most-likely-first order.
                return new[] { Collaborator, Manager };
            case Manager:
                return new[] { Collaborator };
            default:
                return System.Array.Empty<string>();
        }
    }

    /// <summary>服务器的稳定错误码 → 给同事看的话；不认识的返回 null，让调用方用服务器自己的 error 原文兜底。</summary>
    public static string? CodeText(string? code)
    {
        switch (code)
        {
            case "forbidden": return "没有权限这样操作";
            case "not_same_company": return "只能共享给同公司的同事";
            case "user_not_found": return "找不到这个同事";
            case "owner_cannot_share_self": return "不能共享给自己";
            case "shares_disabled": return "共享功能暂未开放";
            case "client_outdated": return "当前版本不支持共享，请升级到最新版";
            default: return null;
        }
    }
}
