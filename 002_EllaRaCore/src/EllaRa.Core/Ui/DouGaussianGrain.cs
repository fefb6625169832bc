/*
 * Keeps a lock-guarded map from agent id to valid preset. Update replaces the map wholesale from a
 * list of agent summaries, and SetLocal changes one agent. Both raise Changed once per affected
 * id, after the lock is released, so handlers never run while the gate is held. Resolve passes the
 * stored preset, or null when there is none, to DouAvatar.Resolve.
 */
namespace EllaRa.Core.Ui;

public sealed class DouPresetBook
{
    private readonly object _gate = new();
    private readonly Dictionary<string, DouPreset> _presets = new(StringComparer.Ordinal);

    public static DouPresetBook Shared { get; } = new DouPresetBook();

    public event Action<string>? Changed;
    public DouIdentity Resolve(string agentId) => DouAvatar.Resolve(agentId, Of(agentId));
    public DouPreset? Of(string agentId)
    {
        // A null or empty id returns null without taking the lock.
        if (string.IsNullOrEmpty(agentId)) return null;
        lock (_gate)
            return _presets.TryGetValue(agentId, out var preset) ? preset : null;
    }

    public void Update(IReadOnlyList<Protocol.AgentSummary> agents)
    {
        var changed = new List<string>();
        lock (_gate)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var a in agents)
            {
                seen.Add(a.Id);
                // A missing or invalid preset removes any stored entry, and counts as a change
                // only if an entry existed.
                if (a.AvatarPreset is { IsValid: true } p)
                {
                    // A preset equal under == to the stored one is skipped, so unchanged agents
                    // raise no event.
                    if (_presets.TryGetValue(a.Id, out var old) && old == p) continue;
                    _presets[a.Id] = p; changed.Add(a.Id);
                }
                else if (_presets.Remove(a.Id)) changed.Add(a.Id);
            }
            // An agent that is no longer listed leaves no value behind.
            foreach (var id in _presets.Keys.Where(id => !seen.Contains(id)).ToList())
            { _presets.Remove(id); changed.Add(id); }
        }
        foreach (var id in changed) Changed?.Invoke(id);
    }

    public void SetLocal(string agentId, DouPreset? preset)
    {
        bool changed;
        lock (_gate)
        {
            if (preset is { IsValid: true } p)
            {
                // This is a change when the id is new or the preset differs under !=.
                changed = !_presets.TryGetValue(agentId, out var old) || old != p;
                _presets[agentId] = p;
            }
            else changed = _presets.Remove(agentId);
        }
        if (changed) Changed?.Invoke(agentId);
    }
}
