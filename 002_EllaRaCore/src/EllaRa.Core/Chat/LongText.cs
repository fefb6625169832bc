/*
 * Decides how much of a long message to render. Fold checks the length threshold and finds the
 * last blank-line paragraph break below the budget. It refuses to fold if that break falls inside
 * an open code fence, and returns the head and the omitted count.
 */
namespace EllaRa.Core.Chat;

/// <summary>
/// 聊天气泡内嵌长文的折叠策略（BLUEBIRD_P1 §10.1/Q8）。
///
/// 整文档 <see cref="ChatDocumentCodec"/> 只做机械体积上限（超限才折叠），
/// 单段长文仍是一段：气泡把 <c>text</c> 渲染进 Compose 节点，千字符级正文
/// 会撑爆单个节点（实测日志 940 行）。本类是纯文本策略，零平台依赖。
/// </summary>
public static class LongText
{
    /// <summary>小于等于该长度的正文直接整段渲染（常规问答都在这以内）。</summary>
    public const int Threshold = 1600;

    /// <summary>折叠时把 budget 以内的**最后一个段落边界**当作截断点，
    /// 尽量不在句子中间切开；截断点落在未闭合的 code fence 内则不折叠。</summary>
    public const int Budget = 900;

    /// <summary>是否应折叠。短文或找不到边界（纯中文/代码行不含换行）就原样。</summary>
    public static Folded Fold(string text, int threshold = Threshold, int budget = Budget)
    {
        if (text.Length <= threshold)
        {
            return new Folded(text, 0);
        }
        var limit = Math.Min(budget, text.Length);
        var breakBefore = ParagraphBreakBefore(text, limit);
        if (breakBefore <= 0)
        {
            return new Folded(text, 0);
        }
        var prefix = text[..breakBefore];
        // An odd count of ``` markers before the cut means a fence is still open.
        if (Fences(prefix) % 2 != 0)
        {
            // 截断点落在未闭合的 ``` 内：不折叠，整段展示。
            return new Folded(text, 0);
        }
        var head = prefix.TrimEnd();
        // Omitted counts everything after the trimmed head, including the trailing whitespace
        // removed by TrimEnd.
        return new Folded(head, text.Length - head.Length);
    }

    /// <summary>在 limit 之前、索引 200 之后，找最后一个紧跟在另一个换行（可隔 \r）
    /// 之后的换行，返回它之后的位置；找不到返回 0。Head 经 TrimEnd() 后结尾不带换行。</summary>
    private static int ParagraphBreakBefore(string text, int limit)
    {
        // Scans backward from limit - 1 and stops at index 200, so breaks nearer the start are
        // ignored and very short heads are never produced.
        for (var index = Math.Min(limit, text.Length) - 1; index >= 200; index--)
        {
            if (text[index] == '\n')
            {
                var probe = index - 1;
                if (probe >= 0 && text[probe] == '\r')
                {
                    probe--;
                }
                if (probe >= 0 && text[probe] == '\n')
                {
                    // Example: in a 2000-char text whose last \n\n before 900 sits at 700–701,
                    // this returns 702; the head is text[..700] and Omitted is 1300.
                    return index + 1;
                }
            }
        }
        return 0;
    }

    private static int Fences(string text)
    {
        var count = 0;
        var position = text.IndexOf("```", StringComparison.Ordinal);
        while (position >= 0)
        {
            count++;
            position = text.IndexOf("```", position + 3, StringComparison.Ordinal);
        }
        return count;
    }

    /// <summary>一段正文的展示形态：Head 是直接渲染的部分，Omitted 是折叠掉的字数
    /// （0 = 整段展示；大于 0 = 气泡只渲染 Head，末尾挂「展开全文」入口）。</summary>
    public readonly record struct Folded(string Head, int Omitted)
    {
        public bool IsFolded => Omitted > 0;
    }
}
