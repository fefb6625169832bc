/*
 * Pure helpers for recommendation-grid layout, invite links and @-file completion, with no UI
 * dependency. InviteText builds on InviteLink and applies the same blank-code rule. WorkspacePath
 * runs a string through trimming, early rejection tests, slash and prefix normalisation, a
 * whole-path regex and finally an extension whitelist, returning null at the first step that
 * fails.
 */
using System.Text.RegularExpressions;

namespace EllaRa.Core.Chat;

/// <summary>
/// 对齐官方 Grok UI 的三处体验补完，三端共用且零 UI 依赖（可单测）：
/// · 新会话推荐卡片：网格列数与入选规则；
/// · @ 文件自动补全候选匹配规则；
/// · 邀请链接规范形式。
/// </summary>
public static partial class GrokParity
{
    /// <summary>特性名。</summary>
    public const string Feature = "grok_ui_parity_v1";

    /// <summary>推荐卡片网格列数：开启时 3 列，否则 2 列。</summary>
    public static int PinGridColumns(bool parity) => parity ? 3 : 2;

    /// <summary>推荐卡片 = 用户置顶的成员 + 主助手（主助手始终在网格里）。</summary>
    public static bool InGrid(bool isPinned, bool isMainBot) => isPinned || isMainBot;

    /// <summary>邀请链接：`register?invite=CODE`。
    /// 邀请码存在时带上——让未装客户端的对方点击就完成邀请；不存在时退回裸 /register。</summary>
    public static string InviteLink(Uri origin, string? inviteCode = null)
    {
        // Keeps only scheme, host and port, so an origin that carries a path or query still
        // produces a link at the site root.
        var href = origin.GetLeftPart(UriPartial.Authority);
        // A whitespace-only code counts as absent; a present code is trimmed and escaped for use
        // in the query.
        return string.IsNullOrWhiteSpace(inviteCode)
            ? href + "/register"
            : href + "/register?invite=" + Uri.EscapeDataString(inviteCode.Trim());
    }

    /// <summary>发出去的举荐文案——**含邀请码**（曾只文案「邀请码 XXX」、链接却裸指 /register：
    /// 对方装完还得手输邀请码，整个机制等于没用）。</summary>
    public static string InviteText(Uri origin, string? inviteCode = null)
    {
        var link = InviteLink(origin, inviteCode);
        return string.IsNullOrWhiteSpace(inviteCode)
            ? "来 DOU 一起用 AI 助手：" + link
            : $"来 DOU 一起用 AI 助手：{link}（邀请码 {inviteCode.Trim()}）";
    }

    /// <summary>@ 文件自动补全的工作区路径匹配规则：
    /// 去掉两端空白、引号与书名号后，长度须在 3–260 之间，且不含 `://`、`@`、换行、`..`，
    /// 不以 `www.` 开头，也不像版本号；反斜杠统一为 `/`，去前导 `./`；
    /// 以 `/` 或 `~/` 开头的须含 `/workspace/` 并只取其后部分，`workspace/` 前缀剥离；
    /// 去尾 `/` 后须匹配
    /// `^[\w\-.一-鿿 ()（）]+(/[\w\-.一-鿿 ()（）]+)*\.[A-Za-z0-9]{1,8}$`，
    /// 末段扩展名还须是已知后缀。</summary>
    public static string? WorkspacePath(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        // Whitespace is trimmed before the quote characters, and quotes inside the string are left
        // in place.
        var value = text.Trim().Trim('`', '"', '\'', '「', '」', '“', '”');
        // "1.2.3" is rejected by VersionLike even though it ends in a dot and digits; any ".."
        // excludes parent-directory references.
        if (value.Length is < 3 or > 260 || value.Contains("://", StringComparison.Ordinal) || value.Contains('@') || value.Contains('\n')
            || value.StartsWith("www.", StringComparison.OrdinalIgnoreCase) || value.Contains("..", StringComparison.Ordinal)
            || VersionLike().IsMatch(value))
        {
            return null;
        }
        // Normalised before the prefix checks, so "workspace\src\a.cs" becomes "src/a.cs".
        value = value.Replace('\\', '/');
        if (value.StartsWith("./", StringComparison.Ordinal))
        {
            value = value[2..];
        }
        // Absolute and home paths survive only if they contain "/workspace/", keeping the text
        // after its first occurrence: "/home/u/workspace/src/app.py" becomes "src/app.py".
        if (value.StartsWith('/') || value.StartsWith("~/", StringComparison.Ordinal))
        {
            var index = value.IndexOf(WorkspaceMarkers[0], StringComparison.Ordinal);
            if (index < 0)
            {
                return null;
            }
            value = value[(index + WorkspaceMarkers[0].Length)..];
        }
        else if (value.StartsWith(WorkspaceMarkers[1], StringComparison.Ordinal))
        {
            value = value[WorkspaceMarkers[1].Length..];
        }
        value = value.TrimEnd('/');
        // Segments may hold word characters, hyphen, dot, space, parentheses and the CJK range,
        // and the last must end in a 1–8 character alphanumeric extension.
        if (value.Length == 0 || !RelativeFilePattern().IsMatch(value))
        {
            return null;
        }
        // 像文件名（末段带**已知后缀**）才认：否则 `检查 agent-runtime/https 目标路径` 这类含斜杠的
        // 中文问句会被误标成路径提示。
        var tail = value[(value.LastIndexOf('/') + 1)..];
        var dot = tail.LastIndexOf('.');
        // dot <= 0 rejects a tail like ".env"; "notes.MD" passes because the set ignores case.
        if (dot <= 0 || !KnownExtensions.Contains(tail[(dot + 1)..]))
        {
            return null;
        }
        return value;
    }

    /// <summary>
    /// Index 0 is matched inside absolute or home paths, index 1 only as a leading prefix.
    /// </summary>
    private static readonly string[] WorkspaceMarkers = ["/workspace/", "workspace/"];

    /// <summary>已知扩展名（不分大小写）：限定后才是「像文件名」——未知或带引号的扩展名
    /// （`workspace/a."b"c`、`…/danger.exe`）不得进自动补全候选。</summary>
    private static readonly HashSet<string> KnownExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "md", "txt", "csv", "tsv", "json", "jsonl", "yaml", "yml", "toml", "xml", "html", "htm", "css", "js", "mjs", "cjs", "ts", "tsx", "jsx", "py", "sh", "ps1", "bat", "sql", "go", "rs", "java", "kt", "swift", "c", "h", "cpp", "hpp", "cs", "rb", "php", "ini", "conf", "cfg", "env", "log",
        "pdf", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "png", "jpg", "jpeg", "gif", "webp", "svg", "mp3", "mp4", "wav", "zip", "tar", "gz", "tgz",
    };

    [GeneratedRegex("^[\\w\\-.一-鿿 ()（）]+(/[\\w\\-.一-鿿 ()（）]+)*\\.[A-Za-z0-9]{1,8}$")]
    private static partial Regex RelativeFilePattern();

    /// <summary>
    /// Two or more dot-separated digit groups, such as "2.0" or "10.4.1".
    /// </summary>
    [GeneratedRegex(@"^\d+(\.\d+)+$")]
    private static partial Regex VersionLike();
}
