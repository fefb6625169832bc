using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

/// <summary>
/// A single row in the merged conversation list: either a live agent
/// or a saved session.
/// </summary>
/// <param name="Id">"live:{agentId}" for a live row, else the session id.</param>
/// <param name="IsLive">True for a live agent row; false for a closed session.</param>
/// <param name="Title">Short display name of the row.</param>
/// <param name="Preview">Last message shown as the row's preview.</param>
/// <param name="IsWorking">True while the agent is mid-turn.</param>
public sealed record ConversationItem(
    string Id,
    string AgentId,
    bool IsLive,
    string Title,
    ChatMessage? Preview,
    DateTimeOffset Timestamp,
    bool IsWorking = false,
    PreviewSync Sync = PreviewSync.None)
{
    /// <summary>
    /// The prefix keeps a live row's id apart from saved session ids: agent "a1" becomes "live:a1",
    /// while AgentId still holds "a1".
    /// </summary>
    public static string LiveId(string agentId) => "live:" + agentId;
}
