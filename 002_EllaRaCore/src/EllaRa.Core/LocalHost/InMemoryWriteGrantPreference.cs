using System.Collections.Generic;

namespace EllaRa.Core.LocalHost;

/// <summary>Write-grant preference held in memory only.</summary>
public sealed class InMemoryWriteGrantPreference : IWriteGrantPreference
{
    public bool AllWritable { get; set; }

    /// <summary>
    /// Starts empty, and assigning replaces the whole list rather than adding to it.
    /// </summary>
    public IReadOnlyList<string> WritableRoots { get; set; } = [];
}
