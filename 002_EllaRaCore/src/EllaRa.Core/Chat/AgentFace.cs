namespace EllaRa.Core.Chat;

/// <summary>
/// Which agent a chat row speaks for: its id and its avatar. The avatar is <c>null</c> when the
/// lookup found none, which callers paint as their monogram.
/// </summary>
public readonly record struct AgentFace(string AgentId, Uri? AvatarUrl)
{
    /// <summary>
    /// Looks the agent up by its known id, or by its label when no id is known. The id falls back
    /// to what the lookup found, then to the label.
    /// </summary>
    public static AgentFace Resolve(string? knownId, string? label,
        Func<string, (string?, Uri?)>? lookup)
    {
        // The known id is the lookup key when present, else the label; a blank key or a missing
        // lookup skips the lookup, so the avatar stays null.
        var key = knownId ?? label;
        (string?, Uri?)? found = !string.IsNullOrWhiteSpace(key) && lookup != null
            ? lookup(key)
            : null;
        return new AgentFace(knownId ?? found?.Item1 ?? label ?? string.Empty, found?.Item2);
    }
}
