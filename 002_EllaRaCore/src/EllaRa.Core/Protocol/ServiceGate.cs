namespace EllaRa.Core.Protocol;

/// <summary>
/// 服务端对某只 Bot 挂的用量闸门（用量卡片的内容）：原因码、标题、说明，
/// 何时恢复，以及已用 / 上限（带单位）。值相等，名册据此判断有没有变化。
/// </summary>
public sealed record ServiceGate(
    string Code,
    string Title,
    string Detail,
    DateTimeOffset? ResetAt = null,
    double? Used = null,
    double? Limit = null,
    string? Unit = null);
