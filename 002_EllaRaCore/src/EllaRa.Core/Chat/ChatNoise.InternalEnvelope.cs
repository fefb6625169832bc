using System.Text.RegularExpressions;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

public static partial class ChatNoise
{
    private static readonly Regex[] EnvelopeRules =
    [
        RelayEnvelope, InternalEnvelope, UnclosedInternalEnvelope, StrayInternalMarker
    ];

    // Relay header comment followed by its metadata block, up to the first blank line.
    [GeneratedRegex(@"\A\s*<!--\s*ixtetor-agent-relay:[^>]*?-->[\s\S]*?\r?\n[ \t]*\r?\n", RegexOptions.IgnoreCase)]
    private static partial Regex RelayEnvelope { get; }

    // Leading closed internal block.
    [GeneratedRegex(@"\A\s*<!--\s*ixtetor-[a-z0-9:_-]+\s*-->[\s\S]*?<!--\s*/ixtetor-[a-z0-9:_-]+\s*-->", RegexOptions.IgnoreCase)]
    private static partial Regex InternalEnvelope { get; }

    // Leading internal block that never closes: everything after the opener goes.
    [GeneratedRegex(@"\A\s*<!--\s*ixtetor-[a-z0-9:_-]+\s*-->[\s\S]*$", RegexOptions.IgnoreCase)]
    private static partial Regex UnclosedInternalEnvelope { get; }

    // Lone leading opener or closer marker.
    [GeneratedRegex(@"\A\s*<!--\s*/?ixtetor-[a-z0-9:_-]+\s*-->", RegexOptions.IgnoreCase)]
    private static partial Regex StrayInternalMarker { get; }

    // Pinned background-task replies wrap the agent's answer in a line comment; the user must
    // still see that their question was answered (and get quote-to-reply on it).
    [GeneratedRegex(@"<!--\s*ixtetor-user-answer\s*-->\s*([\s\S]*?)\s*<!--\s*/ixtetor-user-answer\s*-->", RegexOptions.IgnoreCase)]
    private static partial Regex UserAnswerEnvelope { get; }
    [GeneratedRegex(@"^\s*\[(?:DOU|EllaRa) 内部[^\]]*\]\s*$", RegexOptions.Multiline)]
    private static partial Regex UserAnswerNotice { get; }
    [GeneratedRegex(@"^用户(回答了|跳过了)?你的提问「[\s\S]*?」[:：]?\s*", RegexOptions.IgnoreCase)]
    private static partial Regex UserAnswerPrefix { get; }

    /// <summary>Unwrap the pinned-task user answer: keep the reply, drop the scaffolding + notice.</summary>
    public static string UnwrapUserAnswer(string text)
    {
        var match = UserAnswerEnvelope.Match(text);
        if (!match.Success) return text;
        var inner = UserAnswerNotice.Replace(match.Groups[1].Value, string.Empty).Trim();
        inner = UserAnswerPrefix.Replace(inner, string.Empty).Trim();
        return text.Remove(match.Index, match.Length).Insert(match.Index, inner).Trim();
    }

    public static string StripInternalEnvelope(string text)
    {
        if (text.IndexOf("<!--", StringComparison.Ordinal) < 0) return text;
        text = UnwrapUserAnswer(text);
        if (text.IndexOf("<!--", StringComparison.Ordinal) < 0) return text;
        var stripped = text;
        for (var guard = 0; guard < MaxEnvelopeLayers; guard++)
        {
            var next = StripOneLayer(stripped);
            if (next is null) break;
            stripped = next;
        }
        return stripped.Trim();
    }

    /// <returns>The text with one leading metadata layer removed, or null when none matched.</returns>
    private static string? StripOneLayer(string text)
    {
        foreach (var startRule in EnvelopeRules)
        {
            var content = startRule.Match(text);
            if (content.Success) return text.Remove(content.Index, content.Length);
        }
        return null;
    }
}
