using EllaRa.Core.Protocol;

namespace EllaRa.Core.App;

/// <summary>Usage card icon categories.</summary>
public enum UsageIcon
{
    People,
    Drive,
    Infinity,
    Dollar,
}

/// <summary>One display row inside the account usage surfaces.</summary>
/// <param name="Label">Short user-facing label.</param>
/// <param name="Value">Display value, including unavailable state.</param>
/// <param name="Note">Optional trailing note.</param>
/// <param name="Fraction">Optional 0-1 consumption for progress bars.</param>
/// <param name="Icon">Icon category for a compact row.</param>
public sealed record UsageRow(
    string Label,
    string Value,
    string? Note = null,
    double? Fraction = null,
    UsageIcon Icon = UsageIcon.People)
{
    /// <summary>
    /// Near-limit starts at 80 percent. IsNearLimit covers [0.8, 1) and IsFull covers 1 and above,
    /// so a row is never both. A null Fraction is neither.
    /// </summary>
    public const double WarnAt = 0.8;

    public bool IsNearLimit => Fraction is { } f && f >= WarnAt && f < 1;
    public bool IsFull => Fraction is { } f && f >= 1;
}

/// <summary>
/// Pure formatting/classification rules for account entitlements.
/// </summary>
public static class UsageSummary
{
    /// <summary>Rows shared by the Settings cards and the bottom-left quick menu.</summary>
    /// <param name="entitlement">Server entitlement.</param>
    /// <param name="knownAgents">Roster count; the rows read the entitlement only.</param>
    public static IReadOnlyList<UsageRow> Rows(ClientEntitlement? entitlement, int knownAgents)
        => entitlement is null
            ? new[]
            {
                new UsageRow("Agent 同事", "正在同步…", null, null, UsageIcon.People),
                new UsageRow("存储空间", "正在同步…", null, null, UsageIcon.Drive),
                new UsageRow("用户额度", "正在同步…", null, null, UsageIcon.Infinity),
            }
            : new[]
            {
                new UsageRow("Agent 同事", entitlement.AgentCountText, null, AgentFraction(entitlement), UsageIcon.People),
                new UsageRow("存储空间", entitlement.StorageSummary, null, StorageFraction(entitlement), UsageIcon.Drive),
                new UsageRow("用户额度", entitlement.QuotaSummary, null, QuotaFraction(entitlement), QuotaIcon(entitlement)),
            };

    /// <summary>
    /// Keyed by icon, not label. Infinity, Dollar and any new icon all fall through to the quota
    /// label.
    /// </summary>
    public static string ShortLabel(UsageRow row) => row.Icon switch
    {
        UsageIcon.People => "同事",
        UsageIcon.Drive => "存储",
        _ => "额度",
    };

    /// <summary>True when any row is at or above four-fifths, so the avatar wears the alert ring.</summary>
    public static bool MenuAlert(IReadOnlyList<UsageRow> rows) => rows is not null && rows.Any(row => row.IsNearLimit || row.IsFull);

    /// <summary>Only rows that deserve a word, joined for the footer; null means nothing to say.</summary>
    public static string? MenuAlertText(IReadOnlyList<UsageRow> rows)
    {
        // Null rows count as no rows, so the result is null.
        var hot = (rows is null ? Array.Empty<UsageRow>() : rows.Where(row => row.IsNearLimit || row.IsFull).ToArray());
        return hot.Length == 0 ? null : string.Join(" · ", hot.Select(HotText));
    }

    /// <summary>Quick menu headline: the rows near or at their limit when there are any, every row otherwise.</summary>
    public static string? MenuHeadline(IReadOnlyList<UsageRow> rows)
    {
        // Matches the placeholder value that Rows uses before the entitlement arrives, so changing
        // that text in Rows breaks this check. Null or empty rows also read as syncing, so this
        // never returns null.
        if (rows is null || rows.Count == 0 || rows.All(row => row.Value.Contains("正在同步", StringComparison.Ordinal)))
            return "用量正在同步";
        var hot = rows.Where(row => row.IsNearLimit || row.IsFull).ToArray();
        return hot.Length == 0
            ? string.Join(" · ", rows.Select(row => $"{ShortLabel(row)} {row.Value}"))
            : string.Join(" · ", hot.Select(HotText));
    }

    static string HotText(UsageRow row)
    {
        var label = ShortLabel(row);
        if (row.IsFull)
            return $"{label}已满";
        if (row.Fraction is not { } f)
            return $"{label}将满";
        // Capped at 99 so a near-limit row never shows 100% while IsFull is false. For example,
        // 0.997 rounds to 100 and is shown as 99%.
        return $"{label}已用 {Math.Min(99, Math.Round(f * 100)):0}%";
    }

    /// <summary>Compact menu rows: same numbers, quota before storage; empty until the entitlement arrives.</summary>
    public static IReadOnlyList<UsageRow> MenuRows(ClientEntitlement? entitlement, int knownAgents)
        => entitlement is null
            ? Array.Empty<UsageRow>()
            : new[]
            {
                new UsageRow("Agent 同事", entitlement.AgentCountText, null, AgentFraction(entitlement), UsageIcon.People),
                new UsageRow("用户额度", entitlement.QuotaSummary, null, QuotaFraction(entitlement), QuotaIcon(entitlement)),
                new UsageRow("存储空间", entitlement.StorageSummary, null, StorageFraction(entitlement), UsageIcon.Drive),
            };

    /// <summary>
    /// A missing cap, or a cap of zero or less, gives null, so the row has no bar and never alerts.
    /// 4 agents of 5 gives 0.8, which is near the limit.
    /// </summary>
    static double? AgentFraction(ClientEntitlement entitlement)
        => entitlement.MaxAgents is not { } max || max <= 0
            ? null
            : Math.Clamp((double)entitlement.AgentCount / max, 0, 1);

    /// <summary>
    /// A null quota means no limit and gets the Infinity icon. A zero quota is full once anything
    /// is spent. 8 of 10 gives 0.8.
    /// </summary>
    static double? QuotaFraction(ClientEntitlement entitlement)
        => entitlement.QuotaUsd is not { } quota
            ? null
            : quota <= 0
                ? entitlement.QuotaUsedUsd > 0 ? 1 : 0
                : Math.Clamp(entitlement.QuotaUsedUsd / quota, 0, 1);

    static UsageIcon QuotaIcon(ClientEntitlement entitlement)
        => entitlement.QuotaUsd is null ? UsageIcon.Infinity : UsageIcon.Dollar;

    /// <summary>
    /// The limit is in GB and usage in MB. For example, 1638.4 MB of 2 GB gives 1638.4 / 2048 =
    /// 0.8.
    /// </summary>
    static double? StorageFraction(ClientEntitlement entitlement)
        => entitlement.StorageGb is not { } gb || gb <= 0
            ? null
            : Math.Clamp(entitlement.StorageUsedMb / (gb * 1024d), 0, 1);
}
