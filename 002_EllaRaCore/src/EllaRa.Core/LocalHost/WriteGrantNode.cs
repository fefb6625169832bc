using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EllaRa.Core.LocalHost;

/// <summary>
/// Pure data: the kinds of node the grants tree dialog renders. Platform-neutral,
/// so a test or a headless shell can drive the selection without a window.
/// </summary>
public enum WriteGrantNodeKind
{
    /// <summary>
    /// The root, labelled "此电脑", holding the fixed local drives.
    /// </summary>
    ThisPc,

    /// <summary>A fixed local drive (used / free space and volume label ride along as a note).</summary>
    Drive,

    /// <summary>Any directory.</summary>
    Folder,

    /// <summary>An ordinary file.</summary>
    File,

    /// <summary>Hidden or system entry, shown greyed.</summary>
    DisabledFolder,
}

/// <param name="Path">The full path the row stands for.</param>
/// <param name="Label">The name or volume label the row is labelled with.</param>
/// <param name="Kind">Which kind of row this is, and so which icon it gets.</param>
/// <param name="Note">Volume label and used / free space for drives.</param>
public sealed record WriteGrantNode(
    string Path,
    string Label,
    WriteGrantNodeKind Kind,
    string? Note = null)
{
    public bool IsRoot => Kind == WriteGrantNodeKind.ThisPc;
    /// <summary>
    /// Only DisabledFolder is left out here, yet it still expands, so a greyed row can be opened
    /// but not chosen.
    /// </summary>
    public bool Selectable => Kind is WriteGrantNodeKind.ThisPc or WriteGrantNodeKind.Drive or WriteGrantNodeKind.Folder or WriteGrantNodeKind.File;

    /// <summary>
    /// Every kind but File can be opened; File rows are always leaves.
    /// </summary>
    public bool Expandable => Kind switch
    {
        WriteGrantNodeKind.ThisPc or WriteGrantNodeKind.Drive or WriteGrantNodeKind.Folder or WriteGrantNodeKind.DisabledFolder => true,
        _ => false,
    };
}

/// <summary>
/// A seam over the file system the grants tree reads, so the tree is testable
/// without a disk.
/// </summary>
public interface IWriteGrantFileSystem
{
    /// <summary>
    /// The directories in one directory, one level deep, sorted;
    /// a missing one yields nothing rather than an error.
    /// </summary>
    IReadOnlyList<string> Directories(string directory);

    bool DirectoryExists(string path);

    /// <summary>Fixed drives only, never a removable or a network one.</summary>
    IReadOnlyList<string> FixedDriveRoots();

    /// <summary>The root of the drive the system boots from.</summary>
    string SystemDriveRoot { get; }

    bool IsHiddenOrSystem(string directory);

    /// <summary>The user's ordinary files in one directory; none by default.</summary>
    IReadOnlyList<string> Files(string directory) => Array.Empty<string>();
    /// <summary>Last write time and size of an entry, when known.</summary>
    WriteGrantEntryInfo? Info(string path) => null;

    /// <summary>Used / free space of a fixed drive, as the row's note reads it.</summary>
    WriteGrantDriveSpace? DriveSpace(string root) => null;

    /// <summary>
    /// Like Files, Info and DriveSpace, this has a default body, so an implementation needs only
    /// the first five members; any member it leaves out reports nothing.
    /// </summary>
    string? VolumeLabel(string root) => null;
}

/// <param name="Modified">The entry's last write time.</param>
/// <param name="Size">Bytes of a file, <c>null</c> when there is no size.</param>
public readonly record struct WriteGrantEntryInfo(
    DateTime Modified,
    long? Size);

/// <param name="Total">The drive's size in bytes.</param>
/// <param name="Free">The drive's free bytes.</param>
public readonly record struct WriteGrantDriveSpace(
    long Total,
    long Free);
