/*
 * Models the human members of a group chat and the server's invite and joined pushes, each turned
 * into a system-message sentence that prefers the server's own text. GroupHumanRules adds two
 * feature flags, two fixed hints and an error-code table. Unknown codes yield null, so callers
 * fall back to the server's error text.
 */
namespace EllaRa.Core.Protocol;

/// <summary>
/// 一个群里的一位真人成员。<see cref="State"/> 决定这条有没有「退出/解散」那一档。
/// </summary>
public sealed record GroupHuman(string UserId, string Role, string State)
{
    /// <summary>还在群里；只有这一档显示「退出/解散」。</summary>
    public bool IsActive => State == "active";

    /// <summary>
    /// Role and State are compared as exact strings, so any other casing or value counts as neither
    /// owner nor active.
    /// </summary>
    public bool IsOwner => Role == "owner";
}

/// <summary>
/// 服务器推来的「被邀请入群」提示。
/// </summary>
public sealed record GroupInvite(
    string GroupId,
    string GroupName,
    string InvitedByName,
    string? Text)
{
    /// <summary>给系统消息用的一句话：优先用服务器现成拟好的，没有就按邀请人和群名自己拟。</summary>
    public string Sentence => string.IsNullOrWhiteSpace(Text)
        ? InvitedByName + " 邀请你加入群聊「" + GroupName + "」"
        : Text.Trim();
}

/// <summary>
/// 服务器推来的「你刚被拉进群」提示。
/// </summary>
public sealed record GroupJoinedNotice(
    string GroupId,
    string GroupName,
    string ByName,
    string? Text)
{
    /// <summary>给系统消息用的一句话：优先用服务器现成拟好的，没有就按拉人的人和群名自己拟。</summary>
    public string Sentence => string.IsNullOrWhiteSpace(Text)
        ? (ByName.Trim().Length > 0 ? ByName.Trim() : "同事") + " 把你拉进了群聊「" + GroupName + "」"
        : Text.Trim();
}

/// <summary>群里有真人成员时的功能标志、提示和错误码文案。</summary>
public static class GroupHumanRules
{
    /// <summary>
    /// Plain feature string for groups with human members, kept apart from the multi-human flag
    /// below.
    /// </summary>
    public const string Feature = "group_humans_v1";

    /// <summary>多真人群聊的功能标志。</summary>
    public const string MultiFeature = "group_multi_v1";

    /// <summary>当前版本不能参与有其他同事的群时的提示。</summary>
    public const string OutdatedHint = "这个群有其他同事加入，当前版本不能参与，请升级到最新版";

    /// <summary>群转为只读时的提示。</summary>
    public const string ReadOnlyHint = "这个群已转为只读（助手主人的账号已停用），可以查看历史，不能发送";

    /// <summary>服务器的稳定错误码 → 给同事看的话；不认识的返回 null，让调用方用服务器自己的 error 原文兜底。</summary>
    public static string? CodeText(string? code)
    {
        // client_outdated and group_readonly reuse the hint constants, so the error text matches
        // the hints shown elsewhere.
        return code switch
        {
            "not_owner" => "只有群主可以这样操作",
            "not_same_company" => "只能邀请同公司的同事",
            "invitee_client_outdated" => "对方的客户端版本太旧，请对方升级后再邀请",
            "client_outdated" => OutdatedHint,
            "group_readonly" => ReadOnlyHint,
            "single_agent_only" => "拉了同事的群只能有一个助手",
            "already_member" => "对方已经在群里了",
            "already_invited" => "已经邀请过了，等对方答复",
            "too_many_humans" => "群里的同事已经到上限了",
            "owner_cannot_leave" => "群主不能退出，可以解散这个群",
            _ => null,
        };
    }
}
