namespace EllaRa.Core.Protocol;

using System.Text.Json;
using System.Text.Json.Serialization;

using Chat;
using Ui;

/// <summary>
/// IsLocal matches Location case-sensitively, but UsesBloubAvatar ignores case in AvatarStyle.
/// ShareRole and OwnerUserId have no initializer, so they stay null unless set.
/// </summary>
public sealed record AgentSummary(
    string Id, string Name, Uri? AvatarUrl = null, string? Sync = null,
    string? Model = null, string? ModelLabel = null, bool SelfCreated = false,
    string Title = "", string Description = "", string TagLine = "",
    bool AvatarPending = false,
    string Location = "cloud",
    string NodeName = "",
    /// <summary>
    /// 头像渲染方式: "image" | "bloub" | "color" | "vector"。
    /// 默认 "image"（保留服务端图片؛没头像时折回柔软小头＠）。
    /// 选 "bloub" 时由 NetworkAvatar 内置组件画粒子+旗鱼，并忽略 AvatarUrl。
    /// 选 "vector" 时使用 <see cref="AvatarPreset"/> 并忽略 AvatarUrl（客户端矢量绘制）。
    /// </summary>
    string AvatarStyle = "image",
    string? AvatarColor = null,
    /// <summary>
    /// 矢量头像的完整预设；空 = 沿用旧流程（AvatarStyle=vector 会回落到兔子）。
    /// </summary>
    Ui.DouPreset? AvatarPreset = null,
    bool? CanDeleteFlag = null,
    ServiceGate? ServiceGate = null)
{
    /// <summary>
    /// A Claw card only says a service path exists. When it carries a serviceGate, the app must ask a
    /// pull-only agent-status client before tapping. Assuming the gateway address is online hides real
    /// gateway failures and makes a stale agent look usable. Missing gate means unresolved, not assumed online.
    /// </summary>
    public ServiceGate? ServiceGate { get; init; } = ServiceGate;

    /// <summary>共享角色:"" | AgentShareRules.RoleOwner | Viewer | Operator | Copy。</summary>
    public string ShareRole { get; init; }

    /// <summary>该智能体的物理所有者 userId;shareRole 非空时由服务端填写(用于展示only)。</summary>
    public string OwnerUserId { get; init; }

    /// <summary>所有者昵称/头像;最大努力填充。</summary>
    public string OwnerName { get; init; } = "";

    /// <summary>
    /// Null means the server sent no flag. The two flags fall back differently, as shown below.
    /// </summary>
    public bool? CanConfigureFlag { get; init; }
    public bool? CanShareFlag { get; init; }

    /// <summary>是否来自他人分享(非自有)。</summary>
    public bool IsSharedToMe => AgentShareRules.IsSharedRole(ShareRole);

    /// <summary>
    /// With no flag, configuring is allowed and sharing is not. An explicit value from the server
    /// always wins.
    /// </summary>
    public bool CanConfigure => CanConfigureFlag ?? true;
    public bool CanShare => CanShareFlag ?? false;

    public string ShareTag => string.Empty;

    public string ShareFromLabel => string.Empty;

    public bool CanLeaveShare => false;

    /// <summary>
    /// 是否允许删除。标那些云端存在但还不能由集成副本删除的智能体，
    /// 上滑时只剩「取消」，避免 DELETE /api/agents 对其 404 报错。
    /// 缺省时以是否自己创建为准。
    /// </summary>
    public bool Deletable => CanDeleteFlag ?? SelfCreated;

    /// <summary>作品库里的自有智能体：自建或可删除。</summary>
    public bool OwnedByMe => SelfCreated || Deletable;

    /// <summary>本地智能体不能作为模板分享。</summary>
    public bool CanShareAsTemplate => !IsLocal;

    /// <summary>Whether the agent's location is "local".</summary>
    public bool IsLocal => string.Equals(Location, "local", StringComparison.Ordinal);
    /// <summary>AvatarStyle=bloub 时不认 AvatarUrl，NetworkAvatar 自动画粒子+旗鱼。</summary>
    public bool UsesBloubAvatar => string.Equals(AvatarStyle, "bloub", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A whitespace-only name falls back to Id: Name "  " with Id "a1" shows "a1". A padded name is
    /// shown trimmed.
    /// </summary>
    public string DisplayName => Name.Trim() is { Length: > 0 } trimmed ? trimmed : Id;
    public IReadOnlyList<string> Tags => AgentPersona.SplitTags(TagLine);
    /// <summary>
    /// Counts only fields with non-whitespace text. All three default to "", never null.
    /// </summary>
    public bool HasPersona =>
        Title.Trim().Length > 0 || Description.Trim().Length > 0 || TagLine.Trim().Length > 0;
    public string PersonaSummary => AgentPersona.Summarize(Title, Description, TagLine);
}

/// <summary>
/// 可用模型条目；Ref 用服务端同款 provider/id；models 仅返回 available 的（设计 §8.1）。
/// </summary>
public sealed record ModelOption(
    string Ref,
    string Label,
    string Provider,
    bool Current = false,
    /// <summary>cloud = 云端模型；local = 本地模型。</summary>
    string Origin = "cloud")
{
    /// <summary>
    /// A blank provider shows only the label. Provider "ollama" with Label "gemma" gives "ollama ·
    /// gemma", and Provider is not trimmed.
    /// </summary>
    public string DisplayName => Provider.Trim().Length == 0
        ? Label
        : $"{Provider} · {Label}";

    /// <summary>本地模型（Bloub 自身 ollama/lmstudio 或 Core 探到的 gemma4:* 等）。</summary>
    public bool IsLocal =>
        string.Equals(Origin, "local", StringComparison.OrdinalIgnoreCase);

    /// <summary>菜单分组标题。</summary>
    public string OriginGroup => IsLocal ? "本地模型" : "云端模型";
}
