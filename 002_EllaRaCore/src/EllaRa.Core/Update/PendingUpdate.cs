using EllaRa.Core.App;

namespace EllaRa.Core.Update;

public sealed record PendingUpdate(
    PendingUpdateKind Kind,
    UpdateRelease? Release,
    string? InstallerPath)
{
    public static readonly PendingUpdate None = new(PendingUpdateKind.None, null, null);

    public string Version => Release?.Version ?? string.Empty;

    /// 0–1 while a package is downloading. Negative means "not known yet".
    public double Progress { get; init; } = -1;

    public bool HasProgress => Progress is >= 0 and <= 1;
}

/// <summary>
/// The footer entry copy is deliberately separate from the pill copy: the
/// footer is one short label with a state beside it, the pill names the whole
/// offer.
/// </summary>
public static class FooterUpdateCopy
{
    public const string Label = "更新";

    public static string Tooltip(PendingUpdate pending) => pending.Kind switch
    {
        PendingUpdateKind.Downloading => Downloading(pending.Progress),
        PendingUpdateKind.Ready or PendingUpdateKind.Available
            => "更新：有新版本 " + pending.Version + " 可用",
        _ => string.Empty,
    };

    public static string Downloading(double progress) =>
        progress is >= 0 and <= 1
            ? "正在下载更新… " + Math.Round(progress * 100) + "%"
            : "正在下载更新…";
}

/// <summary>
/// The words the update pill uses.
/// </summary>
public static class UpdatePillCopy
{
    public const string Installing = "正在安装更新…";

    public const string InstallingHint = "DOU 会在安装完成后自动重启";

    /// Shown when an update did not complete. It must never read as a success.
    public const string Failed = "更新没有完成，已重新打开原来的版本";

    /// The entry text, only for a ready or available update.
    public static string Text(PendingUpdate pending) => pending.Kind switch
    {
        PendingUpdateKind.Ready => ProductName(pending) + " " + pending.Version + " 已就绪",
        PendingUpdateKind.Available => ProductName(pending) + " " + pending.Version + " 可以更新",
        _ => string.Empty,
    };

    /// The release's own product name, falling back to the window name.
    public static string ProductName(PendingUpdate pending) =>
        pending.Release?.ProductName ?? Brand.WindowName;

    public static string Action(PendingUpdate pending) => pending.Kind switch
    {
        PendingUpdateKind.Ready => "重启更新",
        PendingUpdateKind.Available => "更新",
        _ => string.Empty,
    };

    /// "已更新到 X".
    public static string Updated(string version) => "已更新到 " + version;

    /// The transition copy shown while the updated build is opening.
    public static string Relaunching(string version) => "已更新到 " + version + "，正在打开…";
}

public enum PendingUpdateKind
{
    None,
    Downloading,
    Ready,
    Available,
}
