/*
 * Wraps user text with a tagged host snapshot block, and strips that block plus the leading
 * user-said label back out.
 */
namespace EllaRa.Core.Chat;

/// <summary>
/// 可移动的本机主机引用(ixtetor_kind=agent_ref,MOBILE_SEND_PARITY §2.1;
/// LOCAL_SOURCING_PLAN §5.2)—— manager 侧纯函数祖注:本机消息上再现主机名
/// 文案会把群上下文改成本机名,所以本机发送必须先脱敏、只把标记交给 manager。
/// </summary>
public static partial class LocalWire
{
    public const string StartTag = "<ixtetor_local_host>";
    public const string EndTag = "</ixtetor_local_host>";

    /// <summary>规范排版（与 manager/mention.Wrap 同构）。</summary>
    public static string Wrap(string userText, string snapshot) =>
        $"{StartTag}\n{snapshot}\n{EndTag}\n\n用户说：\n{userText}";

    /// <summary>处理接收方剥标前拿到的 raw 正文:去掉本机块 + 历史"用户说："包装。
    /// 显示与 clean 用同一结果(块里的快照是机器内容)。</summary>
    public static string Unwrap(string text)
    {
        var body = text;
        var start = body.IndexOf(StartTag, StringComparison.Ordinal);
        if (start >= 0)
        {
            // Only the first block is removed, and only when its end tag follows the start; an
            // unclosed start tag is left in the text.
            var end = body.IndexOf(EndTag, start, StringComparison.Ordinal);
            if (end >= 0)
            {
                body = body.Remove(start, end + EndTag.Length - start);
            }
        }
        // The anchored pattern removes a leading label with its surrounding whitespace, so
        // Unwrap(Wrap("hi", s)) returns "hi".
        body = UserSaidPrefix.Replace(body, string.Empty);
        return body.Trim();
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"^\s*用户说：\s*")]
    private static partial System.Text.RegularExpressions.Regex UserSaidPrefix { get; }
}
