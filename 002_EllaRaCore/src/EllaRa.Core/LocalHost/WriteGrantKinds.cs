namespace EllaRa.Core.LocalHost;

/// <summary>Granted write-root categories attached to the approved writable list.</summary>
public enum WriteGrantKind
{
    /// <summary>Folder under the Home directory.</summary>
    HomeFolder,

    /// <summary>Home root itself, including unrelated personal files.</summary>
    Home,

    /// <summary>Drive root.</summary>
    Drive,

    /// <summary>Single regular file.</summary>
    File,
}
