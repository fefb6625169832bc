using System.Collections.Generic;

namespace EllaRa.Core.Protocol;

/// <summary>
/// 一个 Agent 已经发出去的共享名单。
/// </summary>
public sealed record AgentShareList(
    string AgentId,
    string MyRole,
    string OwnerUserId,
    string OwnerName,
    IReadOnlyList<AgentShare> Shares);
