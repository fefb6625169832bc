/*
 * Fuzzy subsequence scoring for capability search. Every query character must appear in the
 * lowercased text in order; each hit earns a point, with bonuses for word starts and adjacent
 * hits, and penalties for a late first hit and for long text. ScoreEntry trims and lowercases the
 * query once, scores each field, weights it and keeps the highest.
 */
namespace EllaRa.Core.Capabilities;

/// <summary>
/// 能力检索的模糊匹配：查询词的字符按顺序撒进文本，撒得越紧、越靠词首、越靠前越准。
/// 空查询不算——不返回任何分数。
/// </summary>
public static class CapabilitySearch
{
    /// <summary>每个查询字符允许的命中跨度</summary>
    private const int SpanFactor = 8;

    /// <summary>对单个字段打分；没匹配或字段为空返回 null</summary>
    public static double? Score(string text, string query)
    {
        if (string.IsNullOrEmpty(text) || query.Length == 0) return null;
        var hay = text.ToLowerInvariant();
        // Matching is greedy, so a hit that is too spread out is retried from one past its first
        // character instead of being rejected outright.
        for (int start = 0; ;)
        {
            double score = 0;
            int from = start;
            int first = -1;
            int prev = -2;
            // Score expects the query already lowercased, as ScoreEntry passes it; an uppercase
            // query character can never be found in the lowercased text.
            foreach (var c in query)
            {
                var at = hay.IndexOf(c, from);
                if (at < 0) return null;
                score += 1;
                // Separators are checked in the lowercased copy, but camel-case edges are checked
                // in the original text, because lowercasing erases them.
                if (at == 0 || IsBoundary(hay[at - 1]) || IsCamelEdge(text, at)) score += 4;
                if (at == prev + 1) score += 3;
                if (first < 0) first = at;
                prev = at;
                from = at + 1;
            }
            var span = prev - first + 1;
            // The allowed span is the larger of eight per query character and 12. For "ab" the
            // limit is 16, so 'a' at 0 with 'b' at 20 gives span 21 and a retry.
            if (span > Math.Max(query.Length * SpanFactor, 12)) { start = first + 1; continue; }
            // Example: "ab" in the text "ab" scores 1+4 for 'a' at 0 and 1+3 for the adjacent 'b',
            // which is 9, then minus 0 and 2×0.02, giving 8.96.
            return score - first * 0.1 - hay.Length * 0.02;
        }
    }

    /// <summary>一条能力记录各字段加权后的最高分</summary>
    public static double? ScoreEntry(
        string query, string name, string aliases, string summary, string key, string category, string publisher)
    {
        var q = query.Trim().ToLowerInvariant();
        if (q.Length == 0) return null;
        double? best = null;
        Consider(ref best, Score(name, q), 1.0);
        Consider(ref best, Score(aliases, q), 1.0);
        Consider(ref best, Score(summary, q), 0.5);
        Consider(ref best, Score(key, q), 0.45);
        Consider(ref best, Score(category, q), 0.4);
        Consider(ref best, Score(publisher, q), 0.4);
        return best;
    }

    private static void Consider(ref double? best, double? score, double weight)
    {
        if (score is not { } s) return;
        var weighted = s * weight;
        // A field's weighted score replaces best when best is still null or when the weighted
        // score is higher.
        if (best is not { } b || weighted > b) best = weighted;
    }

    // 词首：空格、括号、连接符和标点之后
    private static bool IsBoundary(char previous)
        => previous is ' ' or '(' or '（' or '-' or '.' or '/' or ':' or '_' or '、' or '，';

    private static bool IsCamelEdge(string original, int index)
        => index > 0 && index < original.Length && char.IsUpper(original[index]) && char.IsLower(original[index - 1]);
}
