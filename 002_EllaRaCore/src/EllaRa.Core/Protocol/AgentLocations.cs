/*
 * Wire strings that mark an agent as running locally or in the cloud.
 */
namespace EllaRa.Core.Protocol;

/// <summary>AgentSummary.Location 的取值：跑在本机节点上，还是云端。</summary>
public static class AgentLocations
{
    public const string Local = "local";
    public const string Cloud = "cloud";
}
