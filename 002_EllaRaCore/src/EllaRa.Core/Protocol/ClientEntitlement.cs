namespace EllaRa.Core.Protocol;

/// <summary>
/// Client-side view of the account's entitlements (the platform is the source
/// of truth). Used to hide upload affordances and to explain quota failures —
/// not used for client-side authorization (the platform enforces that).
/// </summary>
public sealed record ClientEntitlement(
    int? MaxAgents,
    int AgentCount,
    bool CanCreateAgent,
    int? StorageGb,
    int StorageUsedMb,
    string StorageState,
    bool CanUpload,
    bool InteropEnabled,
    // The owner's platform model-usage budget (USD) and progress. Null =
    // uncapped; QuotaState is ok / low / exhausted. Legacy builds simply omit
    // these (default null) and read nothing.
    double? QuotaUsd = null,
    double QuotaUsedUsd = 0,
    string QuotaState = "ok")
{
    /// <summary>
    /// A null MaxAgents drops the denominator: 3 agents with a cap of 10 read "3/10 个 Agent", while
    /// uncapped reads "3 个 Agent".
    /// </summary>
    public string AgentSummary => MaxAgents is { } cap ? $"{AgentCount}/{cap} 个 Agent" : $"{AgentCount} 个 Agent";

    /// <summary>
    /// Me 页「已创建」区用的纯数量串（「3 位」）。刻意不带分母：创建上限是因人而异的
    /// 运维设置，会渲染成「已创建 3/10」——额度有限的警示，违背 Me 页的轻量化诉求。
    /// 上限仍走 <see cref="MaxAgents"/>，在创建处的引导里展示，不在此视图铺排。
    /// </summary>
    public string AgentCountText => $"{AgentCount} 位";

    /// <summary>「已用/额度」这种文本的存储汇总（「120MB / 5GB」）。</summary>
    public string StorageSummary
    {
        get
        {
            // One decimal below ten GB so small usage doesn't read as 0GB;
            // whole numbers once it reaches ten.
            var usedGb = StorageUsedMb / 1024.0;
            // For example, 512MB becomes 0.5GB and shows "0.5", and 20000MB (about 19.53GB) shows
            // "20". A value just under ten can still round up to "10.0".
            var usedText = usedGb >= 10 ? $"{usedGb:0}" : $"{usedGb:0.0}";
            // A null StorageGb means unlimited, so the quota side reads "不限" instead of a number.
            return StorageGb is { } quota ? $"{usedText}GB / {quota}GB" : $"{usedText}GB / 不限";
        }
    }

    /// <summary>Me 页「已创建 / 存储」行的详细文案（不做截断，宽度交给展示层）。</summary>
    public string AgentStorageHeadline => $"Agent {AgentCount}{(MaxAgents is { } cap ? $" / {cap}" : string.Empty)} · 存储 {StorageSummary}";

    /// <summary>剩余预算美元（额度未知 → null）。</summary>
    public double? RemainingQuotaUsd => QuotaUsd is { } cap ? Math.Max(0, cap - QuotaUsedUsd) : null;

    /// <summary>「剩余预算」行的本地化展示（对齐 Web 的 formatUsageCost 档位）。</summary>
    public string QuotaSummary => RemainingQuotaUsd switch
    {
        null => "∞ 美元",
        >= 100 => $"{RemainingQuotaUsd:0} 美元",
        >= 1 => $"{RemainingQuotaUsd:0.00} 美元",
        var remaining => $"{remaining:0.0000} 美元",
    };
}
