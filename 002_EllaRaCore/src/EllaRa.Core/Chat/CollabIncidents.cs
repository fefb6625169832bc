/*
 * Turns exchange entries into a list of failed collaboration incidents for display. List keeps
 * failed incidents that are not unconfirmed timeouts, newest first. Unread filters that list by a
 * set of read keys built with KeyOf. Summary and Details render text with fallbacks for blank
 * fields.
 */
namespace EllaRa.Core.Chat;

public static class CollabIncidents
{
    public const string Feature = "collab_incidents_v1";
    public const string Title = "异常";
    public const string UnfinishedSuffix = "· 未完成";
    public const int ReadLimit = 500;

    /// <summary>
    /// Entries sharing a non-empty IncidentId share one read key; otherwise the entry's own Id is
    /// used.
    /// </summary>
    public static string KeyOf(ExchangeEntry entry) => entry.IncidentId.Length > 0 ? entry.IncidentId : entry.Id;

    public static string Summary(ExchangeEntry entry) =>
        entry.IncidentSummary.Trim().Length > 0 ? entry.IncidentSummary.Trim() : FallbackSummary(entry.DisplayTo, entry.Error);

    public static string FallbackSummary(string targetName, string error)
    {
        var to = targetName.Trim().Length > 0 ? targetName.Trim() : "同事";
        // A null error is treated as empty, so the substring checks never throw.
        var text = error ?? string.Empty;
        bool Any(params string[] needles) => needles.Any(needle => text.Contains(needle, StringComparison.OrdinalIgnoreCase));
        // Checks run in order and the first match wins, so an error mentioning both "timeout" and
        // "24小时" gets the 24-hour cause.
        var cause = Any("24 小时", "24小时") ? "对方超过 24 小时没有回复"
            : Any("超时", "timeout", "timed out") ? "对方长时间没有回复"
            : Any("半截") ? "对方停在半截进度，没有最终交付"
            : Any("投递失败", "send_failed", "没送到", "未送达") ? "消息没有送到对方"
            : Any("aborted", "中止", "取消") ? "对方那一轮被中止了"
            : Any("跳", "chain") ? "协作链转手次数太多，已停下"
            : "对方这次没有给出结果";
        return $"联系 {to} 没有完成：{cause}";
    }

    public static IReadOnlyList<ExchangeEntry> List(IReadOnlyList<ExchangeEntry> entries) =>
        entries.Where(entry => entry.Incident && entry.State == ExchangeState.Failed && !entry.UnconfirmedTimeout)
            .OrderByDescending(entry => entry.UpdatedAt).ThenBy(entry => entry.Id, StringComparer.Ordinal).ToList();

    public static IReadOnlyList<ExchangeEntry> Unread(IReadOnlyList<ExchangeEntry> entries, IReadOnlySet<string> read) =>
        List(entries).Where(entry => !read.Contains(KeyOf(entry))).ToList();

    public static string Details(ExchangeEntry entry)
    {
        var text = entry.Text.Trim().Length > 0 ? entry.Text.Trim() : "（没有正文）";
        var error = entry.Error.Trim().Length > 0 ? entry.Error.Trim() : "协作没有完成";
        return $"{entry.DisplayFrom} → {entry.DisplayTo}\n\n原文：\n{text}\n\n错误：\n{error}";
    }
}
