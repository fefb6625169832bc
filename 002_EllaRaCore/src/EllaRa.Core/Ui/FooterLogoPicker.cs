/*
 * Picks up to max distinct icon URLs from items that are neither installed nor requested, have MCP
 * and carry an absolute http or https icon. A null or empty catalog, or max ≤ 0, gives an empty
 * list.
 */
using System.Linq;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Ui;

public static class FooterLogoPicker
{
    public static IReadOnlyList<string> Pick(
        IReadOnlyList<PublicCapabilityItem> catalog, int max = 3)
    {
        if (catalog is null || catalog.Count == 0 || max <= 0)
            return Array.Empty<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var picked = new List<string>(max);
        // OrderBy is stable, so allowed items come first, then cursor bundles, then the rest, with
        // catalog order kept within each rank. A repeated icon is skipped.
        foreach (var item in catalog.Where(Eligible).OrderBy(Rank))
        {
            if (!seen.Add(item.Icon)) continue;
            picked.Add(item.Icon);
            if (picked.Count == max) break;
        }
        return picked;
    }

    public static bool Eligible(PublicCapabilityItem item) =>
        !item.Installed && !item.Requested
        && item.HasMcp
        && !string.IsNullOrWhiteSpace(item.Icon)
        && Uri.TryCreate(item.Icon, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    public static int Rank(PublicCapabilityItem item)
    {
        if (item.IsAllowed) return 0;
        return item.IsCursorBundle ? 1 : 2;
    }
}
