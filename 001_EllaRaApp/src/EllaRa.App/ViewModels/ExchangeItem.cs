/*
 * Turns exchange entries into immutable timeline rows, seen from one agent. From builds an
 * ordinary hop row from the entry's headline and detail. Incident builds a row for an unfinished
 * collab, using init properties for its read state, both parties, trimmed texts and detail body.
 * Both use Stamp for the short time label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EllaRa.Core.Chat;

namespace EllaRa.App.ViewModels;

/// <summary>
/// One collab hop in the 记录 timeline, as a lane row.
/// </summary>
public sealed record ExchangeItem(string Id, string Headline, string Detail, string Time,
    string Origin, bool IsFailed, bool IsWaiting)
{
    /// <summary>未完成协作的异常条。</summary>
    public bool IsIncident { init; get; }
    /// <summary>异常条的已读 key（CollabIncidents.KeyOf）。</summary>
    public string IncidentKey { init; get; } = string.Empty;
    /// <summary>
    /// Set only by Incident: true when the incident key is missing from the caller's read set.
    /// </summary>
    public bool IsUnread { init; get; }
    /// <summary>异常详情的标题。</summary>
    public string DetailsTitle { init; get; } = string.Empty;

    /// <summary>双方 id 与显示名。</summary>
    public string FromAgentId { init; get; } = string.Empty;
    public string ToAgentId { init; get; } = string.Empty;
    public string FromName { init; get; } = string.Empty;
    public string ToName { init; get; } = string.Empty;
    /// <summary>请求原文与失败原因，已 Trim；为空时用占位文字。</summary>
    public string RequestText { init; get; } = string.Empty;
    public string ErrorText { init; get; } = string.Empty;
    /// <summary>完整格式的时间。</summary>
    public string StampFull { init; get; } = string.Empty;

    /// <summary>谁 → 谁 · 时间。</summary>
    public string PairLine => $"{FromName} → {ToName} · {StampFull}";

    /// <summary>
    /// Filled only by Incident; rows from From keep this and the other init properties empty.
    /// </summary>
    public string DetailsBody { init; get; } = string.Empty;

    /// <summary>
    /// An unconfirmed timeout counts as waiting, not failed. For example, State Failed with
    /// UnconfirmedTimeout set gives IsFailed false and IsWaiting true.
    /// </summary>
    public static ExchangeItem From(ExchangeEntry entry, string viewpointAgentId) =>
        new(entry.Id, AgentExchange.Headline(entry, viewpointAgentId), AgentExchange.Detail(entry),
            Stamp(entry.UpdatedAt), entry.ByAgent ? "Agent 自己发起" : "在客户端发起",
            entry.State == ExchangeState.Failed && !entry.UnconfirmedTimeout,
            entry.State == ExchangeState.Waiting || entry.UnconfirmedTimeout);

    public static ExchangeItem Incident(ExchangeEntry entry, string viewpointAgentId, IReadOnlySet<string> read)
    {
        // The row names the other side: if the viewpoint agent is the recipient, the sender is
        // shown, otherwise the recipient.
        var peer = string.Equals(entry.ToAgentId, viewpointAgentId, StringComparison.Ordinal)
            ? entry.DisplayFrom
            : entry.DisplayTo;
        var key = CollabIncidents.KeyOf(entry);
        var summary = CollabIncidents.Summary(entry);
        // Incident rows are always marked failed and never waiting, whatever the entry's state.
        return new ExchangeItem(entry.Id, peer, summary, Stamp(entry.UpdatedAt),
            entry.ByAgent ? "Agent 自己发起" : "在客户端发起", true, false)
        {
            IsIncident = true,
            IncidentKey = key,
            IsUnread = !read.Contains(key),
            DetailsTitle = summary,
            DetailsBody = CollabIncidents.Details(entry),
            FromAgentId = entry.FromAgentId,
            ToAgentId = entry.ToAgentId,
            FromName = entry.DisplayFrom,
            ToName = entry.DisplayTo,
            RequestText = entry.Text.Trim().Length > 0 ? entry.Text.Trim() : "（没有正文）",
            ErrorText = entry.Error.Trim().Length > 0 ? entry.Error.Trim() : "协作未完成",
            StampFull = ChatTime.Detailed(entry.UpdatedAt),
        };
    }

    /// <summary>Compact time, with the clock time appended when the compact form has none.</summary>
    private static string Stamp(DateTimeOffset value)
    {
        var compact = ChatTime.Compact(value);
        // A colon marks a form that already has a clock time; otherwise the local HH:mm is
        // appended after a space.
        return compact.Contains(':') ? compact : $"{compact} {value.ToLocalTime():HH:mm}";
    }
}
