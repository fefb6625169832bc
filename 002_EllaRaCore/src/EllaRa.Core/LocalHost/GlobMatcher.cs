/*
 * Compiles a glob pattern once into an anchored, case-adjusted regex and tests paths against it.
 * Backslashes become slashes in both pattern and path. Bad patterns throw
 * LocalOpException.Unsupported from the constructor, whereas Matches never throws and returns
 * false on an empty path or a regex timeout.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace EllaRa.Core.LocalHost;

/// <summary>
/// files.glob / files.grep 的通配符：<c>*</c> 不跨目录，<c>**</c> 跨任意层目录，<c>?</c> 一个字符，
/// <c>[abc]</c> / <c>[!a-z]</c> 字符集，<c>{a,b}</c> 候选。两种分隔符视为同一个；
/// 大小写口径与路径规范化器一致（Linux 区分，其它不区分）。
/// </summary>
public sealed class GlobMatcher
{
    private readonly Regex regex;

    public GlobMatcher(string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern)) throw LocalOpException.Unsupported("通配符不能为空");
        Pattern = pattern.Trim();
        var options = RegexOptions.CultureInvariant | RegexOptions.Singleline;
        // Case is ignored only when the path canonicalizer compares ignoring case.
        if (PathCanonicalizer.Default.Comparison == StringComparison.OrdinalIgnoreCase) options |= RegexOptions.IgnoreCase;
        // ^ and $ force a whole-path match, and the one-second timeout bounds matching. A Regex
        // ArgumentException, such as a reversed range in a set, becomes Unsupported.
        try { regex = new Regex("^" + Translate(Pattern.Replace('\\', '/')) + "$", options, TimeSpan.FromSeconds(1)); }
        catch (ArgumentException) { throw LocalOpException.Unsupported($"通配符「{Pattern}」写法不合法"); }
    }

    public string Pattern { get; }

    /// <summary>相对路径或文件名是否匹配；反斜杠按斜杠算。</summary>
    public bool Matches(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        try { return regex.IsMatch(path.Replace('\\', '/')); }
        catch (RegexMatchTimeoutException) { return false; }
    }

    // 通配符 → 正则
    private static string Translate(string glob)
    {
        var builder = new StringBuilder();
        var braces = 0;
        for (var i = 0; i < glob.Length; i++)
        {
            var c = glob[i];
            switch (c)
            {
                case '*':
                    if (i + 1 < glob.Length && glob[i + 1] == '*')
                    {
                        i++;
                        // “**/” 可以是零层目录
                        if (i + 1 < glob.Length && glob[i + 1] == '/') { i++; builder.Append("(?:.*/)?"); }
                        else builder.Append(".*");
                    }
                    else builder.Append("[^/]*");
                    break;
                case '?':
                    builder.Append("[^/]");
                    break;
                case '[':
                    // The search for ']' skips the character right after '[', so "[]a]" holds ']'
                    // and 'a'.
                    var close = glob.IndexOf(']', i + 2 <= glob.Length ? i + 2 : i + 1);
                    if (close < 0) throw LocalOpException.Unsupported($"通配符「{glob}」的 [ 没有配对的 ]");
                    var body = glob[(i + 1)..close];
                    // A set negated with '!' or '^' becomes "[^/...]", so it never matches a
                    // slash. Backslash and '[' inside the set are escaped.
                    var negate = body.StartsWith('!') || body.StartsWith('^');
                    if (negate) body = body[1..];
                    builder.Append(negate ? "[^/" : "[").Append(body.Replace("\\", "\\\\").Replace("[", "\\[")).Append(']');
                    i = close;
                    break;
                // Braces become non-capturing alternation, e.g. "*.{cs,md}" gives
                // "[^/]*\.(?:cs|md)". '}' and ',' outside braces fall to the default and are
                // matched literally.
                case '{':
                    braces++;
                    builder.Append("(?:");
                    break;
                case '}' when braces > 0:
                    braces--;
                    builder.Append(')');
                    break;
                case ',' when braces > 0:
                    builder.Append('|');
                    break;
                default:
                    builder.Append(Regex.Escape(c.ToString()));
                    break;
            }
        }
        // An unclosed '{' is rejected here rather than left to the regex constructor.
        if (braces != 0) throw LocalOpException.Unsupported($"通配符「{glob}」的 {{ 没有配对的 }}");
        return builder.ToString();
    }
}
