using System;
using System.Collections.Generic;
using System.Linq;
namespace EllaRa.Core.Ui;

/// <summary>
/// Tracks which Grok agents are currently working.
/// Maintains a set of work-in-progress agent IDs;
/// Update replaces the set and returns whether anything changed.
/// </summary>
public sealed class GrokAvatarActivity
{
    readonly HashSet<string> _working = new(StringComparer.Ordinal);
    public event Action? Changed;
    public bool IsWorking(string agentId) =>
        !string.IsNullOrEmpty(agentId) && _working.Contains(agentId);

    public int Count => _working.Count;

    public bool Update(IEnumerable<string> workingAgentIds)
    {
        var fresh = new HashSet<string>(workingAgentIds
                .Where(id => !string.IsNullOrEmpty(id)),StringComparer.Ordinal);
        if (fresh.SetEquals(_working))
            return false;
        _working.Clear();
        _working.UnionWith(fresh);
        Changed?.Invoke();
        return true;
    }
}
