/*
 * Holds what is kept from the last successful login (token, device id, client endpoint, user,
 * agents and save time) plus sync state that callers set with init. From copies a login result and
 * stamps it with the current UTC time, leaving the sync state at its empty defaults.
 */
using EllaRa.Core.App;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Storage;

/// <summary>上次成功登录的会话。令牌来自服务端认证，本机从不自行创造。</summary>
public sealed record SessionSnapshot(
    string Token,
    string DeviceId,
    ClientEndpoint Client,
    UserProfile User,
    IReadOnlyList<AgentSummary> Agents,
    DateTimeOffset SavedAt)
{
    public static SessionSnapshot From(DesktopLoginSuccess login)
        => new(login.Token, login.DeviceId, login.Client, login.User, login.Agents, DateTimeOffset.UtcNow);

    /// <summary>最后处理的事件序号；没有记录时为 null。</summary>
    public long? EventSeq { get; init; }

    /// <summary>每个会话已读到的消息序号（同步水位线）。</summary>
    public IReadOnlyList<ConversationRead> ConversationReads { get; init; } = [];

    /// <summary>尚未发出的已读水位线。</summary>
    public IReadOnlyList<ConversationRead> PendingConversationReads { get; init; } = [];

    /// <summary>已确认删除的消息 id。</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> DeletedMessageIds { get; init; }
        = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
}
