/*
 * Resolves shell icons and type names for write-grant nodes through shell32 calls, memoizing every
 * result, null included, in two case-insensitive dictionaries. IconOf picks a source per node
 * kind: the real path, attributes plus extension only, or the PIDL of this computer. It falls back
 * to a stock icon. Every returned handle goes through Take, which turns it into a frozen WPF
 * bitmap and destroys the native icon. Off Windows, both entry points return null at once.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EllaRa.Core.LocalHost;

namespace EllaRa.App.Services;

/// <summary>
/// 可写位置弹窗里每一行的系统图标和类型名，跟资源管理器看到的一样：
/// 「此电脑」、驱动器（系统盘带 Windows 标）、特殊文件夹、普通文件夹和各类文件。
/// 取图标走 Shell 的 SHGetFileInfo，取不到时退回 SHGetStockIconInfo 的通用图标；都取不到返回 null，
/// 由调用方改画矢量字形。结果按类型缓存，只在界面线程上用。
/// </summary>
public static class ShellIcons
{
    /// <summary>
    /// SHGetFileInfo flag bits; SMALLICON and LARGEICON are alternatives picked by the small
    /// argument, and LARGEICON is zero, so large is simply the absence of the small bit.
    /// </summary>
    private const uint SHGFI_ICON = 0x000000100;
    private const uint SHGFI_TYPENAME = 0x000000400;
    private const uint SHGFI_LARGEICON = 0x000000000;
    private const uint SHGFI_SMALLICON = 0x000000001;
    private const uint SHGFI_PIDL = 0x000000008;
    private const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;
    /// <summary>
    /// Stock-icon flags use the same bit values but go to SHGetStockIconInfo.
    /// </summary>
    private const uint SHGSI_ICON = 0x000000100;
    private const uint SHGSI_LARGEICON = 0x000000000;
    private const uint SHGSI_SMALLICON = 0x000000001;
    /// <summary>
    /// Attributes passed with USEFILEATTRIBUTES, so the shell answers from the attribute and the
    /// name alone.
    /// </summary>
    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
    private const uint FILE_ATTRIBUTE_NORMAL = 0x80;
    private const int CSIDL_DRIVES = 0x0011;

    // SHSTOCKICONID 里用到的几项。
    private const int SIID_DOCNOASSOC = 0;
    private const int SIID_FOLDER = 3;
    private const int SIID_DRIVEFIXED = 8;
    private const int SIID_LOCK = 47;

    /// <summary>
    /// Null values are cached too: a lookup that failed is not retried for the rest of the process.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> Icons = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string?> TypeNames = new(StringComparer.OrdinalIgnoreCase);

    // 这几类文件每一个的图标都可能不同，按路径缓存；其余文件按扩展名共用一个。
    private static readonly HashSet<string> PerFileExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".lnk", ".ico", ".url", ".cur", ".ani", ".msc", ".appref-ms",
    };

    /// <summary>列表行和导览窗格用的 16×16 图标。</summary>
    public static ImageSource? Small(WriteGrantNode node, bool systemDrive = false) => IconOf(node, systemDrive, small: true);

    /// <summary>「此电脑」页磁贴用的大图标。</summary>
    public static ImageSource? Large(WriteGrantNode node, bool systemDrive = false) => IconOf(node, systemDrive, small: false);

    /// <summary>
    /// 文件在资源管理器「类型」一栏显示的名字（如「文本文档」）；只看扩展名，不读文件。
    /// 系统没有登记这个类型时返回 null。
    /// </summary>
    public static string? TypeName(string fileName)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var extension = Path.GetExtension(fileName);
        // Names without an extension share the "." key and are probed as plain "file".
        var key = extension.Length == 0 ? "." : extension;
        if (TypeNames.TryGetValue(key, out var cached)) return cached;
        string? name = null;
        try
        {
            var info = new SHFILEINFO();
            // The probe name is synthetic: with USEFILEATTRIBUTES the shell does not need the
            // file, so "notes.txt" probes "file.txt" and the answer depends on the extension only.
            var probe = extension.Length == 0 ? "file" : "file" + extension;
            if (SHGetFileInfo(probe, FILE_ATTRIBUTE_NORMAL, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(),
                    SHGFI_TYPENAME | SHGFI_USEFILEATTRIBUTES) != 0
                && !string.IsNullOrWhiteSpace(info.szTypeName))
                name = info.szTypeName.Trim();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or COMException)
        {
            name = null;
        }
        // Stored even when null, so an unregistered extension costs one shell call per process.
        TypeNames[key] = name;
        return name;
    }

    private static ImageSource? IconOf(WriteGrantNode node, bool systemDrive, bool small)
    {
        if (!OperatingSystem.IsWindows()) return null;
        // Small and large sizes get separate entries. CacheKey sends "C:\a\b.txt" to "ext:.txt|s",
        // shared by every .txt file, but sends "C:\a\app.exe" to "file:C:\a\app.exe|s", so each
        // executable keeps its own icon.
        var key = CacheKey(node, systemDrive) + (small ? "|s" : "|l");
        if (Icons.TryGetValue(key, out var cached)) return cached;
        ImageSource? icon;
        try
        {
            // Each kind tries its specific source first and falls back to a matching stock icon;
            // Blocked goes straight to the lock stock icon and unknown kinds get null.
            icon = node.Kind switch
            {
                WriteGrantNodeKind.ThisPc => ComputerIcon(small) ?? Stock(SIID_DRIVEFIXED, small),
                WriteGrantNodeKind.Drive => FromPath(node.Path, 0, small) ?? Stock(SIID_DRIVEFIXED, small),
                WriteGrantNodeKind.HomeFolder or WriteGrantNodeKind.Home
                    => FromPath(node.Path, 0, small) ?? Stock(SIID_FOLDER, small),
                WriteGrantNodeKind.Folder => Generic(FILE_ATTRIBUTE_DIRECTORY, "folder", small) ?? Stock(SIID_FOLDER, small),
                WriteGrantNodeKind.File => FileIcon(node.Path, small) ?? Stock(SIID_DOCNOASSOC, small),
                WriteGrantNodeKind.Blocked => Stock(SIID_LOCK, small),
                _ => null,
            };
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or COMException or ArgumentException)
        {
            // Any of these exceptions is cached as null, exactly like a lookup that found nothing,
            // so the caller draws its vector glyph.
            icon = null;
        }
        Icons[key] = icon;
        return icon;
    }

    // 缓存键：普通文件夹共用一个；特殊文件夹、驱动器按路径（系统盘另算）；文件按扩展名，可执行和快捷方式按路径。
    private static string CacheKey(WriteGrantNode node, bool systemDrive) => node.Kind switch
    {
        WriteGrantNodeKind.ThisPc => "pc",
        WriteGrantNodeKind.Drive => (systemDrive ? "sysdrive:" : "drive:") + node.Path,
        WriteGrantNodeKind.HomeFolder or WriteGrantNodeKind.Home => "special:" + node.Path,
        WriteGrantNodeKind.Folder => "folder",
        WriteGrantNodeKind.File => PerFileExtensions.Contains(Path.GetExtension(node.Path))
            ? "file:" + node.Path
            : "ext:" + Path.GetExtension(node.Path),
        _ => node.Kind.ToString(),
    };

    /// <summary>
    /// Per-file types are read from the actual path so each can show its own icon; if that yields
    /// nothing, the extension's generic icon is used.
    /// </summary>
    private static ImageSource? FileIcon(string path, bool small)
    {
        var extension = Path.GetExtension(path);
        return PerFileExtensions.Contains(extension)
            ? FromPath(path, 0, small) ?? Generic(FILE_ATTRIBUTE_NORMAL, "file" + extension, small)
            : Generic(FILE_ATTRIBUTE_NORMAL, "file" + extension, small);
    }

    // 只按属性和扩展名取，不碰磁盘：普通文件夹、普通文件都不必真的去读。
    private static ImageSource? Generic(uint attributes, string probe, bool small)
    {
        var info = new SHFILEINFO();
        var flags = SHGFI_ICON | SHGFI_USEFILEATTRIBUTES | (small ? SHGFI_SMALLICON : SHGFI_LARGEICON);
        return SHGetFileInfo(probe, attributes, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), flags) != 0
            ? Take(info.hIcon)
            : null;
    }

    /// <summary>
    /// Unlike Generic, no USEFILEATTRIBUTES flag is set, so the shell consults the real item on
    /// disk; an empty path returns null before any call.
    /// </summary>
    private static ImageSource? FromPath(string path, uint attributes, bool small)
    {
        if (string.IsNullOrEmpty(path)) return null;
        var info = new SHFILEINFO();
        var flags = SHGFI_ICON | (small ? SHGFI_SMALLICON : SHGFI_LARGEICON);
        return SHGetFileInfo(path, attributes, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), flags) != 0
            ? Take(info.hIcon)
            : null;
    }

    // 「此电脑」没有文件路径，按它的 PIDL 取。
    private static ImageSource? ComputerIcon(bool small)
    {
        // A failing HRESULT or a null PIDL returns null, so the caller falls back to the
        // fixed-drive stock icon.
        if (SHGetSpecialFolderLocation(IntPtr.Zero, CSIDL_DRIVES, out var pidl) != 0 || pidl == IntPtr.Zero) return null;
        try
        {
            var info = new SHFILEINFO();
            var flags = SHGFI_PIDL | SHGFI_ICON | (small ? SHGFI_SMALLICON : SHGFI_LARGEICON);
            return SHGetFileInfo(pidl, 0, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), flags) != 0
                ? Take(info.hIcon)
                : null;
        }
        finally
        {
            // The shell allocates the PIDL with the COM task allocator, so it is freed in finally
            // even when SHGetFileInfo fails or throws.
            Marshal.FreeCoTaskMem(pidl);
        }
    }

    private static ImageSource? Stock(int id, bool small)
    {
        // cbSize has to carry the struct size before the call, because the API checks it.
        var info = new SHSTOCKICONINFO { cbSize = (uint)Marshal.SizeOf<SHSTOCKICONINFO>() };
        // SHGetStockIconInfo returns an HRESULT, so zero means success, the opposite of
        // SHGetFileInfo, where nonzero means success.
        return SHGetStockIconInfo(id, SHGSI_ICON | (small ? SHGSI_SMALLICON : SHGSI_LARGEICON), ref info) == 0
            ? Take(info.hIcon)
            : null;
    }

    // 把 HICON 转成冻结的 WPF 位图，并立即释放句柄。
    private static ImageSource? Take(IntPtr hIcon)
    {
        if (hIcon == IntPtr.Zero) return null;
        try
        {
            var source = Imaging.CreateBitmapSourceFromHIcon(hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }
        finally
        {
            // Runs even when conversion throws, so the native handle is released on every path out
            // of Take.
            DestroyIcon(hIcon);
        }
    }

    /// <summary>
    /// Sequential Unicode layout matching the shell structure; 260 and 80 are the fixed character
    /// buffers for the display name and the type name.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHSTOCKICONINFO
    {
        public uint cbSize;
        public IntPtr hIcon;
        public int iSysImageIndex;
        public int iIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szPath;
    }

    /// <summary>
    /// Two overloads: this one takes a path string, and the next takes a PIDL and is used together
    /// with SHGFI_PIDL.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(IntPtr pidl, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

    [DllImport("shell32.dll")]
    private static extern int SHGetStockIconInfo(int siid, uint uFlags, ref SHSTOCKICONINFO psii);

    [DllImport("shell32.dll")]
    private static extern int SHGetSpecialFolderLocation(IntPtr hwndOwner, int nFolder, out IntPtr ppidl);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);
}
