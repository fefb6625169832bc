using System;

namespace EllaRa.Core.Chat;

/// <summary>
/// What a send may do to the conversation, decided on Core so the
/// behaviour is pinned by tests.
/// 
/// A shared Feishu conversation keeps its history somewhere else, so
/// opening a new one must neither ask the gateway to forget it nor clear
/// the history that was pulled.
/// </summary>
public static class ChatSendPolicy
{
    /// <summary>
    /// Null, blank or any other value counts as a device-local conversation. Matching trims and
    /// ignores case, so " Feishu " is shared. All three rules below hinge on this one test.
    /// </summary>
    public static bool IsSharedFeishu(string? sync) =>
        string.Equals(sync?.Trim(), "feishu", StringComparison.OrdinalIgnoreCase);

    /// <summary>Ask the gateway to lose its conversation before opening
    /// a new one. Never for a shared one.</summary>
    public static bool ShouldForgetOnNewConversation(string? sync) => !IsSharedFeishu(sync);

    /// <summary>Clear the live conversation's forgotten ids when a local
    /// conversation becomes active. Only the device's own threads reset;
    /// pulling shared history must keep what was loaded.</summary>
    public static bool ShouldApplyForgotten(string? sync) => !IsSharedFeishu(sync);

    /// <summary>A shared thread is not empty the moment its id changes —
    /// it has history in the other app, and pulling is the only way here.</summary>
    public static bool ShouldPullHistoryAfterNewConversation(string? sync) => IsSharedFeishu(sync);
}
