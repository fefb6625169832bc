namespace EllaRa.Core.Ui;

/// <summary>
/// The 复制 button on a chat code block names the copy once it has happened — the label flips to
/// 已复制 ✓, which is how the user *knows* the text reached the clipboard instead of clicking again
/// to check.
///
/// The shell owns the button and the revert timer, and applies the returned label/colour — Core
/// says *what* feedback exists, not how it is drawn.
/// </summary>
public static class CopyFeedback
{
    /// <summary>The idle label.</summary>
    public const string IdleLabel = "复制";
    /// <summary>The done label, shown the moment the copy happens.</summary>
    public const string DoneLabel = "已复制 ✓";
    /// <summary>The <see cref="Theme"/> brush key carrying the done colour.</summary>
    public const string DoneBrushKey = "SuccessDot";
    /// <summary>How long the done label holds before the button returns to 复制.</summary>
    public static readonly TimeSpan Hold = TimeSpan.FromSeconds(1.2);
    /// <summary>The fade the return to 复制 is crossfaded over.</summary>
    public static readonly TimeSpan Fade = TimeSpan.FromMilliseconds(120);

    /// <summary>What actually reaches the clipboard. Inline backticks belong to the highlighter's
    /// presentation, never to what the user pastes elsewhere.</summary>
    public static string ClipboardText(string code) => InlineCode.Strip(code);

    /// <summary>One button's clock: <see cref="Copied"/> at time <c>t</c>, <see cref="IsDone"/> for the
    /// next <see cref="Hold"/> — re-copying mid-hold extends it, the way any button is expected to.</summary>
    public sealed class State
    {
        private DateTimeOffset? _copiedAt;

        public void Copied(DateTimeOffset now) => _copiedAt = now;

        public bool IsDone(DateTimeOffset now) => _copiedAt is { } t && now - t < Hold;

        /// <summary>The label at time <paramref name="now"/> — 已复制 ✓ while the hold lasts, 复制 after.</summary>
        public string LabelAt(DateTimeOffset now) => IsDone(now) ? DoneLabel : IdleLabel;

        /// <summary>When the shell should <see cref="TryRevert"/>, or <c>null</c> when it should not have
        /// armed a timer at all.</summary>
        public DateTimeOffset? RevertAt => _copiedAt is { } t ? t + Hold : null;

        /// <summary>Return the button to 复制 once the hold has passed — <c>true</c> exactly when the
        /// shell should reset its <c>Run</c>s and start the <see cref="Fade"/>.
        /// A copy made <i>during</i> the hold extends it: the deadline is owned by the last
        /// <see cref="Copied"/>, so a timer armed by an earlier one must not clear it early.</summary>
        public bool TryRevert(DateTimeOffset now)
        {
            if (_copiedAt is null || IsDone(now)) return false;
            _copiedAt = null;
            return true;
        }
    }
}
