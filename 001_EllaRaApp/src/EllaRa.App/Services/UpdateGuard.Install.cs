/*
 * Install half of the update guard. User-triggered and idle installs both end in InstallAsync,
 * which checks the manifest again, stages a helper, hands the installer off and calls the quit
 * callback. On either path a missing installer file drops the version from the downloaded set and
 * resets the pending state to Available, so the next attempt downloads again. The _disposed and
 * _prompting flags block each entry after disposal or while an update card is open.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using EllaRa.Core.Storage;
using EllaRa.Core.Update;

namespace EllaRa.App.Services;

// 安装这一半：用户点「重启更新」，或者人离开够久时空闲安装。
public sealed partial class UpdateGuard
{
    /// <summary>
    /// 侧栏更新钮和设置页的「安装」：已经下好就复核一次清单后直接交给安装程序、本进程退出；
    /// 还没下好（后台下载失败改成点了再下、测试包）就弹更新卡，在卡里下载安装；正在后台下载时什么都不做。
    /// </summary>
    public async Task InstallPendingAsync(Window? owner)
    {
        // _pending is read once into a local, so the switch and the steps after each await work on
        // one snapshot even if SetPending runs meanwhile.
        if (_disposed || _prompting) return;
        var pending = _pending;
        switch (pending.Kind)
        {
            // The cases require a release, so a Ready or Available state without one, like any
            // other kind, falls through and does nothing.
            case PendingUpdateKind.Ready when pending.Release is not null:
                if (File.Exists(pending.InstallerPath))
                {
                    DiagnosticLog.Write("update", "用户点了重启更新 " + pending.Version);
                    await InstallAsync(pending).ConfigureAwait(true);
                    return;
                }
                // 安装包被清掉了：退回「点了再下」，在更新卡里重下。
                DiagnosticLog.Write("update", pending.Version + " 的安装包不见了，改在更新卡里重下");
                _downloaded.Remove(pending.Version);
                // The version is forgotten and the state reset before prompting, so the card
                // starts from Available and downloads afresh.
                SetPending(new PendingUpdate(PendingUpdateKind.Available, pending.Release, null));
                Prompt(pending.Release, owner);
                return;
            case PendingUpdateKind.Available when pending.Release is not null:
                Prompt(pending.Release, owner);
                return;
            case PendingUpdateKind.Downloading:
                DiagnosticLog.Write("update", pending.Version + " 还在后台下载，等下完再装");
                return;
        }
    }

    /// <summary>
    /// 每次定时器到点先试一次：下好的更新在人离开够久、偏好允许、应用不忙时直接装上。
    /// 装了返回 true（本进程随即退出），否则 false。
    /// </summary>
    private async Task<bool> TryInstallWhileAwayAsync()
    {
        // Test profiles never install while idle; with no IsBusy callback attached the app counts
        // as not busy.
        if (_disposed || _prompting || AppPaths.Profile.IsTest) return false;
        var pending = _pending;
        var busy = IsBusy?.Invoke() ?? false;
        // The policy weighs the pending state, the stored preference, the time since last input
        // and the busy flag; a no leaves the update for a later timer tick.
        if (!IdleInstallPolicy.ShouldInstall(pending, _prefs.LoadAutoInstallWhenIdle(), UserIdle.SinceLastInput(), busy))
            return false;
        if (!File.Exists(pending.InstallerPath))
        {
            _downloaded.Remove(pending.Version);
            SetPending(new PendingUpdate(PendingUpdateKind.Available, pending.Release, null));
            return false;
        }
        DiagnosticLog.Write("update", $"人离开了 {UserIdle.SinceLastInput().TotalMinutes:0} 分钟，空闲安装 {pending.Version}");
        return await InstallAsync(pending).ConfigureAwait(true);
    }

    // 装之前复核一次清单：有更新的版本就改下那个，不装手里这个旧的。
    private async Task<bool> InstallAsync(PendingUpdate pending)
    {
        var release = pending.Release!;
        // A newer release starts a background download and returns false, so the installer in hand
        // is never run.
        var newer = await FindNewerAsync(release).ConfigureAwait(true);
        if (newer is not null)
        {
            DiagnosticLog.Write("update", $"清单里已有更新的 {newer.Version}，先下它，不装 {release.Version}");
            BeginBackgroundDownload(newer);
            return false;
        }
        // Checked again after the await, since disposal can happen during the manifest check.
        if (_disposed) return false;
        string? helper = null;
        try { helper = await StageOnce(_cancel.Token).ConfigureAwait(true); }
        catch (OperationCanceledException) { return false; }
        try
        {
            await UpdateLauncher.HandoffAsync(pending.InstallerPath!, release.Version, helper).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            DiagnosticLog.Write("update", "启动安装程序失败：" + ex.Message);
            return false;
        }
        DiagnosticLog.Write("update", "安装 " + release.Version + "，本进程退出让路");
        // The skipped-version preference is cleared only after a successful handoff, and _quit
        // then ends the process; a failed handoff returns false and leaves the preference as it
        // was.
        _prefs.SaveSkippedVersion(null);
        _quit();
        return true;
    }
}
