/*
 * Two enums classify workspace entries: their filesystem entry type, and a file's content type or
 * read outcome.
 */
namespace EllaRa.Core.Workspace;

public enum WorkspaceEntryKind
{
    File,
    Directory,
    Symlink,
}

public enum WorkspaceFileKind
{
    Text,
    Image,
    Binary,
    TooLarge,
    Failed,
    Truncated,
    Unreadable,
}
