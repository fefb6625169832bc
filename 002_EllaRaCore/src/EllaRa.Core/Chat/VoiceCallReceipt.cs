/*
 * Parses a voice-call receipt from message text back into a call duration and speaker turns, and
 * formats that duration for the panel title. The header line supplies minutes and seconds. Each
 * later line splits at its first colon into speaker and text, and lines without a speaker prefix
 * are appended to the previous turn.
 */
using System.Text.RegularExpressions;

namespace EllaRa.Core.Chat;

/// <summary>结束语音通话后落到消息流里的回执。</summary>
/// <remarks>结构化解析通话转写：时长和逐轮文字。</remarks>
public sealed record VoiceCallReceipt(TimeSpan Duration, IReadOnlyList<VoiceCallReceipt.Line> Lines)
{
    public sealed record Line(bool IsUser, string Speaker, string Text);

    /// <summary>面板标题："语音聊天 · 2:35"。</summary>
    public string Title => "语音聊天 · " + FormatDuration(Duration);

    /// <summary>
    /// Calls of an hour or more show hours, so 3725 seconds gives "1:02:05"; shorter calls give
    /// zero-padded minutes, so 155 seconds gives "02:35".
    /// </summary>
    public static string FormatDuration(TimeSpan d) =>
        d.TotalHours >= 1
            ? d.ToString(@"h\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture)
            : d.ToString(@"mm\:ss", System.Globalization.CultureInfo.InvariantCulture);

    // 通话回执的标记格式：
    //   📞 语音通话 12分03秒
    //   你: 我今天瘦了一点
    //   女友: 真的吗，记录一下
    private static readonly Regex Header = new(@"^📞 语音通话 ([0-9]+)分([0-9]+)秒\s*$", RegexOptions.CultureInvariant);

    /// <summary>认出这是一条通话回执就原样解析回来，否则 null。</summary>
    public static VoiceCallReceipt? TryParse(string? text)
    {
        if (string.IsNullOrEmpty(text) || !text.StartsWith("📞 语音通话 ", StringComparison.Ordinal))
            return null;
        var lines = text.Replace("\r\n", "\n").Split('\n');
        var m = Header.Match(lines[0]);
        if (!m.Success)
            return null;
        // "12分03秒" becomes 12 * 60 + 3 = 723 seconds.
        var duration = TimeSpan.FromSeconds(
            int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) * 60
            + int.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture));
        var turns = new List<Line>();
        foreach (var raw in lines.Skip(1))
        {
            var l = raw.Trim();
            if (l.Length == 0)
                continue;
            // Only the first ASCII colon splits, so later colons stay in the text; a leading colon
            // (index 0) counts as no prefix.
            var colon = l.IndexOf(':');
            if (colon <= 0)
            {
                // 没有 "名字:" 前缀 = 上一条发言换行的续行，并回去，别丢
                if (turns.Count > 0)
                    turns[^1] = turns[^1] with { Text = turns[^1].Text + "\n" + l };
                continue;
            }
            var who = l[..colon];
            // Only the exact speaker "你" marks the user's own turn.
            turns.Add(new Line(who == "你", who, l[(colon + 1)..].Trim()));
        }
        return new VoiceCallReceipt(duration, turns);
    }
}
