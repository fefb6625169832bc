namespace EllaRa.Core.App;

/// <summary>
/// 服务端下发的「这个会话正在忙」状态：行 id、阶段（working / waiting_on …）、
/// 展示文案、在等哪位同事，以及来源（如 relay）和起始时间。
/// </summary>
public sealed record ConversationWork(
    string RowId,
    string Phase,
    string Label,
    string? PeerName = null,
    string? PeerAgentId = null,
    string? Source = null,
    string? SourceId = null,
    DateTimeOffset? Since = null);
