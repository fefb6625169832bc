/*
 * View model for one sidebar row, which may be an agent's live chat, a past conversation, a group
 * chat, or the header of a user-made group. Identity and layout fields are init-only and fixed for
 * each build of the list. Working, unread, needs-you and collapsed are settable and notify through
 * Set, so the row can refresh in place.
 */
using EllaRa.Core.Ui;

namespace EllaRa.App.ViewModels;

/// <summary>
/// 侧栏里的一行：一只助手的实时会话、一条历史会话、一个群聊，
/// 或者一个用户自建分组的组头（组头也长成一行，带自己的未读 / 菜单 / 折叠）。
/// 列表每次同步都会整批重建，行内会跳动的状态（工作中 / 未读）可以原地刷新。
/// </summary>
public sealed class ConversationRow : Observable
{
    private bool _isWorking;
    private int _unreadCount;
    private bool _needsYou;
    private bool _isCollapsed;

    public ConversationRow(string id, string agentId, string displayName)
    {
        // Only Id, AgentId and DisplayName are required at construction. Every other field keeps
        // its default unless an object initializer sets it.
        Id = id;
        AgentId = agentId;
        DisplayName = displayName;
    }

    /// <summary>行 id：实时会话是 live:{agentId}，群聊是群的行 id，历史会话是它自己的 id，组头是 sidebar-group:{groupId}。</summary>
    public string Id { get; }
    /// <summary>助手 id；群聊和组头为空串。</summary>
    public string AgentId { get; }
    /// <summary>群聊的群 id；不是群聊时为 null。</summary>
    public string? GroupId { get; init; }
    /// <summary>阅读态 / 偏好用的会话键：单聊是 agent id，群聊是群的行 id。</summary>
    public string ConversationKey { get; init; } = string.Empty;
    public string DisplayName { get; init; }
    public string Preview { get; init; } = string.Empty;
    public DateTimeOffset Timestamp { get; init; }
    public Uri? AvatarUrl { get; init; }
    /// <summary>置顶（置顶区按服务器给的顺序排）。</summary>
    public bool Pinned { get; init; }
    public bool IsGroup { get; init; }
    /// <summary>实时会话（不是一条已关闭的历史会话）。</summary>
    public bool IsLive { get; init; } = true;
    public bool IsMainBot { get; init; }
    /// <summary>所在的用户自建分组；不在任何分组时为 null。</summary>
    public string? SidebarGroupId { get; init; }
    /// <summary>这一行是用户自建分组的组头。</summary>
    public bool IsSidebarGroupHeader { get; init; }
    /// <summary>组头下面有几行。</summary>
    public int MemberCount { get; init; }

    /// <summary>落在置顶网格里的行。</summary>
    public bool IsInGrid => Pinned && !IsSidebarGroupHeader;

    public string Initial => UserAvatar.Monogram(DisplayName);

    public bool IsWorking
    {
        get => _isWorking;
        set => Set(ref _isWorking, value);
    }

    public int UnreadCount
    {
        get => _unreadCount;
        // HasUnread and UnreadText are derived from the count, so they are raised only when Set
        // reports that the count changed.
        set { if (Set(ref _unreadCount, value)) { Raise(nameof(HasUnread)); Raise(nameof(UnreadText)); } }
    }

    public bool HasUnread => _unreadCount > 0;
    /// <summary>
    /// Example: a count of 120 shows "99+", and 5 shows "5".
    /// </summary>
    public string UnreadText => _unreadCount > 99 ? "99+" : _unreadCount.ToString();

    /// <summary>会话处在 needs_you，且用户还没读到那一刻。</summary>
    public bool NeedsYou
    {
        get => _needsYou;
        set => Set(ref _needsYou, value);
    }

    /// <summary>组头折叠着（组里的行不显示）。</summary>
    public bool IsCollapsed
    {
        get => _isCollapsed;
        set => Set(ref _isCollapsed, value);
    }

    public override string ToString() => DisplayName;
}
