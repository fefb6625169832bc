/*
 * Validates group creation and customization on the client. Member counts, kept-member counts and
 * trimmed group names each return a user-facing message, or null when valid. Ids follow fixed
 * prefixes: g_ marks a server group, gu- plus the idempotency key names a human message, and
 * group-pending- plus group and agent ids names a placeholder.
 */
using System;

namespace EllaRa.Core.Protocol;

/// <summary>
/// 服务器端群聊的客户端规则：人数和群名校验，以及几种 id 约定。
/// </summary>
public static class ServerGroupRules
{
    /// <summary>建群时至少要选的助手数。</summary>
    public const int MemberMin = 2;

    /// <summary>每个群最多的助手数。</summary>
    public const int MemberMax = 100;

    public const string NeedAtLeastTwo = "选择至少两个 Agent";

    /// <summary>群定制里至少要留下的人数。</summary>
    public const int KeepMin = 1;

    public const string NeedAtLeastOne = "群里至少要留一个 Agent";

    /// <summary>单成员群合法但别扭——创建/定制时提示，不拦保存。</summary>
    public const string SingleMemberHint = "只剩一个成员，建议改用单聊";

    public const string RetryOfflineHint = "网络断开，恢复后再重试";

    public const string RetryQueuedHint = "网络断开，连上后自动重试";

    /// <summary>群名的最大长度。</summary>
    public const int NameLimit = 60;

    /// <summary>超过助手数上限时的提示。</summary>
    public static string OverCap(int max = MemberMax) => $"群聊最多 {max} 个助手";

    /// <summary>
    /// 检查建群选的助手数；越界返回面向用户的话，合法返回 null。
    /// </summary>
    public static string? MemberCountIssue(int count)
    {
        // Worked example: 1 returns the need-two text, 101 returns the cap text, and 2 to 100
        // return null.
        if (count < MemberMin) return NeedAtLeastTwo;
        if (count > MemberMax) return OverCap(MemberMax);
        return null;
    }

    /// <summary>检查群定制里保留的人数；越界返回面向用户的话，合法返回 null。</summary>
    public static string? KeepCountIssue(int count)
    {
        // Customization allows a single kept member: count 1 returns null here, while
        // MemberCountIssue(1) rejects it, and ShowsSingleMemberHint only flags it without
        // blocking.
        if (count < KeepMin) return NeedAtLeastOne;
        if (count > MemberMax) return OverCap(MemberMax);
        return null;
    }

    /// <summary>只剩一个成员时显示单成员提示。</summary>
    public static bool ShowsSingleMemberHint(int count) => count == 1;

    public static string NameTooLong => $"群名不能超过 {NameLimit} 字";

    /// <summary>
    /// 群名校验（trim 后判）。allowEmpty 用于定制页——留空表示保持原名不改。
    /// 返回 null 表示合法，否则返回面向用户的话。
    /// </summary>
    public static string? NameIssue(string? name, bool allowEmpty)
    {
        var trimmed = (name ?? string.Empty).Trim();
        // With allowEmpty a blank name passes. Whitespace-only counts as blank because the length
        // test runs after trimming. A 60-character name passes and 61 fails.
        if (trimmed.Length == 0) return allowEmpty ? null : NameEmpty;
        return trimmed.Length > NameLimit ? NameTooLong : null;
    }

    public const string NameEmpty = "请输入群名";

    public static bool IsServerId(string? id)
        => id is not null && id.StartsWith("g_", StringComparison.Ordinal);

    /// <summary>真人发的群消息的 message_id。</summary>
    public static string UserMessageId(string idempotencyKey) => "gu-" + idempotencyKey;

    /// <summary>同群同助手的占位 id。</summary>
    public static string PlaceholderId(string groupId, string agentId) => "group-pending-" + groupId + "-" + agentId;

    public static bool IsPlaceholderId(string? id)
        => id is not null && id.StartsWith("group-pending-", StringComparison.Ordinal);
}
