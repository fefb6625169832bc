namespace EllaRa.App.Services;

/// <summary>
/// 一次「检查更新」的结论：结论类别、给人看的一句话，以及涉及的新版本号（没有新版本时为 null）。
/// 托盘和设置页按 <see cref="Kind"/> 决定要不要再弹提示，<see cref="Message"/> 原样显示。
/// </summary>
public sealed record UpdateCheckOutcome(UpdateCheckKind Kind, string Message, string? Version);
