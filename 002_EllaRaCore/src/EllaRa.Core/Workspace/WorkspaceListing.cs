using EllaRa.Core.Protocol;
using System.Text.Json.Nodes;

namespace EllaRa.Core.Workspace;

public sealed record WorkspaceListing(
    string AgentId,
    string Path,
    IReadOnlyList<WorkspaceEntry> Entries,
    long TotalByteCount = 0,
    int TotalFileCount = 0,
    bool Truncated = false)
{
    // A scratch dir can hold thousands of entries; the tree shows enough to
    // navigate without paging, and says so when the device sent a listing with more.
    public const int MaxEntries = 2000;

    /// <summary>
    /// Parse returns null rather than this on bad input; Empty is for callers that need a listing
    /// with nothing in it.
    /// </summary>
    public static readonly WorkspaceListing Empty = new(string.Empty, string.Empty, Array.Empty<WorkspaceEntry>());

    // Folders first, hidden entries after the rest, then case-insensitive name order.
    public static IReadOnlyList<WorkspaceEntry> Sort(IEnumerable<WorkspaceEntry> entries)
        => entries
            .OrderBy(entry => entry.IsDirectory ? 0 : 1)
            .ThenBy(entry => entry.IsHidden ? 1 : 0)
            .ThenBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(entry => entry.Name, StringComparer.Ordinal)
            .ToList();

    // The device's agent relays its own hidden flag when it has one; the dot
    // convention covers listings that come without it.
    public static bool HiddenByDefault(string name) => name.StartsWith('.');

    /// <summary>
    /// With includeHidden the stored list itself is returned, not a copy.
    /// </summary>
    public IReadOnlyList<WorkspaceEntry> Visible(bool includeHidden)
        => includeHidden ? (IReadOnlyList<WorkspaceEntry>)Entries : Entries.Where(entry => !entry.IsHidden).ToList();

    public int HiddenCount => Entries.Count(entry => entry.IsHidden);
}

public static class WorkspaceListings
{
    public static WorkspaceListing? Parse(JsonObject? payload)
    {
        if (payload is null) return null;
        var agentId = Json.String(payload["agent_id"]) ?? Json.String(payload["agentId"]);
        // A payload without an agent id is rejected whole, not turned into an empty listing.
        if (agentId is null) return null;

        var entries = new List<WorkspaceEntry>();
        foreach (var node in Json.Array(payload["entries"]) ?? [])
        {
            if (node is not JsonObject entry) continue;
            var name = Json.String(entry["name"]);
            // Names that are ".", "..", or contain either separator are dropped. An entry name
            // then always stays one segment when joined onto the listing's path.
            if (name is null || name is "." or ".." || name.Contains('/') || name.Contains('\\')) continue;

            var kind = ParseKind(Json.String(entry["kind"]) ?? Json.String(entry["type"]));
            // Negative sizes clamp to 0. "size" wins over "bytes" when both are present.
            var bytes = Math.Max(0, Json.Long(entry["size"]) ?? Json.Long(entry["bytes"]) ?? 0);
            var modified = ParseStamp(entry["modified"] ?? entry["mtime"] ?? entry["modified_at"]);
            // A dot prefix hides the entry even if the device sent hidden=false.
            var hidden = Json.Bool(entry["hidden"]) || WorkspaceListing.HiddenByDefault(name);
            var children = Math.Max(0, Json.Int(entry["children"]) ?? Json.Int(entry["child_count"]) ?? 0);
            var linkTarget = Json.String(entry["link_target"]) ?? Json.String(entry["target"]);
            entries.Add(new(name, kind, bytes, modified, hidden, children, linkTarget));
            // Parsing stops at MaxEntries, so entries past the cap are never read.
            if (entries.Count >= WorkspaceListing.MaxEntries) break;
        }

        // Reaching the cap counts as truncated. The loop cannot tell whether more entries
        // followed, so a listing of exactly 2000 is flagged too.
        var truncated = Json.Bool(payload["truncated"]) || entries.Count >= WorkspaceListing.MaxEntries;
        return new(
            agentId,
            WorkspacePaths.Normalize(Json.String(payload["path"])),
            WorkspaceListing.Sort(entries),
            Math.Max(0, Json.Long(payload["total_bytes"]) ?? 0),
            Math.Max(0, Json.Int(payload["total_files"]) ?? 0),
            truncated);
    }

    /// <summary>
    /// Matching ignores case. A missing or unknown kind is treated as a plain file.
    /// </summary>
    private static WorkspaceEntryKind ParseKind(string? raw) => raw?.ToLowerInvariant() switch
    {
        "dir" or "directory" or "folder" => WorkspaceEntryKind.Directory,
        "link" or "symlink" => WorkspaceEntryKind.Symlink,
        _ => WorkspaceEntryKind.File,
    };

    // Epoch seconds or epoch milliseconds; a device that sends neither gets a row
    // without a time rather than an error.
    internal static DateTimeOffset? ParseStamp(JsonNode? node)
    {
        var raw = Json.Long(node);
        // Null, zero and negative stamps give no time.
        if (raw is null or <= 0) return null;
        try
        {
            // Same cut as device stamps: 10^12 and above is milliseconds, below is seconds.
            return raw >= 1_000_000_000_000L
                ? DateTimeOffset.FromUnixTimeMilliseconds(raw.Value)
                : DateTimeOffset.FromUnixTimeSeconds(raw.Value);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
