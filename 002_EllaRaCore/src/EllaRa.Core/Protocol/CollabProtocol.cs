/*
 * Immutable records carry shared-space invites and lookup results, with computed properties for
 * display and eligibility.
 */
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace EllaRa.Core.Protocol;

public sealed record SharedSpaceInvite(
    long Id,
    long SpaceId,
    string SpaceName,
    string AgentId,
    string? AgentName,
    string InvitedBy,
    string Mode,
    string CreatedAt)
{
    /// <summary>
    /// Only an exact, case-sensitive "rw" gives the read-write label; "RW" or any other mode gets
    /// the read-only one.
    /// </summary>
    public string PermissionLabel => string.Equals(Mode, "rw", StringComparison.Ordinal)
        ? "成员，可读写"
        : "旁观，只读";
}

public sealed record SharedSpaceLookupUser(
    string Id,
    string? Name);

public sealed record SharedSpaceLookupAgent(
    string AgentId,
    string Name,
    string? State)
{
    /// <summary>
    /// An agent can be invited only when State is null or empty; any other value, even whitespace,
    /// blocks it.
    /// </summary>
    public bool CanInvite => string.IsNullOrEmpty(State);
}
