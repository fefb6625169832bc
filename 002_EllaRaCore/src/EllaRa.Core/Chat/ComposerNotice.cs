namespace EllaRa.Core.Chat;

/// <summary>The composer's warning slot. A warning belongs to one conversation:
/// it is shown while that conversation is on screen, parked under its key
/// otherwise, and brought back when the user returns to it.</summary>
public sealed class ComposerNotice
{
    readonly Dictionary<string, string> _parked =
        new Dictionary<string, string>(StringComparer.Ordinal);

    public string Text { get; private set; } = string.Empty;

    /// <summary>The conversation the shown warning belongs to; null when nothing
    /// is shown or its owner is unknown.</summary>
    public string? Owner { get; private set; }

    /// <summary>Shows the warning when its conversation is the one on screen;
    /// otherwise parks it under that conversation, and an empty text clears
    /// what was parked there.</summary>
    public bool ShowFor(string text, string owner, string viewingKey)
    {
        // Ordinal match: a warning for the conversation on screen is shown at once and is never
        // parked.
        if (string.Equals(owner, viewingKey, StringComparison.Ordinal))
            return Show(text, viewingKey);
        if (text.Length == 0) _parked.Remove(owner);
        else _parked[owner] = text;
        return false;
    }

    public bool Show(string text, string? viewingKey)
    {
        var changed = !string.Equals(Text, text, StringComparison.Ordinal);
        Text = text;
        // A warning has an owner only while it is shown; clearing the text also drops the owner,
        // so Leave then has nothing to park.
        Owner = text.Length > 0 ? viewingKey : null;
        return changed;
    }

    /// <summary>Leaving a conversation parks its shown warning under its owner,
    /// so it is not drawn in the next conversation.</summary>
    public bool Leave()
    {
        // A warning with no owner is not parked and stays shown; the next Enter makes that
        // conversation its owner.
        if (Text.Length == 0 || Owner is not { } owner) return false;
        _parked[owner] = Text;
        Text = string.Empty;
        Owner = null;
        return true;
    }

    /// <summary>Entering a conversation: a warning still shown stays and takes
    /// this conversation as owner if it had none; otherwise the conversation's
    /// parked warning comes back.</summary>
    public bool Enter(string key)
    {
        if (Text.Length > 0) { Owner ??= key; return false; }
        // Removing while reading means a warning sits in one place only, either shown or parked,
        // never both.
        if (!_parked.Remove(key, out var text)) return false;
        Text = text;
        Owner = key;
        return true;
    }

    /// <summary>A successful send clears its conversation's parked warning and
    /// the warning shown.</summary>
    public bool Sent(string? key)
    {
        if (key is not null) _parked.Remove(key);
        return Show(string.Empty, key);
    }

    /// <summary>Drops every parked copy of this warning, and clears it if it is
    /// the one shown; other warnings are left alone.</summary>
    public bool Expire(string text)
    {
        // The keys are copied to a list first, because removing from the dictionary while
        // enumerating it would throw.
        foreach (var key in _parked.Where(pair => pair.Value == text).Select(pair => pair.Key).ToList())
            _parked.Remove(key);
        // Show runs only when the shown text matches; otherwise nothing shown changes and the
        // result is false.
        return Text == text && Show(string.Empty, null);
    }
}
