/*
 * Finds where a quote came from by scanning candidates backwards in three passes, from strictest
 * to loosest: whole-text equality, then prefix after an ellipsis, then containment after removing
 * markdown markers. Whitespace runs are collapsed to single spaces before any comparison.
 */
namespace EllaRa.Core.Chat;

/// 引用回跳：在消息序列里从某个下标往前找被引用的那条，返回它在 candidates 里的下标，找不到返回 -1。
public static class QuoteJump
{
    /// 打开会话往回翻页的上限。
    public const int MaxOlderPages = 20;

    /// 引用原文已经定位不到时的回退提示。
    public const string Missing = "原消息已不在";

    /// 被引用的消息卡片高亮的时长（1.5s）。
    public static readonly TimeSpan HighlightDuration = TimeSpan.FromSeconds(1.5);

    /// 引用摘录存的是 quote_text（渲染原始正文，含 markdown/转义换行），页面里匹配要先压成和导出引用片段一致的单行。
    private static string Collapse(string? text) => string.IsNullOrWhiteSpace(text)
        ? string.Empty
        : string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// 可视文本提取：剥掉只为渲染服务的 markdown 标记（#、*、>、_、`、~）再压空白。引用摘录当初是取 RenderedText，
    /// 摘录和回看正文之间只差这些标记；复刻它的去标记过程才能让原文的加粗/斜体/标题/行内代码仍按字面分段匹配到。
    private static string Plain(string text)
    {
        var stripped = new System.Text.StringBuilder(text.Length);
        foreach (var ch in text)
        {
            if (ch is not ('#' or '*' or '>' or '_' or '`' or '~')) stripped.Append(ch);
        }

        return Collapse(stripped.ToString());
    }

    public static int Find(IReadOnlyList<string> candidates, int before, string quote)
    {
        var exact = Collapse(quote);
        if (exact.Length == 0) return -1;
        // Only indexes below before are searched, capped at the list size. For example, before 10
        // with 4 candidates scans 3 down to 0, and a before of 0 or less scans nothing.
        var max = Math.Min(before, candidates.Count);
        // A quote ending in an ellipsis was cut short, so the text before the ellipsis, trimmed,
        // becomes a prefix to look for.
        var trimmed = exact.EndsWith('…') ? exact[..^1].TrimEnd() : null;
        // 精确匹配有两层：页面正文压空白后相等（用户原话），或它自身按引用摘录规则重新截取后相等（引用是摘录，保留首行加摘录顺序）。
        for (var j = max - 1; j >= 0; j--)
        {
            var text = Collapse(candidates[j]);
            if (text.Length == 0) continue;
            if (text == exact || Collapse(MessageQuote.ForSend(text)) == exact) return j;
        }

        if (trimmed is { Length: > 0 })
        {
            for (var j = max - 1; j >= 0; j--)
            {
                if (Collapse(candidates[j]).StartsWith(trimmed!, StringComparison.Ordinal)) return j;
            }
        }

        // 页面正文带 markdown 标记而摘录没有时，去掉标记再找。
        var plainSource = Plain(trimmed ?? exact);
        // A plain source shorter than two characters is not searched, so a single character cannot
        // match by containment.
        if (plainSource.Length < 2) return -1;
        for (var j = max - 1; j >= 0; j--)
        {
            var plain = Plain(Collapse(candidates[j]));
            // This is a containment test, so a quote taken from the middle of a message still
            // matches.
            if (plain.Contains(plainSource, StringComparison.Ordinal)) return j;
        }

        return -1;
    }
}
