namespace EllaRa.Core.Chat;

/// <summary>
/// The grok receipt as the user reads it on a bubble: the verb ("搜了" / "看了 …Bcom"), an optional
/// reason ("为了查列 Y parasitics"), and the resource.
/// </summary>
public sealed record GrokReceipt(string RelayId, string EntryId, string Text,
    string Head, string? Reason, string Tone, string Detail, bool CanResend);
