using System.Collections.Immutable;

namespace EllaRa.Core.LocalHost;

public enum WriteGrantNodeKind { ThisPc, HomeFolder, Drive, Home, Folder, File, Blocked, Empty, MoreFiles }

public enum WriteGrantCheck { Unchecked, Checked, Partial }

/// <summary>One row of the write-scope browser. Directory nodes are never pre-scanned: children are computed
/// only when the user expands the parent. Ids are canonical full paths, stable across refreshes.</summary>
public sealed record WriteGrantNode(string Path, string Label, WriteGrantNodeKind Kind, string? Note = null) {
    public bool IsRoot => Kind == WriteGrantNodeKind.ThisPc;
    public bool Expandable => Kind is WriteGrantNodeKind.ThisPc or WriteGrantNodeKind.HomeFolder
        or WriteGrantNodeKind.Drive or WriteGrantNodeKind.Home or WriteGrantNodeKind.Folder;
    /// <summary>Blocked and Empty rows stay readable in the tree but are never writable, searchable or selectable.</summary>
    public bool Selectable => Kind switch {
        WriteGrantNodeKind.ThisPc or WriteGrantNodeKind.HomeFolder or WriteGrantNodeKind.Drive
            or WriteGrantNodeKind.Home or WriteGrantNodeKind.Folder or WriteGrantNodeKind.File => true,
        _ => false
    };
}

public interface IWriteGrantFileSystem {
    IReadOnlyList<string> Directories(string directory);
    IReadOnlyList<string> Files(string directory);
    bool DirectoryExists(string path);
    IReadOnlyList<string> FixedDriveRoots();
    /// <summary>True when the host marks this directory Hidden or System, and therefore does not show it.</summary>
    bool IsHiddenOrSystem(string directory);
    /// <summary>Read-only modified time and, for plain files, size; null for missing, denied or unreadable entries.</summary>
    WriteGrantEntryInfo? Info(string path);
    /// <summary>Capacity in bytes for a fixed drive root; null for missing, unready or denied drives.</summary>
    WriteGrantDriveSpace? DriveSpace(string root);
    /// <summary>User-assigned volume label for a fixed drive root; null without one, or on hosts without labels.</summary>
    string? VolumeLabel(string root);
    /// <summary>Canonical root of the host operating system, when the platform knows it.</summary>
    string? SystemDriveRoot { get; }
}

/// <summary>Lazy capacity of a drive: bytes the host reports, nothing derived or cached by callers.</summary>
public readonly record struct WriteGrantDriveSpace(long Total, long Free);

/// <summary>Read-only metadata: modified time always, size only for plain files.</summary>
public readonly record struct WriteGrantEntryInfo(DateTime Modified, long? Size);

/// <summary>The draft a browsing session mutates. UI preferences (expanded rows, drafts, search text) stay in
/// the view model and never enter config or a receipt; only a later commit through <see cref="WriteGrantTree"/>
/// turns a confirmed draft into the tool-call write-scope contract, with one bounded edit.</summary>
public interface IWriteGrantPreference {
    bool AllWritable { get; set; }
    IReadOnlyList<string> WritableRoots { get; set; }
}

public sealed class InMemoryWriteGrantPreference : IWriteGrantPreference {
    public bool AllWritable { get; set; }
    public IReadOnlyList<string> WritableRoots { get; set; } = ImmutableArray<string>.Empty;
}
