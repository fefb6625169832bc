/*
 * Holds one read result for a workspace file, with defaults standing for absent fields, and
 * derives display hints from it. These cover whether usable text or image bytes are present,
 * whether the path's extension calls for Markdown or code rendering, and the size-and-time line.
 * Each property reads the record's fields when asked; nothing is precomputed.
 */
namespace EllaRa.Core.Workspace;

/// <summary>
/// 远端工作区里一个文件的只读内容（workspace_read 的回帧 workspace_file，由 <see cref="WorkspaceFiles.Parse"/> 读出）。
/// 文本放在 <see cref="Text"/>，图片等二进制放在 <see cref="Bytes"/>；读不了时 <see cref="Note"/> 说明原因。
/// </summary>
/// <param name="AgentId">工作区所属的 Agent。</param>
/// <param name="Path">工作区内的相对路径（已规范化）。</param>
/// <param name="Kind">内容的种类。</param>
/// <param name="Text">文本内容；不是文本时为空串。</param>
/// <param name="Bytes">二进制内容（图片）；没有时为 null。</param>
/// <param name="ByteCount">文件在设备上的大小；不知道时为 0。</param>
/// <param name="Modified">修改时间；不知道时为 null。</param>
/// <param name="MimeType">设备给的内容类型；没有时为 null。</param>
/// <param name="Note">给用户看的说明（截断、太大、读不出）；没有时为空串。</param>
public sealed record WorkspaceFile(
    string AgentId,
    string Path,
    WorkspaceFileKind Kind,
    string Text = "",
    byte[]? Bytes = null,
    long ByteCount = 0,
    DateTimeOffset? Modified = null,
    string? MimeType = null,
    string Note = "")
{
    /// <summary>
    /// Matched against Path.GetExtension, which includes the dot, ignoring case, so notes.MD counts
    /// as Markdown.
    /// </summary>
    private static readonly HashSet<string> MarkdownExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".md", ".markdown", ".mdx",
    };

    /// <summary>
    /// The two sets do not overlap. A path in neither is treated as neither Markdown nor code.
    /// </summary>
    private static readonly HashSet<string> CodeExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".c", ".h", ".cc", ".cpp", ".hpp", ".cs", ".java", ".kt", ".swift", ".go", ".rs", ".py", ".rb", ".php",
        ".js", ".mjs", ".cjs", ".ts", ".tsx", ".jsx", ".json", ".yaml", ".yml", ".toml", ".xml", ".html", ".css",
        ".scss", ".sql", ".sh", ".bash", ".ps1", ".bat", ".lua", ".r", ".dart", ".vue", ".ini", ".cfg", ".conf",
        ".csv", ".tsv", ".log", ".diff", ".patch", ".lock",
    };

    /// <summary>文件名（路径最后一段）。</summary>
    public string Name => WorkspacePaths.Name(Path);

    /// <summary>有可显示的文本（完整或截断）。</summary>
    public bool HasText => Kind is WorkspaceFileKind.Text or WorkspaceFileKind.Truncated && Text.Length > 0;

    /// <summary>带着可解码的图片字节。</summary>
    public bool HasImage => Bytes is { Length: > 0 }
        && (Kind == WorkspaceFileKind.Image
            || Kind == WorkspaceFileKind.Binary && MimeType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true);

    /// <summary>按 Markdown 渲染。</summary>
    public bool IsMarkdown => MarkdownExtensions.Contains(System.IO.Path.GetExtension(Path));

    /// <summary>代码/结构化文本：不自动换行。</summary>
    public bool IsCode => CodeExtensions.Contains(System.IO.Path.GetExtension(Path));

    /// <summary>标题下那一行：大小 · 修改时间。</summary>
    public string MetaLine
    {
        get
        {
            var parts = new List<string>(2);
            // A size of zero means unknown and is left out.
            if (ByteCount > 0) parts.Add(WorkspaceSize.Label(ByteCount));
            // Converted to local time first because TimeLabel compares calendar dates in the
            // offsets it is given. It is measured against the current clock, so the label ages
            // between reads.
            if (Modified is { } at) parts.Add(WorkspaceSize.TimeLabel(at.ToLocalTime(), DateTimeOffset.Now));
            // With neither part present, the line is empty.
            return string.Join("  ·  ", parts);
        }
    }
}
