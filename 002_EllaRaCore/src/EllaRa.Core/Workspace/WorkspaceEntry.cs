namespace EllaRa.Core.Workspace;

/// <summary>
/// 远端工作区目录里的一项（由 <see cref="WorkspaceListings.Parse"/> 从 workspace_listing 读出）。
/// </summary>
/// <param name="Name">文件名（不含路径）。</param>
/// <param name="Kind">文件、目录或链接。</param>
/// <param name="ByteCount">文件大小；目录为 0 或服务端给的值。</param>
/// <param name="Modified">修改时间；设备没给时为 null。</param>
/// <param name="IsHidden">隐藏项（设备标的，或以点开头）。</param>
/// <param name="Children">目录下的项数；设备没给时为 0。</param>
/// <param name="LinkTarget">链接指向；不是链接时为 null。</param>
public sealed record WorkspaceEntry(
    string Name,
    WorkspaceEntryKind Kind,
    long ByteCount,
    DateTimeOffset? Modified,
    bool IsHidden,
    int Children = 0,
    string? LinkTarget = null)
{
    /// <summary>
    /// Only Directory counts here. A Symlink, even one pointing at a folder, sorts among files and
    /// shows its target in the size column.
    /// </summary>
    public bool IsDirectory => Kind == WorkspaceEntryKind.Directory;

    /// <summary>大小那一栏：文件写字节数，目录写项数（不知道就空着），链接写指向。</summary>
    public string SizeLabel => Kind switch
    {
        WorkspaceEntryKind.Directory => Children > 0 ? $"{Children} 项" : string.Empty,
        WorkspaceEntryKind.Symlink when !string.IsNullOrWhiteSpace(LinkTarget) => "→ " + LinkTarget,
        _ => WorkspaceSize.Label(ByteCount),
    };

    /// <summary>修改时间那一栏（按本机时间、相对现在）；不知道就空着。</summary>
    public string ModifiedLabel => Modified is { } at
        ? WorkspaceSize.TimeLabel(at.ToLocalTime(), DateTimeOffset.Now)
        : string.Empty;
}
