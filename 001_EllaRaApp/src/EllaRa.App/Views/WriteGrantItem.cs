using System.IO;
using System.Windows;
using System.Windows.Media;
using EllaRa.App.Services;
using EllaRa.App.ViewModels;
using EllaRa.Core.LocalHost;

namespace EllaRa.App.Views;

/// <summary>The write-grant dialog's row view model: one drive, folder or file with its icons, details and
/// three-state grant check.</summary>
public sealed class WriteGrantItem : Observable
{
    /// <summary>The row's place in the navigation tree; each level indents the row further.</summary>
    public int NavDepth { get; }

    /// <summary>The in-view navigation prefix behind this row. Starts as the row's own node alone.</summary>
    public IReadOnlyList<WriteGrantNode> NavChain { get; internal set; }

    /// <summary>Raised when the user changed the check, as `(this, requested)`, where `requested` tells whether the
    /// row was not fully checked before.</summary>
    internal event Action<WriteGrantItem, bool>? CheckRequested;

    internal WriteGrantItem(WriteGrantNode node, Geometry? glyph, WriteGrantEntryInfo? info, int navDepth,
        bool systemDrive = false, WriteGrantDriveSpace? space = null)
    {
        Node = node;
        Glyph = glyph;
        Info = info;
        Space = space;
        this.systemDrive = systemDrive;
        NavDepth = navDepth;
        // Each level adds 16 pixels after a 2-pixel margin: depth 2 indents 34.
        NavIndent = new Thickness(2 + navDepth * 16, 0, 0, 0);
        NavChain = [node];
    }

    public WriteGrantNode Node { get; }
    public Geometry? Glyph { get; }
    public WriteGrantEntryInfo? Info { get; }
    private readonly bool systemDrive;
    private ImageSource? smallIcon, largeIcon;
    private bool smallLoaded, largeLoaded;

    /// <summary>Whether the row has a fallback glyph; only such rows ask the shell for an icon.</summary>
    public bool HasGlyph => Glyph is not null;
    public ImageSource? SmallIcon
    {
        get
        {
            if (!smallLoaded)
            {
                // Marked loaded before the shell call, so a null result is kept and the shell is
                // asked at most once per row.
                smallLoaded = true;
                smallIcon = HasGlyph ? ShellIcons.Small(Node, systemDrive) : null;
            }
            return smallIcon;
        }
    }
    public ImageSource? LargeIcon
    {
        get
        {
            if (!largeLoaded)
            {
                largeLoaded = true;
                largeIcon = HasGlyph ? ShellIcons.Large(Node, systemDrive) : null;
            }
            return largeIcon;
        }
    }
    public bool HasSmallIcon => SmallIcon is not null;
    public bool HasLargeIcon => LargeIcon is not null;
    /// <summary>
    /// The glyph stands in only when the shell gave no icon. Reading this triggers the lazy icon
    /// load.
    /// </summary>
    public bool UsesGlyph => HasGlyph && !HasSmallIcon;
    public bool UsesLargeGlyph => HasGlyph && !HasLargeIcon;
    public bool HasAnyIcon => HasGlyph;
    public bool IsLocked => Node.Kind == WriteGrantNodeKind.Blocked;

    private bool hasExpander;
    private bool expanded = true;
    /// <summary>Whether the row draws an expand chevron.</summary>
    public bool HasExpander { get => hasExpander; set => Set(ref hasExpander, value); }
    public bool IsExpanded
    {
        get => expanded;
        set { if (Set(ref expanded, value)) Raise(nameof(ExpanderGlyph)); }
    }
    public Geometry ExpanderGlyph => Geometry.Parse(expanded ? "M4,6 L8,10 L12,6" : "M6,4 L10,8 L6,12");
    private Visibility navVisibility = Visibility.Visible;
    /// <summary>Whether the row is shown in the current view.</summary>
    public Visibility NavVisibility { get => navVisibility; set => Set(ref navVisibility, value); }

    private bool pinSlot;
    /// <summary>Whether to reserve the write column's fixed pin slot while this row's check is unmarked.</summary>
    public bool ShowPinSlot
    {
        get => pinSlot;
        set { if (Set(ref pinSlot, value)) Raise(nameof(ShowPin)); }
    }
    /// <summary>Whether to draw the pin: the slot is reserved and the row is unchecked.</summary>
    public bool ShowPin => pinSlot && state == WriteGrantCheck.Unchecked;

    public WriteGrantDriveSpace? Space { get; }
    public bool HasSpace => Space is { Total: > 0 };
    /// <summary>
    /// Star widths split the bar by bytes: Total 500 and Free 100 give 400* used and 100* free. Max
    /// stops a Free above Total from going negative. With no space, used is 0 and free fills the
    /// bar.
    /// </summary>
    public GridLength UsedStar => Space is { Total: > 0 } value ? new(Math.Max(value.Total - value.Free, 0), GridUnitType.Star) : new(0);
    public GridLength FreeStar => Space is { Total: > 0 } value ? new(Math.Max(value.Free, 0), GridUnitType.Star) : new(1, GridUnitType.Star);
    /// <summary>
    /// Danger below a tenth free, with integer division: Total 500 gives a threshold of 50, so Free
    /// 49 is red and Free 50 is not.
    /// </summary>
    public Brush SpaceFill => Space is { Total: > 0 } value && value.Free < value.Total / 10 ? Resource("Danger") : Resource("Accent");
    public string SpaceText => Space is { Total: > 0 } value ? $"{Gigabytes(value.Free)} 可用，共 {Gigabytes(value.Total)}" : string.Empty;

    public string Label => Node.Label;
    public Thickness NavIndent { get; }
    /// <summary>A row that offers no box and is not a file.</summary>
    public bool IsDim => !Node.Selectable && Node.Kind != WriteGrantNodeKind.File;
    /// <summary>Whether the row has a grant checkbox at all.</summary>
    public bool ShowCheck => Node.Selectable;

    private bool location;
    /// <summary>Whether the date column shows <see cref="Node"/>'s <b>parent</b> path rather than its own mtime.</summary>
    public bool ShowLocation { get => location; set { if (Set(ref location, value)) Raise(nameof(DateText)); } }
    public string DateText
    {
        get
        {
            // For a drive root GetDirectoryName returns null, so the row shows its own path.
            if (location) return Path.GetDirectoryName(Node.Path) ?? Node.Path;
            return Info is { } info ? info.Modified.ToString("yyyy/M/d H:mm") : string.Empty;
        }
    }
    public string TypeText => Node.Kind switch
    {
        WriteGrantNodeKind.Drive => "本地磁盘",
        WriteGrantNodeKind.Blocked when Node.Note == WriteGrantTree.CredentialFileNote => ShellIcons.TypeName(Node.Label) ?? FileType(Node.Label),
        WriteGrantNodeKind.Folder or WriteGrantNodeKind.HomeFolder or WriteGrantNodeKind.Home or WriteGrantNodeKind.Blocked => "文件夹",
        WriteGrantNodeKind.File => ShellIcons.TypeName(Node.Label) ?? FileType(Node.Label),
        _ => string.Empty
    };
    /// <summary>
    /// Only files show a size. Below 1 MiB it rounds up to whole KB, so 1 byte shows "1 KB" and 0
    /// bytes "0 KB". 1,572,864 bytes shows "1.5 MB".
    /// </summary>
    public string SizeText => Node.Kind == WriteGrantNodeKind.File && Info is { Size: { } size } ? size switch
    {
        >= 1 << 30 => $"{size / 1024.0 / 1024.0 / 1024.0:0.#} GB",
        >= 1 << 20 => $"{size / 1024.0 / 1024.0:0.#} MB",
        _ => $"{(size + 1023) / 1024:N0} KB"
    } : string.Empty;

    private WriteGrantCheck state;
    private bool? check = false;
    /// <summary>The write grant — `null` is the indeterminate middle.</summary>
    public bool? Check
    {
        get => check;
        set
        {
            if (check == value) return;
            check = value;
            Raise(nameof(Check));
            // requested comes from the state SetState last wrote, not from the new value. A
            // partial or unchecked row asks to be checked, and a checked row asks to be cleared.
            // The dialog then overwrites Check through SetState.
            CheckRequested?.Invoke(this, state != WriteGrantCheck.Checked);
        }
    }
    public bool IsFullyChecked => state == WriteGrantCheck.Checked;
    public bool IsPartlyChecked => state == WriteGrantCheck.Partial;
    public bool IsUnlocked { get => unlocked; set => Set(ref unlocked, value); }
    private bool unlocked = true;
    private bool highlighted;
    private string? tag;
    public bool IsHighlighted { get => highlighted; set { if (Set(ref highlighted, value)) { Raise(nameof(TagBackground)); Raise(nameof(TagForeground)); } } }
    public string? Tag { get => tag; set { if (Set(ref tag, value)) Raise(nameof(HasTag)); } }
    public bool HasTag => !string.IsNullOrEmpty(tag);
    public Brush TagBackground => Resource(highlighted ? "AccentSoft" : "DisabledFill");
    public Brush TagForeground => Resource(highlighted ? "AccentHover" : "MutedText");
    /// <summary>
    /// Binary units, switching to TB from 1024 GB on: 2,199,023,255,552 bytes shows "2 TB".
    /// </summary>
    private static string Gigabytes(long bytes) => (bytes / 1024.0 / 1024.0 / 1024.0) switch { >= 1024 and var terabytes => $"{terabytes / 1024.0:0.#} TB", var gigabytes => $"{gigabytes:0.#} GB" };
    /// <summary>A kind label from the extension itself, used when the shell has no registered type name.</summary>
    private static string FileType(string name) => Path.GetExtension(name).TrimStart('.').ToLowerInvariant() switch
    {
        "" => "文件", "lnk" => "快捷方式", "txt" => "文本文档", "doc" or "docx" => "Word 文档", "xls" or "xlsx" => "Excel 工作表",
        "ppt" or "pptx" => "PowerPoint 演示文稿", "pdf" => "PDF 文件", "csv" => "CSV 文件", "zip" or "rar" or "7z" => "压缩文件",
        ("png" or "jpg" or "gif" or "bmp" or "jpeg" or "webp") and var ext => $"{ext.ToUpperInvariant()} 图片",
        "exe" => "应用程序", "dll" => "应用程序扩展", var ext => $"{ext.ToUpperInvariant()} 文件"
    };
    /// <summary>
    /// Falls back to a transparent brush when there is no application or the key is not a brush.
    /// </summary>
    private static Brush Resource(string key) => Application.Current?.TryFindResource(key) as Brush ?? Brushes.Transparent;
    /// <summary>Writer for the dialog's own three-state derivation.</summary>
    internal void SetState(WriteGrantCheck value)
    {
        // Goes through Set on the backing field instead of the Check setter, so recomputed states
        // never raise CheckRequested and cannot loop back into the dialog.
        Set(ref check, value switch { WriteGrantCheck.Checked => true, WriteGrantCheck.Partial => null, _ => false }, nameof(Check));
        if (Set(ref state, value, nameof(SetState))) { Raise(nameof(IsFullyChecked)); Raise(nameof(IsPartlyChecked)); Raise(nameof(ShowPin)); }
    }
}
