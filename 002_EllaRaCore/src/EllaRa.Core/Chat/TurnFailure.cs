/*
 * Keeps the failure state of chat turns inside a caller-owned, mutable message list. Describe
 * builds the reason text, and MarkFailed records a failed run: it marks unanswered user messages
 * Unprocessed and adds or reuses one System error row. Withdraw and WithdrawIfAnswered undo this
 * once the private IsAnswered predicate sees a visible reply. DropEchoes removes run-less
 * assistant copies of run-bound answers. CanRetry and SourcesOf decide what a retry resends, and
 * Encode/Decode persist TurnRetryState, with Retrying mapped back on read.
 */
using EllaRa.Core.Protocol;

namespace EllaRa.Core.Chat;

/// <summary>
/// 失败 turn 的规则（人工重试的可达谓词也在这里）。
/// 一个带 run 的错误把该 run 收口成一行「失败行」（System、IsError、TurnRetry=Failed），
/// 该 run 下没得到回答的用户消息记为 Unprocessed；之后只要这个 run 又有了可见回复，
/// 失败行就撤回。重试中（Retrying）是纯本机的临时态，落盘时按角色回到点击前的状态。
/// </summary>
public static class TurnFailure
{
    /// <summary>没有具体原因时的通用失败文案。</summary>
    public const string GenericText = "助手回复失败，请稍后重试";

    /// <summary>
    /// Texts that IsGenericText treats as carrying no specific cause. Matching ignores case, a
    /// leading warning sign and trailing '。' or '.'. Describe skips such a text in favour of the
    /// codes, and MarkFailed lets a later text overwrite it.
    /// </summary>
    static readonly string[] GenericTexts =
    [
        GenericText,
        "助手回复失败",
        "助手没有回复，请稍后重试",
        ChatNoise.RunFailedPlaceholder,
        "Agent failed before reply",
        "Agent failed before producing a reply",
    ];

    // 常见错误码 → 人话。
    static readonly Dictionary<string, string> CodeTexts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["backend_unavailable"] = "助手服务暂时不可用，请稍后重试",
        ["backend_timeout"] = "助手响应超时，请稍后重试",
        ["rate_limited"] = "请求太频繁，请稍后再试",
        ["timeout"] = "助手响应超时，请稍后重试",
        ["context_overflow"] = "对话太长，助手处理不了，请开始新对话后再试",
        ["context_length_exceeded"] = "对话太长，助手处理不了，请开始新对话后再试",
        ["model_unavailable"] = "当前模型暂时不可用，请换个模型或稍后重试",
        ["overloaded"] = "模型繁忙，请稍后重试",
        ["quota_exceeded"] = "额度已用完，请联系管理员",
        ["usage_limit"] = "用量已达上限，请稍后再试",
        ["permission_denied"] = "助手没有执行这一步的权限",
        ["aborted"] = "这一轮已被中止",
        ["cancelled"] = "这一轮已被取消",
    };

    /// <summary>
    /// 失败行上显示的原因：服务端给了可读的具体文案就用它；否则按错误码 /
    /// failure_code / stop_reason 翻成人话；协作转发的细节附在后面；都没有时用通用文案。
    /// </summary>
    public static string Describe(string? code, string? failureCode, string? stopReason,
        string? relayDetail, string? errorText)
    {
        // errorText wins only if it is non-empty, not generic, not a raw failure and not itself a
        // bare code key. Otherwise failureCode, code and stopReason are tried in that order, and
        // the first that maps in CodeTexts wins. Example: errorText "timeout" is a key, so it
        // falls through; failureCode null and code "rate_limited" give "请求太频繁，请稍后再试". Unknown
        // codes are skipped, and if none maps the result is GenericText.
        var text = errorText?.Trim();
        string cause;
        if (!string.IsNullOrEmpty(text) && !IsGenericText(text) && !ChatNoise.IsRawFailure(text)
            && !CodeTexts.ContainsKey(text))
            cause = text;
        else
            cause = new[] { failureCode, code, stopReason }
                .Select(value => value?.Trim())
                .Where(value => !string.IsNullOrEmpty(value))
                .Select(value => CodeTexts.GetValueOrDefault(value!))
                .FirstOrDefault(value => value is not null) ?? GenericText;
        // The relay detail is appended in full-width parentheses unless it is blank or already
        // appears verbatim inside the cause.
        var detail = relayDetail?.Trim();
        return string.IsNullOrEmpty(detail) || cause.Contains(detail, StringComparison.Ordinal)
            ? cause
            : $"{cause}（{detail}）";
    }

    /// <summary>不带具体原因的失败文案（通用提示或运行时的原始占位）。</summary>
    public static bool IsGenericText(string? text)
    {
        // Null or whitespace counts as not generic. MarkFailed checks blank text separately.
        var trimmed = text?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return false;
        // A leading warning sign plus variation selector is stripped before comparing.
        if (trimmed.StartsWith("⚠\uFE0F", StringComparison.Ordinal)) trimmed = trimmed["⚠\uFE0F".Length..].Trim();
        // Both sides drop trailing '。' and '.', so "助手回复失败。" matches "助手回复失败".
        return GenericTexts.Any(generic => string.Equals(trimmed.TrimEnd('。', '.'), generic.TrimEnd('。', '.'),
            StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 把一个 run 记为失败：该 run 下还没回答的用户消息标 Unprocessed；
    /// 已有该 run 的失败行就把原因换成更具体的，否则把那条让位给它的无 run 通用错误行
    /// 升格为本 run 的失败行，再没有就新添一行。
    /// </summary>
    public static void MarkFailed(List<ChatMessage> messages, string? runId, string text, DateTimeOffset at)
    {
        // Failures without a run id are not tracked by this method at all.
        if (string.IsNullOrEmpty(runId)) return;
        // User messages are marked only when the run has no visible answer. Cancelled users and
        // users already in another retry state are left as they are.
        var answered = IsAnswered(messages, runId);
        if (!answered)
            foreach (var user in messages.Where(m => m.Role == MessageRole.User && m.RunId == runId
                         && m.TurnRetry == TurnRetryState.None && !m.IsCancelled))
                user.TurnRetry = TurnRetryState.Unprocessed;

        // IsFailureRow accepts any non-None state, so a row the user already retried also blocks a
        // second row. Its text is replaced only when it is generic or blank, which keeps an
        // earlier specific cause.
        var existing = messages.FindLast(m => IsFailureRow(m) && m.RunId == runId);
        if (existing is not null)
        {
            if (IsGenericText(existing.Text) || existing.Text.Trim().Length == 0) existing.Text = text;
            existing.IsError = true;
            return;
        }

        // 同一原因被更具体的并发错误抢先时，那条无 run 的通用错误行由这里接手。
        var cited = messages.FindLastIndex(m => m.Role == MessageRole.System && m.IsError
            && string.IsNullOrEmpty(m.RunId) && m.TurnRetry == TurnRetryState.None
            && (IsGenericText(m.Text) || string.Equals(m.Text.Trim(), text, StringComparison.Ordinal)));
        if (cited >= 0)
        {
            var row = messages[cited];
            row.RunId = runId;
            row.Text = text;
            row.TurnRetry = TurnRetryState.Failed;
            // The adopted row is pushed forward to the run's latest timestamp so it sorts after
            // the run's messages.
            row.Timestamp = Max(row.Timestamp, LastOfRun(messages, runId));
            return;
        }

        // The new row is placed at least 1 ms after the run's latest message so it sorts after it.
        // If the run has no messages, LastOfRun is MinValue and `at` wins.
        messages.Add(new ChatMessage
        {
            Id = "f-" + Guid.NewGuid().ToString("D"),
            Role = MessageRole.System,
            Text = text,
            Timestamp = Max(at, LastOfRun(messages, runId) + TimeSpan.FromMilliseconds(1)),
            IsError = true,
            RunId = runId,
            TurnRetry = TurnRetryState.Failed,
        });
    }

    /// <summary>
    /// 这个 run 又有了可见回复：撤回它的失败行（用户已点了重试的不动）。
    /// <paramref name="reopened"/> 为真（由终态帧授权的续跑）时，该 run 的用户消息也不再算未处理。
    /// </summary>
    public static void Withdraw(List<ChatMessage> messages, string? runId, bool reopened)
    {
        if (string.IsNullOrEmpty(runId)) return;
        // Only rows still in Failed are removed. Rows in Retrying or Retried stay, because the
        // user already acted on them.
        messages.RemoveAll(m => IsFailureRow(m) && m.RunId == runId && m.TurnRetry == TurnRetryState.Failed);
        // Without reopened, user messages stay Unprocessed and remain retryable.
        if (!reopened) return;
        foreach (var user in messages.Where(m => m.Role == MessageRole.User && m.RunId == runId
                     && m.TurnRetry == TurnRetryState.Unprocessed))
            user.TurnRetry = TurnRetryState.None;
    }

    /// <summary>历史同步之后：回复已经落盘的 run，撤回它的失败行和未处理标记。</summary>
    public static void WithdrawIfAnswered(List<ChatMessage> messages)
    {
        // Collects the distinct runs that have a Failed row or an Unprocessed user, then keeps
        // those now answered. ToList is required: Withdraw calls RemoveAll on the same list, which
        // would break the lazy enumeration.
        var runs = messages
            .Where(m => m.RunId is { Length: > 0 }
                && (IsFailureRow(m) && m.TurnRetry == TurnRetryState.Failed
                    || m.Role == MessageRole.User && m.TurnRetry == TurnRetryState.Unprocessed))
            .Select(m => m.RunId!)
            .Distinct(StringComparer.Ordinal)
            .Where(runId => IsAnswered(messages, runId))
            .ToList();
        foreach (var runId in runs) Withdraw(messages, runId, reopened: true);
    }

    /// <summary>
    /// 去掉超时 turn 的回声：一条没有 run id 的助手行，若与某条带 run 的助手回复逐字相同，
    /// 就是同一个回答以自己的 id 又落了一次。带 run 的副本、用户行和本机自己发出的行都保留。
    /// </summary>
    public static void DropEchoes(List<ChatMessage> messages)
    {
        // Maps each finished, run-bound assistant reply's sanitized, trimmed text to its
        // timestamps. Empty texts are dropped so blank rows never count as echoes.
        var answers = messages
            .Where(m => m.Role == MessageRole.Assistant && m.RunId is { Length: > 0 } && !m.IsStreaming)
            .Select(m => (Text: Comparable(m.Text), m.Timestamp))
            .Where(answer => answer.Text.Length > 0)
            .ToLookup(answer => answer.Text, answer => answer.Timestamp, StringComparer.Ordinal);
        // A copy is removed only if all of these hold: it is run-less, has no idempotency key, is
        // not streaming, has Normal style and has no attachments. It must also lie within
        // EchoWindow on either side of a matching answer. A text absent from the lookup yields an
        // empty sequence, so such a row stays. Example: answer at 10:00, copy at 10:07 is removed,
        // copy at 10:15 is kept.
        if (answers.Count == 0) return;
        // 只认紧挨着那次回答的副本：隔得远的同样一句话（「好的」）是另一轮的正常回复。
        messages.RemoveAll(m => m.Role == MessageRole.Assistant
            && string.IsNullOrEmpty(m.RunId)
            && string.IsNullOrEmpty(m.IdempotencyKey)
            && !m.IsStreaming
            && m.Style == ChatMessageStyle.Normal
            && m.Attachments is not { Count: > 0 }
            && answers[Comparable(m.Text)].Any(at => (m.Timestamp - at).Duration() <= EchoWindow));
    }

    /// <summary>回声副本与带 run 的原回答之间允许的最大时间差。</summary>
    public static readonly TimeSpan EchoWindow = TimeSpan.FromMinutes(10);

    /// <summary>这一行现在能不能点重试：失败行处于 Failed，或用户消息处于 Unprocessed 且没被撤回。</summary>
    public static bool CanRetry(ChatMessage message) => message.TurnRetry switch
    {
        TurnRetryState.Failed => message.Role == MessageRole.System,
        TurnRetryState.Unprocessed => message.Role == MessageRole.User && !message.IsCancelled,
        _ => false,
    };

    /// <summary>
    /// 重试要按新 turn 重发的用户消息（按时间先后）：点的是用户行就是它自己；
    /// 点的是失败行则取该 run 下的用户消息，没有 run 归属时取失败行之前、上一条回复之后的那几条。
    /// </summary>
    public static List<ChatMessage> SourcesOf(List<ChatMessage> messages, ChatMessage target)
    {
        // A clicked user row resends only itself, whatever the rest of its run holds.
        if (target.Role == MessageRole.User) return [target];
        var ordered = ChatTranscript.Chronological(messages);
        if (target.RunId is { Length: > 0 } runId)
        {
            // Takes the run's user messages that are not cancelled and are in None or Unprocessed.
            // Retried and Resend messages are excluded so they are not sent twice.
            var ofRun = ordered.Where(m => m.Role == MessageRole.User && m.RunId == runId && !m.IsCancelled
                && m.TurnRetry is TurnRetryState.None or TurnRetryState.Unprocessed).ToList();
            // An empty result falls through to the position-based walk below.
            if (ofRun.Count > 0) return ofRun;
        }
        // If the target is not in the list, the walk starts from the end of the transcript.
        var at = ordered.IndexOf(target);
        if (at < 0) at = ordered.Count;
        var sources = new List<ChatMessage>();
        // Walks backwards and stops at a visible, finished, non-error assistant reply or at a
        // session start. Insert(0) keeps chronological order. Example: [U1, A, U2, U3, F] gives
        // [U2, U3].
        for (var i = at - 1; i >= 0; i--)
        {
            var message = ordered[i];
            if (message.Role == MessageRole.Assistant && !message.IsError && !message.IsStreaming
                && ChatNoise.Sanitized(message.Text).Length > 0) break;
            if (message.Style == ChatMessageStyle.SessionStart) break;
            if (message.Role == MessageRole.User && !message.IsCancelled
                && message.TurnRetry is TurnRetryState.None or TurnRetryState.Unprocessed)
                sources.Insert(0, message);
        }
        return sources;
    }

    /// <summary>落盘用的字符串；None 不写。重试中按「retrying」存，读回时按角色回到点击前的状态。</summary>
    public static string? Encode(TurnRetryState state) => state switch
    {
        TurnRetryState.Failed => "failed",
        TurnRetryState.Unprocessed => "unprocessed",
        TurnRetryState.Retrying => "retrying",
        TurnRetryState.Retried => "retried",
        TurnRetryState.Resend => "resend",
        _ => null,
    };

    /// <summary>读回落盘值；「retrying」不会跨进程存活：失败行回到 Failed，用户行回到 Unprocessed。</summary>
    public static TurnRetryState Decode(string? value, string? role)
    {
        // The role decides which stored states are valid for the row.
        var system = MessageRoles.Parse(role) == MessageRole.System;
        // States that do not fit the role collapse to None: "failed" on a user row, and
        // "unprocessed" or "resend" on a System row. "retried" is kept for both roles, and null or
        // unknown values give None.
        return value?.Trim().ToLowerInvariant() switch
        {
            "failed" => system ? TurnRetryState.Failed : TurnRetryState.None,
            "unprocessed" => system ? TurnRetryState.None : TurnRetryState.Unprocessed,
            "retrying" => system ? TurnRetryState.Failed : TurnRetryState.Unprocessed,
            "retried" => TurnRetryState.Retried,
            "resend" => system ? TurnRetryState.None : TurnRetryState.Resend,
            _ => TurnRetryState.None,
        };
    }

    /// <summary>
    /// Counts System rows in any retry state, not just Failed.
    /// </summary>
    static bool IsFailureRow(ChatMessage message) =>
        message.Role == MessageRole.System && message.TurnRetry != TurnRetryState.None;

    // 该 run 有一条看得见、没出错的助手回复。
    static bool IsAnswered(List<ChatMessage> messages, string runId) =>
        messages.Any(m => m.Role == MessageRole.Assistant && m.RunId == runId && !m.IsError
            && (m.Attachments is { Count: > 0 } || ChatNoise.Sanitized(m.Text).Length > 0)
            && !ChatNoise.IsRunFailedPlaceholder(m.Text));

    /// <summary>
    /// Returns MinValue when no message belongs to the run. Callers rely on this in Max.
    /// </summary>
    static DateTimeOffset LastOfRun(List<ChatMessage> messages, string runId)
    {
        var last = DateTimeOffset.MinValue;
        foreach (var message in messages)
            if (message.RunId == runId && message.Timestamp > last) last = message.Timestamp;
        return last == DateTimeOffset.MinValue ? DateTimeOffset.MinValue : last;
    }

    static DateTimeOffset Max(DateTimeOffset left, DateTimeOffset right) => left >= right ? left : right;

    /// <summary>
    /// The same normalisation is used for lookup keys and for candidates, so both compare alike.
    /// </summary>
    static string Comparable(string text) => ChatNoise.Sanitized(text).Trim();
}
