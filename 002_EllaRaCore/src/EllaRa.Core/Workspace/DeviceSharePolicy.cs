/*
 * Handles per-agent sharing of a computer: it normalizes agent ids, applies a share toggle to a
 * device list, picks the agents that may be named, summarizes share counts and turns relay
 * failures into messages. Apply and Summary check shares through WorkspaceDevice.IsSharedWith,
 * which normalizes ids with NormalizeAgentId, so stored ids must stay trimmed and lowercase.
 */
using EllaRa.Core.Protocol;
namespace EllaRa.Core.Workspace;

/// Per-agent consent for a computer a person owns.
public static class DeviceShare
{
    public const string Feature = "device_agent_share_v1";
    public const string Title = "共享给助手";
    public const string Detail = "勾选后，这个助手被它的其他归属人使用时，也能操作这台电脑。";
    public const string NoAgents = "你名下还没有助手。";

    /// <summary>
    /// Null becomes empty, which callers treat as no agent; for example " Bot-A " becomes "bot-a".
    /// </summary>
    public static string NormalizeAgentId(string? agentId)
        => (agentId ?? string.Empty).Trim().ToLowerInvariant();

    /// Reflects a share setting in the device list, leaving other devices untouched.
    public static IReadOnlyList<WorkspaceDevice> Apply(
        IReadOnlyList<WorkspaceDevice> devices,
        string deviceId,
        string agentId,
        bool shared)
    {
        var agent = NormalizeAgentId(agentId);
        var target = deviceId.Trim();
        // A blank id leaves nothing to match, so the list comes back unchanged.
        if (agent.Length == 0 || target.Length == 0)
        {
            return devices;
        }
        return devices.Select(device =>
        {
            // Devices already in the requested state are kept as they are, so sharing twice never
            // adds a duplicate id.
            if (!string.Equals(device.DeviceId.Trim(), target, StringComparison.OrdinalIgnoreCase)
                || device.IsSharedWith(agent) == shared)
            {
                return device;
            }
            // The with-expression builds a new record and leaves the input device unchanged.
            var updated = device with
            {
                SharedAgentIds = shared
                    ? [.. device.SharedAgentIds, agent]
                    : device.SharedAgentIds.Where(id => id != agent).ToList()
            };
            return updated;
        }).ToList();
    }

    /// Agents this account may name in a share request.
    public static IReadOnlyList<AgentSummary> Candidates(IEnumerable<AgentSummary> agents)
        => agents.Where(agent => !agent.IsLocal).ToList();

    public static string Summary(WorkspaceDevice device, IEnumerable<AgentSummary> agents)
    {
        // Only agents in the given list are counted; shared ids missing from it add nothing.
        var count = agents.Count(agent => device.IsSharedWith(agent.Id));
        return count > 0 ? $"{count} 个助手" : "未共享";
    }

    /// The relay's typed failure text, with a generic fallback for old builds.
    public static string ErrorText(string? code, string? error)
    {
        // Text sent by the relay takes precedence over the code mapping.
        if (!string.IsNullOrWhiteSpace(error))
        {
            return error!.Trim();
        }
        return code switch
        {
            "not_your_device" => "这台设备不在你的账号下",
            "not_your_agent" => "这个助手不在你名下",
            "not_computer" => "手机和网页端不能被助手使用，只能共享电脑",
            "disabled" => "设备共享功能已关闭",
            _ => "共享设置没有保存成功"
        };
    }
}
