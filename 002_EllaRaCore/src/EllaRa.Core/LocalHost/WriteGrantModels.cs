namespace EllaRa.Core.LocalHost;

/// <summary>Kind of node inside the grant checklist window.</summary>
public enum WriteGrantNodeKind
{
    /// <summary>Container for drives and places.</summary>
    ThisPc,

    /// <summary>Folder under the Home directory.</summary>
    HomeFolder,

    /// <summary>Home root itself.</summary>
    Home,

    /// <summary>Drive root, distinct from Home root.</summary>
    Drive,

    /// <summary>Directory entry that can be granted.</summary>
    Folder,

    /// <summary>Regular file that can be granted.</summary>
    File,

    /// <summary>Synthetic bucket for further files.</summary>
    MoreFiles,

    /// <summary>No entries.</summary>
    Empty,

    /// <summary>System path that cannot be granted.</summary>
    Blocked,
}
