/*
 * Immutable value-compared records for one moment of a voice call: its state, mute flag, timing
 * limits, transcript lines, tasks, notice, voice choices and end kind.
 */
using System;
using System.Collections.Generic;

namespace EllaRa.Core.Chat;

public sealed record CallTranscriptLine(string Role, string Text)
{
    /// <summary>
    /// Exact, case-sensitive comparison, so any role other than exactly "user" reads as not from
    /// the user.
    /// </summary>
    public bool IsUser => Role == "user";
}

public sealed record CallTask(string TaskId, CallTaskState State, string Request);

/// <summary>
/// 通话快照。
/// </summary>
public sealed record VoiceCallSnapshot(
    string CallId,
    string AgentId,
    VoiceCallState State,
    bool Muted,
    DateTimeOffset? LiveSince,
    long? MaxMs,
    IReadOnlyList<CallTranscriptLine> Transcript,
    IReadOnlyList<CallTask> Tasks,
    string? Notice = null,
    bool IsError = false,
    long? DurationMs = null,
    // 📞 通话音色与待切换音色（null = 未知）。
    string? Voice = null,
    string? PendingVoice = null,
    // 📞 通话结束类型。
    VoiceCallEndKind EndKind = VoiceCallEndKind.Unexpected);
