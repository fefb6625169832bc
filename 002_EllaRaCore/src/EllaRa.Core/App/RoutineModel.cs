using System.Text.Json.Nodes;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.App;

/// <summary>
/// One agent routine as shown to the user: a plain-language name, what it does, when it next
/// runs, and how the last run went.
/// </summary>
public sealed record AgentRoutine(
    string Id,
    string Name,
    string Prompt,
    string ScheduleText,
    bool Enabled,
    DateTimeOffset? NextRun,
    DateTimeOffset? LastRun,
    string? LastStatus,
    string? LastError,
    long? LastDurationMs,
    bool Running);

/// <summary>One recorded run of a routine.</summary>
public sealed record RoutineRun(
    string Status,
    DateTimeOffset? StartedAt,
    DateTimeOffset? FinishedAt,
    string? Error);

/// <summary>
/// Turns the bridge's JSON into plain models without throwing on a shape it has not seen.
/// </summary>
public static class RoutineParser
{
    public static IReadOnlyList<AgentRoutine> ParseList(JsonNode? node)
    {
        var result = new List<AgentRoutine>();
        // Anything other than an array yields an empty list, and non-object items are skipped
        // rather than failing the whole list.
        if (node is not JsonArray array) return result;
        foreach (var item in array.OfType<JsonObject>())
        {
            var id = Json.String(item["id"]);
            // Entries without a usable id are dropped. Empty names get a placeholder, so every row
            // has a label.
            if (string.IsNullOrWhiteSpace(id)) continue;
            result.Add(new AgentRoutine(
                id,
                Json.String(item["name"]) is { Length: > 0 } name ? name : "(未命名)",
                Json.String(item["prompt"]) ?? string.Empty,
                Json.String(item["schedule_text"]) ?? string.Empty,
                Json.Bool(item["enabled"]),
                Time(item["next_run_ms"]),
                Time(item["last_run_ms"]),
                Json.String(item["last_status"]),
                Json.String(item["last_error"]),
                Json.Long(item["last_duration_ms"]),
                Json.Bool(item["running"])));
        }
        return result;
    }

    public static IReadOnlyList<RoutineRun> ParseRuns(JsonNode? node)
    {
        var result = new List<RoutineRun>();
        if (node is not JsonArray array) return result;
        foreach (var item in array.OfType<JsonObject>())
        {
            result.Add(new RoutineRun(
                Json.String(item["status"]) ?? "unknown",
                Time(item["started_at_ms"]),
                Time(item["finished_at_ms"]),
                Json.String(item["error"])));
        }
        return result;
    }

    static DateTimeOffset? Time(JsonNode? node)
    {
        var ms = Json.Long(node);
        // Missing, zero or negative milliseconds all become null, so a zero timestamp is never
        // shown as a 1970 date.
        return ms is > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(ms.Value) : null;
    }
}

/// <summary>
/// User-facing copy for routines. Kept apart from panel markup so the words stay obvious and the time
/// arithmetic stays testable.
/// </summary>
public static class RoutineText
{
    /// <summary>
    /// Schedule wording: "每天 09:00 (Asia/Shanghai)". A routine without schedule text is shown
    /// with a generic label rather than left blank.
    /// </summary>
    public static string Subtitle(AgentRoutine routine)
    {
        // Paused is checked first, so a disabled routine never shows its schedule text.
        if (!routine.Enabled) return "已暂停";
        return string.IsNullOrWhiteSpace(routine.ScheduleText) ? "自定义时间" : routine.ScheduleText;
    }

    /// <summary>
    /// "上次 5 分钟前 · 成功" — null when no run has ever been recorded, so the caller omits it.
    /// </summary>
    public static string? LastRunLine(AgentRoutine routine, DateTimeOffset now)
    {
        if (routine.LastRun is not { } last) return null;
        var status = StatusLabel(routine.LastStatus);
        return status is null ? $"上次 {Ago(last, now)}" : $"上次 {Ago(last, now)} · {status}";
    }

    public static string? NextRunLine(AgentRoutine routine, DateTimeOffset now)
    {
        // A disabled routine gets no next-run line even if the bridge still reports a next run
        // time.
        if (!routine.Enabled || routine.NextRun is not { } next) return null;
        return $"下次 {When(next, now)}";
    }

    public static bool LastFailed(AgentRoutine routine) => routine.LastStatus == "error";

    /// <summary>
    /// Unrecognised statuses map to null. LastRunLine then omits the status part, and RunLine shows
    /// the raw value.
    /// </summary>
    public static string? StatusLabel(string? status) => status switch
    {
        "ok" => "成功",
        "error" => "失败",
        "running" => "正在运行",
        "skipped" => "跳过",
        "interrupted" => "被打断",
        "superseded" => "被新的一次顶掉",
        _ => null,
    };

    /// <summary>"今天 09:05 · 成功 · 用时 12 秒".</summary>
    public static string RunLine(RoutineRun run, DateTimeOffset now)
    {
        var parts = new List<string>();
        parts.Add(run.StartedAt is { } started ? When(started, now) : "时间不明");
        // A status with no label is shown as the raw bridge string, including the "unknown" that
        // ParseRuns fills in.
        parts.Add(StatusLabel(run.Status) ?? run.Status);
        // Duration is shown only when both ends are known and the end is later. Equal or reversed
        // times add no duration part.
        if (run.StartedAt is { } start && run.FinishedAt is { } end && end > start)
        {
            parts.Add($"用时 {Duration(end - start)}");
        }
        return string.Join(" · ", parts);
    }

    public static string? ErrorText(string? error)
    {
        if (string.IsNullOrWhiteSpace(error)) return null;
        // The operator-disable check runs before the timeout check, so a message containing both
        // reads as 运行中被关掉了.
        if (error.Contains("disabled by operator", StringComparison.OrdinalIgnoreCase)) return "运行中被关掉了";
        if (error.Contains("timed out", StringComparison.OrdinalIgnoreCase) || error.Contains("timeout", StringComparison.OrdinalIgnoreCase))
        {
            return "超时了";
        }
        // Keep error text bounded: this is shown inline in a row.
        var trimmed = error.Trim();
        return trimmed.Length <= 120 ? trimmed : trimmed[..120] + "…";
    }

    public static string When(DateTimeOffset at, DateTimeOffset now)
    {
        var local = at.ToLocalTime();
        var today = now.ToLocalTime().Date;
        // Days are counted between local calendar dates, not 24-hour spans, so 23:50 tonight to
        // 00:10 tomorrow counts as 1 (明天). Future dates 2 to 6 days ahead get a weekday name.
        // Anything two or more days back falls through to the month/day wording, and the time is
        // dropped once the year differs.
        int days = (local.Date - today).Days;
        var clock = local.ToString("HH:mm");
        return days switch
        {
            0 => $"今天 {clock}",
            1 => $"明天 {clock}",
            -1 => $"昨天 {clock}",
            > 1 and < 7 => $"{WeekdayName(local.DayOfWeek)} {clock}",
            _ when local.Year == today.Year => $"{local.Month}月{local.Day}日 {clock}",
            _ => $"{local.Year}年{local.Month}月{local.Day}日",
        };
    }

    public static string Ago(DateTimeOffset at, DateTimeOffset now)
    {
        var span = now - at;
        // A timestamp later than now gives a negative span, which also reads 刚刚.
        if (span < TimeSpan.FromMinutes(1)) return "刚刚";
        // Minutes and hours are truncated, so 59 min 59 s reads 59 分钟前. From 24 hours on, the
        // calendar wording of When takes over.
        if (span < TimeSpan.FromHours(1)) return $"{(int)span.TotalMinutes} 分钟前";
        if (span < TimeSpan.FromHours(24)) return $"{(int)span.TotalHours} 小时前";
        return When(at, now);
    }

    public static string Duration(TimeSpan span)
    {
        // The floor of 1 keeps a sub-second run from reading "0 秒": 400 ms shows as 1 秒.
        if (span < TimeSpan.FromMinutes(1)) return $"{Math.Max(1, (int)span.TotalSeconds)} 秒";
        if (span < TimeSpan.FromHours(1)) return $"{(int)span.TotalMinutes} 分钟";
        // Minutes is only the remainder past whole hours: 125 minutes gives "2 小时 5 分".
        return $"{(int)span.TotalHours} 小时 {span.Minutes} 分";
    }

    static string WeekdayName(DayOfWeek day) => day switch
    {
        DayOfWeek.Monday => "周一",
        DayOfWeek.Tuesday => "周二",
        DayOfWeek.Wednesday => "周三",
        DayOfWeek.Thursday => "周四",
        DayOfWeek.Friday => "周五",
        DayOfWeek.Saturday => "周六",
        _ => "周日",
    };
}

/// <summary>
/// Whether the routine section is expanded. The rule is "more than this many rows starts
/// collapsed" — a choice the person made is remembered separately from the derived default.
/// </summary>
public static class RoutineCollapse
{
    public const int ExpandThreshold = 3;

    /// <summary>
    /// With the threshold at 3, three rows start expanded and four start collapsed.
    /// </summary>
    public static bool DefaultExpanded(int count) => count <= ExpandThreshold;

    public static bool IsExpanded(bool? remembered, int count)
    {
        // With nothing to show the section has no content to collapse or expand.
        if (count <= 0) return true;
        // A choice the person made wins over the count-based default, in either direction.
        return remembered ?? DefaultExpanded(count);
    }

    /// <summary>"3 · 2 开启", or null when there is nothing worth a count.</summary>
    public static string? CountText(int total, int enabled)
        => total <= 0 ? null : $"{total} · {enabled} 开启";
}

/// <summary>Settings copy kept plain: technical key names stay out of the normal path.</summary>
public static class SettingsCopy
{
    public const string PrivacyTitle = "隐私与本机数据";

    public const string Privacy =
        "登录凭据用 Windows 数据保护（DPAPI）按当前 Windows 账号加密保存在本机。" +
        "对话缓存按账号加密隔离，草稿按账号隔离。退出后清除登录凭据与当前界面数据，" +
        "不删除云端历史。\n\n" +
        "通知可以在「设置 › 通知」里关掉消息内容，只显示助手名称和通用新消息提示。" +
        "文件只在你选择后读取和上传。";

    /// <summary>The feedback entry: a prefilled template the person sends to whoever supports them.</summary>
    public const string FeedbackTitle = "发送反馈";

    public const string SupportTitle = "支持与帮助";

    /// <summary>"能力市场" — the capability marketplace entry.</summary>
    public const string CapabilityMarketTitle = "能力市场";

    /// <summary>"协作记录" — the collaboration exchange log.</summary>
    public const string ExchangeLogTitle = "协作记录";

    public const string FeedbackCopied = "反馈模板已复制";
    public const string FeedbackCopiedBody = "已带上版本号。粘贴到发给管理员或支持同事的消息里，补上问题描述就可以发送。";

    /// <summary>The Settings group that holds person-to-person contact — how to reach a human rather than chat with one.</summary>
    public const string HelpGroupTitle = "帮助与反馈";

    public const string UsageHelpTitle = "使用帮助";

    /// <summary>Limits shown where someone attaches a file.</summary>
    public static string AttachmentLimit => "每个不超过 500 MB，一次最多 9 个";

    /// <summary>How to use the app — placement and gestures — without naming any key or internal mechanism.</summary>
    public static string UsageHelp =>
        "登录后自动加载本地缓存，并同步各助手的最新消息。历史较多时，上滑点击加载更早的消息。\n\n" +
        "输入框左侧加号可添加文件，也可以直接拖进来或粘贴；附件" + AttachmentLimit + "。\n\n" +
        "发送超时请先同步历史，确认是否送达后再重试，避免重复发送。";

    public static string FeedbackTemplate(string version) =>
        $"{Brand.WindowName} Windows {version}\n请描述问题、操作步骤及发生时间：";

    /// <summary>The update row's top line: the version it would install.</summary>
    public static string UpdateVersion(string version) => $"v{version}";

    /// <summary>Footnote under the About card: "EllaRa 0.3.500 (2)".
    /// A build that carries no build number omits it rather than showing "(0)".</summary>
    public static string AboutFooter(string version, int? build) =>
        build is > 0 ? $"{Brand.WindowName} {version} ({build})" : $"{Brand.WindowName} {version}";
}
