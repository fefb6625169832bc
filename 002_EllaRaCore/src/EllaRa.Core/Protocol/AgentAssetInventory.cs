using System.Collections.Generic;

namespace EllaRa.Core.Protocol;

/// <summary>
/// The durable things an agent has built:
/// <c>Sites</c> (sites published to the open web and their tokens),
/// <c>Repos</c> (adopted git repositories + their remote), the
/// workspace and shared files.
/// </summary>
public sealed record AgentAssetInventory(
    int WorkspaceFiles,
    long WorkspaceBytes,
    IReadOnlyList<AgentAssetSite> Sites,
    IReadOnlyList<AgentAssetRepo> Repos,
    int SharedFiles)
{
    /// <summary>
    /// True only when the workspace is empty AND there are no sites, repos
    /// or shared files.
    /// </summary>
    public bool IsEmpty => WorkspaceFiles == 0 && Sites.Count == 0 && Repos.Count == 0 && SharedFiles == 0;
}

/// <summary>A site the agent has published to the open web, with its token.</summary>
public sealed record AgentAssetSite(string Token, string Name, string Url, string Since);

/// <summary>A git repository the agent has adopted, with its local path and remote.</summary>
public sealed record AgentAssetRepo(int Id, string Path, string Url, bool Archived);
