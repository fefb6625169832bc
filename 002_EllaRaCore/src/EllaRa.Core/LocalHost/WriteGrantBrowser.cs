/*
 * Provides a lazy, read-only browser over local folders, files and fixed drives, used to edit a
 * draft of writable path ranges. Two implementations stand behind one file-system interface: the
 * real one turns I/O failures into empty or null results, and an in-memory fake is built up
 * through chained Drive, Dir and File calls. WriteGrantTree builds nodes only when asked,
 * canonicalizing every path first, leaving out denied, hidden and skipped-name directories, and
 * showing credential locations as blocked rows. StateOf and SetChecked read and rewrite the
 * draft's AllWritable flag and root list, PathTo, Search and SiblingsAlong descend through the
 * same selectable children, and CommitTo copies the draft into a WriteGrants target.
 */
using System.Collections.Immutable;
using System.Diagnostics;

namespace EllaRa.Core.LocalHost;

/// <summary>
/// Each enumerating and metadata method catches the listed I/O, access, argument and platform
/// exceptions and returns an empty list or null instead, so one unreadable entry or drive never
/// stops the tree from building.
/// </summary>
public sealed class RealWriteGrantFileSystem : IWriteGrantFileSystem {
    /// <summary>
    /// Shared instance that WriteGrantTree falls back to when no file system is passed in; the
    /// class keeps no state.
    /// </summary>
    public static readonly RealWriteGrantFileSystem Instance = new();

    public IReadOnlyList<string> Directories(string directory) {
        try { return Directory.GetDirectories(directory); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return []; }
    }

    public IReadOnlyList<string> Files(string directory) {
        try {
            // Each file goes through IsHiddenOrSystem, which also answers true when the attributes
            // cannot be read, so unreadable files are dropped along with Hidden and System ones.
            string[] paths = Directory.GetFiles(directory);
            List<string> result = new(paths.Length);
            foreach (string item in paths) {
                if (IsHiddenOrSystem(item))
                    continue;
                result.Add(item);
            }
            return result;
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return []; }
    }

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public IReadOnlyList<string> FixedDriveRoots() {
        List<string> roots = [];
        try {
            // The inner catch skips only the drive that failed, while the outer catch covers a
            // failure of GetDrives itself, which leaves an empty list.
            foreach (DriveInfo drive in DriveInfo.GetDrives()) {
                try {
                    // Only fixed drives that report ready are kept; removable, network and unready
                    // drives never become rows.
                    if (drive.DriveType is DriveType.Fixed && drive.IsReady)
                        roots.Add(drive.RootDirectory.FullName);
                } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            }
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        // The sort is case-insensitive, so drive rows come out in letter order whatever order the
        // host reports.
        roots.Sort(StringComparer.OrdinalIgnoreCase);
        return roots;
    }

    public WriteGrantDriveSpace? DriveSpace(string root) {
        try {
            DriveInfo drive = new(root);
            // An unready drive returns null before the size properties are read.
            return !drive.IsReady ? null : new WriteGrantDriveSpace(drive.TotalSize, drive.AvailableFreeSpace);
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    public string? VolumeLabel(string root) {
        // Volume labels are read only on Windows; on other hosts this is always null, and TopLevel
        // then uses its default drive label.
        if (!OperatingSystem.IsWindows())
            return null;
        try { DriveInfo drive = new(root); return drive.IsReady && !string.IsNullOrWhiteSpace(drive.VolumeLabel) ? drive.VolumeLabel : null; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    public string? SystemDriveRoot {
        get {
            // The root comes from the Windows folder, so "C:\Windows" gives "C:\"; a host with no
            // such folder returns an empty string, and the result is null.
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            return string.IsNullOrEmpty(windows) ? null : Path.GetPathRoot(windows);
        }
    }

    public WriteGrantEntryInfo? Info(string path) {
        try {
            // The path is tried as a file first, so only files carry a size; a directory gets a
            // null size, and a path that is neither gives null.
            FileInfo file = new(path);
            if (file.Exists)
                return new WriteGrantEntryInfo(file.LastWriteTime, file.Length);
            DirectoryInfo directory = new(path);
            return directory.Exists ? new WriteGrantEntryInfo(directory.LastWriteTime, null) : null;
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return null; }
    }

    public bool IsHiddenOrSystem(string directory) {
        try {
            FileAttributes attributes = File.GetAttributes(directory);
            // Either flag is enough to hide the entry. The same check is used for files even
            // though the parameter is named directory.
            return (attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0;
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) {
            // An unreadable entry is not an accessible writable candidate.
            return true;
        }
    }
}

/// <summary>
/// Every lookup goes through Key, so matching ignores case and trailing separators. Lists are
/// returned as stored and keep the exact paths passed in, in the order they were registered.
/// </summary>
public sealed class FakeWriteGrantFileSystem : IWriteGrantFileSystem {
    /// <summary>
    /// Maps each registered directory key to its child directory paths; whether a key is present is
    /// also what DirectoryExists reports.
    /// </summary>
    readonly Dictionary<string, List<string>> children = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, List<string>> files = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> hidden = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, WriteGrantEntryInfo> infos = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Drive roots kept in the order Drive was called, and not sorted as the real implementation
    /// sorts them.
    /// </summary>
    readonly List<string> drives = [];
    readonly Dictionary<string, WriteGrantDriveSpace> spaces = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, string> volumes = new(StringComparer.OrdinalIgnoreCase);

    public FakeWriteGrantFileSystem(string? systemDriveRoot = null) => SystemDriveRoot = systemDriveRoot;

    public string? SystemDriveRoot { get; }

    /// <summary>
    /// Capacity is stored only when total is given, with free defaulting to 0. Calling Drive twice
    /// for one root lists that root twice.
    /// </summary>
    public FakeWriteGrantFileSystem Drive(string root, long? total = null, long? free = null, string? volumeLabel = null) {
        drives.Add(root);
        Ensure(root);
        if (total is not null)
            spaces[Key(root)] = new WriteGrantDriveSpace(total.Value, free ?? 0);
        if (volumeLabel is not null)
            volumes[Key(root)] = volumeLabel;
        return this;
    }

    /// <summary>
    /// A directory's modified time is stored with a null size, matching what the real
    /// implementation reports for directories.
    /// </summary>
    public FakeWriteGrantFileSystem Dir(string path, bool hiddenOrSystem = false, DateTime? modified = null) {
        Ensure(path);
        if (modified is not null)
            infos[Key(path)] = new WriteGrantEntryInfo(modified.Value, null);
        if (hiddenOrSystem)
            hidden.Add(Key(path));
        return this;
    }

    /// <summary>
    /// Metadata is stored only when modified is given, so a size passed without a date is not kept.
    /// A path with no parent is registered nowhere, and adding the same file twice lists it twice.
    /// </summary>
    public FakeWriteGrantFileSystem File(string path, long size = 0, DateTime? modified = null) {
        if (modified is not null)
            infos[Key(path)] = new WriteGrantEntryInfo(modified.Value, size);
        string? parent = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(parent))
            return this;
        Ensure(parent);
        string key = Key(parent);
        if (!files.TryGetValue(key, out List<string>? items))
            files[key] = items = [];
        items.Add(path);
        return this;
    }

    public IReadOnlyList<string> Directories(string directory) => children.TryGetValue(Key(directory), out List<string>? items) ? items : [];
    public IReadOnlyList<string> Files(string directory) => files.TryGetValue(Key(directory), out List<string>? items) ? items : [];
    public bool DirectoryExists(string path) => children.ContainsKey(Key(path));
    public IReadOnlyList<string> FixedDriveRoots() => drives;
    public bool IsHiddenOrSystem(string directory) => hidden.Contains(Key(directory));
    public WriteGrantEntryInfo? Info(string path) => infos.TryGetValue(Key(path), out WriteGrantEntryInfo info) ? info : null;
    public WriteGrantDriveSpace? DriveSpace(string root) => spaces.TryGetValue(Key(root), out WriteGrantDriveSpace space) ? space : null;
    public string? VolumeLabel(string root) => volumes.TryGetValue(Key(root), out string? label) ? label : null;

    /// <summary>
    /// Recursion registers every missing ancestor and links each new path into its parent's list.
    /// The early return for a known key keeps a child from being linked twice. Example:
    /// Ensure("C:\a\b") creates C:\a\b, then C:\a, then C:\, where GetDirectoryName returns null
    /// and the recursion stops.
    /// </summary>
    void Ensure(string path) {
        string key = Key(path);
        if (children.ContainsKey(key))
            return;
        children[key] = [];
        string? parent = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(parent))
            return;
        Ensure(parent);
        children[Key(parent)].Add(path);
    }

    // Normalize only trailing separators for matching tests; callers receive the exact paths given to the fake.
    static string Key(string path) {
        string? root = Path.GetPathRoot(path);
        // A bare root is kept as given, so "C:\" does not turn into "C:", while "C:\a\" matches
        // "C:\a".
        return !string.IsNullOrEmpty(root) && string.Equals(path, root, StringComparison.Ordinal)
            ? path
            : path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
}

/// <summary>Lazy, read-only browser over this host. Directories expand only on demand, child counts are never
/// precomputed, credential paths are shown disabled instead of being traversed, and denied paths are omitted.</summary>
public sealed class WriteGrantTree {
    /// <summary>
    /// At most this many file rows are shown for one expanded directory; the rest are summed up in
    /// a single MoreFiles row.
    /// </summary>
    public const int FileCap = 300;
    public const string CredentialFileNote = "凭据文件，不可授权";

    /// <summary>
    /// Order of the top-level rows. Desktop is resolved separately and the others sit under Home;
    /// Projects keeps its label only at the top level and is left out when labels are applied
    /// inside Home.
    /// </summary>
    static readonly (string Name, string Label)[] TopFolders = [
        ("Desktop", "桌面"), ("Downloads", "下载"), ("Documents", "文档"), ("Pictures", "图片"),
        ("Music", "音乐"), ("Videos", "视频"), ("Projects", "项目")];

    readonly HomePathResolver resolver;
    readonly IWriteGrantPreference draft;
    readonly IWriteGrantFileSystem fs;
    readonly IPathCanonicalizer canonicalizer;
    /// <summary>
    /// The empty path makes IsInside return false for this node, so no path is ever taken to lie
    /// under it.
    /// </summary>
    public WriteGrantNode Root { get; } = new(string.Empty, "此电脑", WriteGrantNodeKind.ThisPc);

    public WriteGrantTree(HomePathResolver resolver, IWriteGrantPreference draft, IWriteGrantFileSystem? fileSystem = null, IPathCanonicalizer? canonicalizer = null) {
        this.resolver = resolver;
        this.draft = draft;
        // Without arguments, the tree browses the real host with the default canonicalizer.
        fs = fileSystem ?? RealWriteGrantFileSystem.Instance;
        this.canonicalizer = canonicalizer ?? PathCanonicalizer.Default;
    }

    /// <summary>Build a throwaway copy for the management cancel semantics: edits only become the committed
    /// contract through <see cref="CommitTo"/>, so persisted write_grants stay untouched while they are editing.</summary>
    public static WriteGrantTree Draft(WriteGrants source, HomePathResolver resolver, IWriteGrantFileSystem? fileSystem = null)
        => new(resolver, new InMemoryWriteGrantPreference { AllWritable = source.AllWritable, WritableRoots = [.. source.WritableRoots] }, fileSystem);

    public bool AllWritable {
        get => draft.AllWritable;
        set => draft.AllWritable = value;
    }

    public IReadOnlyList<string> Roots => draft.WritableRoots;

    /// <summary>
    /// Rows for one expansion: folders first, then capped files. An empty directory gets one
    /// placeholder row that carries the parent's path.
    /// </summary>
    public IReadOnlyList<WriteGrantNode> Children(WriteGrantNode node) {
        if (node.IsRoot)
            return TopLevel();
        if (!node.Expandable)
            return [];
        List<WriteGrantNode> result = [.. Folders(node), .. Files(node.Path)];
        if (result.Count == 0)
            result.Add(new WriteGrantNode(node.Path, "空文件夹", WriteGrantNodeKind.Empty));
        return result;
    }

    /// <summary>
    /// Folders only, with no file rows and no empty placeholder.
    /// </summary>
    public IReadOnlyList<WriteGrantNode> SubFolders(WriteGrantNode node) => node.IsRoot ? TopLevel() : node.Expandable ? Folders(node) : [];

    IReadOnlyList<WriteGrantNode> Folders(WriteGrantNode node) {
        List<WriteGrantNode> result = [];
        string home = resolver.Home;
        // A drive that holds the home directory, without being equal to it, gets a Home row in
        // front of its sorted folders.
        if (node.Kind == WriteGrantNodeKind.Drive && IsInside(home, node.Path) && !string.Equals(home, node.Path, canonicalizer.Comparison))
            result.Add(new WriteGrantNode(home, "家目录", WriteGrantNodeKind.Home));
        List<WriteGrantNode> others = [];
        foreach (string directory in fs.Directories(node.Path)) {
            // Paths that cannot be canonicalized, or that the resolver denies, are left out
            // entirely instead of being shown disabled.
            string? canonical = Canonical(directory);
            if (canonical is null || resolver.AccessibleDenial(canonical) is not null)
                continue;
            // A name that comes out empty is skipped, since it would give an unnamed row.
            string name = Path.GetFileName(canonical.TrimEnd(Path.DirectorySeparatorChar));
            if (name.Length == 0)
                continue;
            if (SensitivePaths.IsCredentialLocation(canonical, resolver))
                others.Add(new WriteGrantNode(canonical, name, WriteGrantNodeKind.Blocked, "凭据目录，不可授权"));
            else if (!fs.IsHiddenOrSystem(canonical) && !SensitivePaths.ShouldSkipDirectory(name))
                others.Add(new WriteGrantNode(canonical, (node.Kind == WriteGrantNodeKind.Home
                    ? TopFolders.Where(t => t.Name != "Projects").FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)).Label
                    : null) ?? name, WriteGrantNodeKind.Folder));
        }
        // Only the ordinary folders are sorted by label, so the Home row added earlier stays
        // first.
        others.Sort((a, b) => string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase));
        result.AddRange(others);
        return result;
    }

    IReadOnlyList<WriteGrantNode> Files(string directory) {
        // The whole list is built first so the overflow count is exact. Example: 305 files give
        // the first 300 in label order plus a row reporting 5 more.
        List<WriteGrantNode> all = AllFiles(directory), shown = new(all.Take(FileCap));
        if (all.Count > FileCap)
            shown.Add(new WriteGrantNode(directory, $"还有 {all.Count - FileCap} 个文件", WriteGrantNodeKind.MoreFiles));
        return shown;
    }

    /// <summary>
    /// Credential files are kept as Blocked rows rather than dropped. This list is not capped, so
    /// Selectable and Search see every file.
    /// </summary>
    List<WriteGrantNode> AllFiles(string directory) {
        List<WriteGrantNode> result = [];
        foreach (string file in fs.Files(directory)) {
            string? canonical = Canonical(file);
            string name = canonical is null ? string.Empty : Path.GetFileName(canonical);
            if (canonical is null || name.Length == 0)
                continue;
            result.Add(SensitivePaths.IsCredentialLocation(canonical, resolver)
                ? new WriteGrantNode(canonical, name, WriteGrantNodeKind.Blocked, CredentialFileNote)
                : new WriteGrantNode(canonical, name, WriteGrantNodeKind.File));
        }
        result.Sort((a, b) => string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase));
        return result;
    }

    // MARK: draft ranges

    public WriteGrantCheck StateOf(WriteGrantNode node) {
        // Non-selectable rows read as unchecked even when everything is writable.
        if (!node.Selectable)
            return WriteGrantCheck.Unchecked;
        if (draft.AllWritable)
            return WriteGrantCheck.Checked;
        if (node.IsRoot)
            return draft.WritableRoots.Count == 0 ? WriteGrantCheck.Unchecked : WriteGrantCheck.Partial;
        bool underLimited = false;
        // Example with roots [C:\a\b]: C:\a\b\c lies inside a root and is Checked, C:\a holds a
        // root below it and is Partial, and C:\x is Unchecked.
        foreach (string root in draft.WritableRoots) {
            if (IsInsideOrEqual(node.Path, root))
                return WriteGrantCheck.Checked;
            if (IsInside(root, node.Path))
                underLimited = true;
        }
        return underLimited ? WriteGrantCheck.Partial : WriteGrantCheck.Unchecked;
    }

    /// <summary>Checking a folder records it as one writable range covering everything below it. Unchecking
    /// removes the folder together with the ranges that made it covered, keeping their other branches.</summary>
    public void SetChecked(WriteGrantNode node, bool on) {
        if (!node.Selectable)
            return;
        if (node.IsRoot) {
            // The root toggles only the flag and leaves the list of ranges as it is.
            draft.AllWritable = on;
            return;
        }
        // While everything is writable, per-node edits are ignored.
        if (draft.AllWritable)
            return;
        // The list is copied and then assigned back whole, so the draft is only ever replaced,
        // never changed in place.
        List<string> roots = [.. draft.WritableRoots];
        if (on) {
            foreach (string root in roots) {
                if (IsInsideOrEqual(node.Path, root))
                    return;
            }
            // Ranges below the new one are absorbed into it. Example: roots [C:\a\b, C:\c] plus
            // checking C:\a gives [C:\c, C:\a].
            roots.RemoveAll(root => IsInsideOrEqual(root, node.Path));
            roots.Add(node.Path);
            draft.WritableRoots = roots;
            return;
        }
        // Ranges strictly above the target are remembered before the removal below drops them
        // together with the target and anything under it.
        List<string> covering = [.. roots.Where(root => IsInside(node.Path, root))];
        roots.RemoveAll(root => IsInsideOrEqual(root, node.Path) || IsInside(node.Path, root));
        // Each removed ancestor range is rebuilt from its other branches. Example: roots [C:\a]
        // and unchecking C:\a\b\c gives the other children of C:\a, then the other children of
        // C:\a\b, and those can include file paths.
        foreach (string root in covering)
            roots.AddRange(SiblingsAlong(root, node.Path));
        draft.WritableRoots = roots;
    }

    // MARK: navigation

    /// <summary>Ancestry from the root down to the deepest selectable node containing <paramref name="directory"/>.</summary>
    public IReadOnlyList<WriteGrantNode> PathTo(string directory) {
        List<WriteGrantNode> path = [Root];
        // A path that cannot be canonicalized gives just the root.
        string? target = Canonical(directory);
        if (target is null)
            return path;
        WriteGrantNode current = Root;
        while (!string.Equals(current.Path, target, canonicalizer.Comparison)) {
            WriteGrantNode? deepest = null;
            foreach (WriteGrantNode child in Selectable(current)) {
                // The longest containing path wins, so a file under the Desktop row is reached
                // through Desktop and not through the drive row that also contains it.
                if (IsInsideOrEqual(target, child.Path) && (deepest is null || child.Path.Length > deepest.Path.Length))
                    deepest = child;
            }
            // When no child contains the target, the chain stops at the deepest node that could be
            // reached. Each step enumerates one directory.
            if (deepest is null)
                break;
            path.Add(deepest);
            current = deepest;
        }
        return path;
    }

    /// <summary>Search only folders this tree would show: accessible, visible, credential-free, their files too.
    /// Bounded by visited count and elapsed time so a huge home never stalls the window; directories the budget
    /// left unvisited simply do not match. Results ordered shallow path before deep.</summary>
    public IReadOnlyList<WriteGrantNode> Search(string query, WriteGrantNode? within = null, int limit = 50, int visitCap = 4000, TimeSpan? budget = null, CancellationToken cancel = default) {
        string term = query.Trim();
        if (term.Length == 0)
            return [];
        Stopwatch clock = Stopwatch.StartNew();
        TimeSpan window = budget ?? TimeSpan.FromSeconds(3);
        List<WriteGrantNode> matches = [];
        // Duplicate detection follows the same case rule as the canonicalizer.
        HashSet<string> seen = new(canonicalizer.Comparison == StringComparison.OrdinalIgnoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        // The within node's own label is never matched; only what lies below it is searched.
        Queue<WriteGrantNode> queue = new(within is null || within.IsRoot ? TopLevel() : Selectable(within));
        int visited = 0;
        // Four stopping points: queue empty, limit reached, visit cap reached, or time budget
        // spent. Cancellation throws instead of returning partial results.
        while (queue.Count > 0 && matches.Count < limit && visited < visitCap && clock.Elapsed < window) {
            cancel.ThrowIfCancellationRequested();
            WriteGrantNode node = queue.Dequeue();
            // Dequeues are counted even when they turn out to be duplicates, so repeated paths
            // still use up the visit cap.
            visited++;
            // The same folder can be reached twice, for example as a top-level row and again under
            // its drive, and it is handled only once.
            if (!seen.Add(node.Path))
                continue;
            if (node.Label.Contains(term, StringComparison.OrdinalIgnoreCase))
                matches.Add(node);
            // Expandable children are matched when they are dequeued later, which makes the walk
            // breadth-first; files are matched at once and marked as seen.
            foreach (WriteGrantNode child in Selectable(node)) {
                if (child.Expandable)
                    queue.Enqueue(child);
                else if (child.Label.Contains(term, StringComparison.OrdinalIgnoreCase) && matches.Count < limit && seen.Add(child.Path))
                    matches.Add(child);
            }
        }
        // Example: "C:\a" (4 characters) comes before "C:\a\b"; paths of equal length fall back to
        // case-insensitive order.
        matches.Sort((a, b) => a.Path.Length != b.Path.Length ? a.Path.Length - b.Path.Length : string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase));
        return matches;
    }

    /// <summary>Lazy per-node modified date and size; size only for plain files. Read-only metadata, no content.</summary>
    public WriteGrantEntryInfo? Info(WriteGrantNode node) => node.Kind is WriteGrantNodeKind.ThisPc or WriteGrantNodeKind.Blocked or WriteGrantNodeKind.Empty ? null : fs.Info(node.Path);

    /// <summary>Lazy capacity for a drive row; null for non-drives or when the drive is not ready.</summary>
    public WriteGrantDriveSpace? Space(WriteGrantNode node) => node.Kind == WriteGrantNodeKind.Drive ? fs.DriveSpace(node.Path) : null;

    /// <summary>True when this drive is the host system drive, which the management window warns about.</summary>
    public bool IsSystemDrive(WriteGrantNode node) {
        if (node.Kind != WriteGrantNodeKind.Drive)
            return false;
        string? system = fs.SystemDriveRoot;
        // The host's system root is canonicalized so it compares equal to the canonical drive
        // path.
        return system is not null && string.Equals(Canonical(system), node.Path, canonicalizer.Comparison);
    }

    /// <summary>Write the draft back as one bounded edit.</summary>
    public void CommitTo(WriteGrants target) => target.Replace(draft.AllWritable, draft.WritableRoots);

    // MARK: internals

    IReadOnlyList<WriteGrantNode> Selectable(WriteGrantNode node) {
        if (node.IsRoot)
            return TopLevel();
        if (!node.Expandable)
            return [];
        // Unlike Children, this uses the uncapped file list, drops Blocked rows and never adds an
        // empty placeholder.
        return [.. Folders(node).Concat(AllFiles(node.Path)).Where(child => child.Selectable)];
    }

    IReadOnlyList<WriteGrantNode> TopLevel() {
        List<WriteGrantNode> result = [];
        foreach ((string name, string label) in TopFolders) {
            // Desktop comes from the resolver on its own, while the other folders are combined
            // onto Home.
            string path = name == "Desktop" ? resolver.Desktop : Path.Combine(resolver.Home, name);
            string? canonical = Canonical(path);
            // A top-level folder appears only if it exists and passes the denial, credential and
            // hidden checks.
            if (canonical is not null && fs.DirectoryExists(canonical) && Visible(canonical))
                result.Add(new WriteGrantNode(canonical, label, WriteGrantNodeKind.HomeFolder));
        }
        string? system = fs.SystemDriveRoot;
        foreach (string root in fs.FixedDriveRoots()) {
            string? canonical = Canonical(root);
            if (canonical is null || resolver.AccessibleDenial(canonical) is not null)
                continue;
            // Trimming turns "C:\" into "C:", so the row reads as the volume label or default text
            // followed by "(C:)". A root that trims to nothing falls back to its full path as the
            // label.
            string letter = canonical.TrimEnd(Path.DirectorySeparatorChar);
            // The label is looked up with the root as the file system reported it, not the
            // canonical form.
            string? volume = fs.VolumeLabel(root);
            string label = letter.Length == 0 ? canonical : $"{volume ?? "本地磁盘"} ({letter})";
            // Only the drive equal to the host system root gets this note.
            string? note = system is not null && string.Equals(Canonical(system), canonical, canonicalizer.Comparison) ? "不含 Windows、Program Files" : null;
            result.Add(new WriteGrantNode(canonical, label, WriteGrantNodeKind.Drive, note));
        }
        return result;
    }

    /// <summary>Sibling ranges along the chain from a writable root down to the removed target, so removing one
    /// folder never drags along its writable ancestor.</summary>
    IEnumerable<string> SiblingsAlong(string root, string target) {
        // Each level yields the children that are off the chain to the target and then steps into
        // the longest child that contains it. The walk ends at the target, or early when no child
        // contains it. Being an iterator, it reads the file system only while the caller
        // enumerates it.
        WriteGrantNode? current = NodeFor(root);
        while (current is not null && !string.Equals(current.Path, target, canonicalizer.Comparison)) {
            WriteGrantNode? next = null;
            List<string> siblings = [];
            foreach (WriteGrantNode child in Selectable(current)) {
                if (IsInsideOrEqual(target, child.Path)) {
                    if (next is null || child.Path.Length > next.Path.Length)
                        next = child;
                } else {
                    siblings.Add(child.Path);
                }
            }
            foreach (string sibling in siblings)
                yield return sibling;
            current = next;
        }
    }

    WriteGrantNode NodeFor(string path) {
        // A path that is a top-level row is reused as is, so it keeps its HomeFolder kind and
        // label.
        foreach (WriteGrantNode top in TopLevel()) {
            if (string.Equals(top.Path, path, canonicalizer.Comparison))
                return top;
        }
        WriteGrantEntry entry = WriteGrants.Describe(path, resolver);
        // The Drive kind is used only when the path is its own root; anything else Describe calls
        // a drive becomes a Folder.
        WriteGrantNodeKind kind = entry.Kind switch {
            WriteGrantKind.Home => WriteGrantNodeKind.Home,
            WriteGrantKind.Drive when string.Equals(Path.GetPathRoot(path), path, canonicalizer.Comparison) => WriteGrantNodeKind.Drive,
            _ => WriteGrantNodeKind.Folder
        };
        return new WriteGrantNode(path, entry.Label, kind);
    }

    /// <summary>The browser only surfaces user-facing directories: accessible, not credential-bearing, and
    /// not Hidden/System by NTFS attribute.</summary>
    bool Visible(string path) => resolver.AccessibleDenial(path) is null
        && !SensitivePaths.IsCredentialLocation(path, resolver)
        && !fs.IsHiddenOrSystem(path);

    string? Canonical(string path) {
        // A failure here gives null, and every caller skips that path.
        try { return canonicalizer.Canonical(path); }
        catch (Exception error) when (error is IOException or ArgumentException or NotSupportedException or UnauthorizedAccessException) { return null; }
    }

    bool IsInsideOrEqual(string path, string root) => string.Equals(path, root, canonicalizer.Comparison) || IsInside(path, root);

    bool IsInside(string path, string root) {
        // An empty root never contains anything, which keeps the root node's empty path from
        // covering all paths.
        if (root.Length == 0)
            return false;
        // The separator keeps "C:\ab" from counting as inside "C:\a", while a root such as "C:\"
        // that already ends in one is used unchanged.
        string prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        // Containment is strict, so a path equal to the root is not inside it; IsInsideOrEqual
        // adds that case.
        return path.StartsWith(prefix, canonicalizer.Comparison) && !string.Equals(path, root, canonicalizer.Comparison);
    }
}
