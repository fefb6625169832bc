namespace EllaRa.Core.Protocol;

/// <summary>A selectable TTS voice, as advertised by the server. <see cref="Label"/> is already the
/// display name (the server resolves any localisation), so callers should show it verbatim and use
/// <see cref="Id"/> only for routing.</summary>
public sealed record VoiceOption(string Id, string Label, string Gender, string Style)
{
    /// <summary>Header under which the settings view lists this voice.</summary>
    public string GroupName => Gender switch { "f" => "女声", "m" => "男声", _ => "中性" };

    /// <summary>Fixed header order so a late-arriving voice never reshuffles what is already shown.</summary>
    public int GroupOrder => Gender switch { "f" => 0, "m" => 2, _ => 1 };
}

/// <summary>Speech-to-text, text-to-speech and per-agent voice calls. The phone side of the wire.</summary>
public sealed record VoiceCallInfo(IReadOnlyList<string> Agents, long? MaxMs)
{
    /// <summary>What the server can speak, in the order it chose. Empty means no TTS profile is
    /// configured, in which case the client should not show its own voice list.</summary>
    public IReadOnlyList<VoiceOption> Voices { get; init; } = Array.Empty<VoiceOption>();

    /// <summary>The voice used when no preference matches.</summary>
    public string? DefaultVoice { get; init; }

    /// <summary>This client's saved voice per agent, keyed by lowercased agent id.</summary>
    public IReadOnlyDictionary<string, string> VoicePrefs { get; init; } = new Dictionary<string, string>();

    /// <summary>The server side switch. Without it nothing else in this object is trusted on its own.</summary>
    public bool VoiceSwitch { get; init; }

    /// <summary>Preview sits behind its own switch, on top of <see cref="VoicesEnabled"/>.</summary>
    public bool VoicePreview { get; init; }

    /// <summary>Whether the picker should be usable at all. The switch alone is not enough: it can be
    /// on while no voices are listed.</summary>
    public bool VoicesEnabled => VoiceSwitch && Voices.Count > 0;

    public bool PreviewEnabled => VoicesEnabled && VoicePreview;

    /// <summary>Agents that must answer by voice. A single <c>"*"</c> entry means every agent.</summary>
    public bool Allows(string? agentId) =>
        !string.IsNullOrWhiteSpace(agentId) &&
        Agents.Any(id => id == "*" || string.Equals(id, agentId.Trim(), StringComparison.OrdinalIgnoreCase));

    public VoiceOption? FindVoice(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return null;
        return Voices.FirstOrDefault(voice => string.Equals(voice.Id, id.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The voice this client should use for <paramref name="agentId"/>: its own remembered
    /// choice if it is still on offer, else the server default, else the first voice the server lists.
    /// Returns null when voices are not enabled, so the caller can omit the field.</summary>
    public string? PreferredVoice(string? agentId)
    {
        if (!VoicesEnabled)
            return null;

        if (!string.IsNullOrWhiteSpace(agentId) &&
            VoicePrefs.TryGetValue(agentId.Trim().ToLowerInvariant(), out var remembered))
        {
            var voice = FindVoice(remembered);
            if (voice is not null)
                return voice.Id;
        }

        return FindVoice(DefaultVoice)?.Id ?? Voices[0].Id;
    }
}

/// <summary>
/// One multiplexed call frame. <see cref="Type"/> mirrors the server's tag name in <c>wire.rs</c>;
/// only the fields relevant to that type are populated, so this stays a flat record rather than a
/// class hierarchy.
/// </summary>
public sealed record CallFrame
{
    public required string Type { get; init; }
    public string? CallId { get; init; }
    public string? AgentId { get; init; }
    public string? State { get; init; }
    public string? Reason { get; init; }
    public long? MaxMs { get; init; }
    public long? DurationMs { get; init; }
    public byte[]? Audio { get; init; }
    public string? Role { get; init; }
    public string? Text { get; init; }
    public string? TaskId { get; init; }
    public string? TaskState { get; init; }
    public string? Request { get; init; }
    public string? Code { get; init; }
    public string? Message { get; init; }
    // Mirrors wire.rs; populated only where the server has one.
    public string? Voice { get; init; }
    public string? RequestId { get; init; }
    public long? Rate { get; init; }
}

/// <summary>One on/off bit in the phone's activity footer.</summary>
public sealed record AgentActivity(string Kind, string Label);

public static class PersonaKeys
{
    public const string Hint = "Enter 保存 · 描述里 Ctrl+Enter";

    /// <summary>Whether a keystroke in the persona editor should save instead of inserting.
    /// <para>
    /// A single-line field commits on plain Enter, a multiline one commits on Ctrl+Enter and lets
    /// plain Enter break the line. Shift+Enter is never a shortcut, so the caller must leave
    /// Shift+Enter to the platform.
    /// </para>
    /// <para>
    /// Takes plain booleans rather than UI key types so this assembly stays free of any UI
    /// framework; the view code-behind reads the key and modifiers and passes the three parts.
    /// </para>
    /// </summary>
    public static bool SavesOnEnter(bool multiline, bool shift, bool control)
    {
        if (shift)
            return false;
        return !multiline || control;
    }
}
