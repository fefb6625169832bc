/*
 * Immutable records for directory people, the current user, agents, nodes, share pages and
 * inspected files; a node or share page nests lists of shares and agents.
 */
using System;
using System.Collections.Generic;

namespace EllaRa.Core.Protocol;

public sealed record WebDirectoryPerson(
    long Id, string Username, string Name, string Department,
    IReadOnlyList<WebDirectoryAgent> Agents, string? Email = null);

public sealed record WebMe(long Id, string Username, string Role);

/// <summary>
/// NodeId and NodeName default to null and IsBox to false when omitted.
/// </summary>
public sealed record WebAgent(
    string AgentId, string Name, string Status,
    long? NodeId = null, string? NodeName = null, bool IsBox = false);

public sealed record WebNode(
    long NodeId, string NodeName, bool IsBox,
    IReadOnlyList<WebShare> Shares, IReadOnlyList<WebAgent> Agents);

/// <summary>
/// Uses init-only properties, so callers set only the members they need.
/// </summary>
public sealed record WebSharesPage
{
    /// <summary>
    /// An initializer that leaves a list out gets an empty array rather than null.
    /// </summary>
    public IReadOnlyList<WebShare> Shares { get; init; } = Array.Empty<WebShare>();
    public IReadOnlyList<WebAgent> Agents { get; init; } = Array.Empty<WebAgent>();
    public IReadOnlyList<WebAgent> BoxAgents { get; init; } = Array.Empty<WebAgent>();
    public bool NodeIsBox { get; init; }
    public IReadOnlyList<WebNode> Nodes { get; init; } = Array.Empty<WebNode>();
    public string? Error { get; init; }
}

/// <summary>
/// Mtime may be null.
/// </summary>
public sealed record WebInspectFile(string Path, long Size, DateTimeOffset? Mtime, bool Dir);
