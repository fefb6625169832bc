namespace EllaRa.Core.Update;

/// <summary>
/// The wire format of the update handoff: the exact arguments the running app
/// hands its installer helper, and the exact arguments the relaunched
/// instance reads back from it.
/// </summary>
public static class UpdateHandoff
{
    /// <summary>Inno Setup switches that are not defaults, one token each.</summary>
    public const string InstallerArguments = "/VERYSILENT /CURRENTUSER /NOCANCEL /NORESTART /SUPPRESSMSGBOXES";

    /// <summary>The flag that marks the relaunched instance as a post-install restart.</summary>
    public const string UpdatingFlag = "--updating";

    /// <summary>The flag that announces a completed install to the new instance.</summary>
    public const string UpdatedFlag = "--updated";

    /// <summary>Waits the helper until the installer process has exited.</summary>
    public const string WaitPidFlag = "--wait-pid";

    /// <summary>The executable the helper relaunches once the installer exits.</summary>
    public const string AppFlag = "--app";

    /// <summary>Optional: a live process the helper must not kill as an orphan.</summary>
    public const string ExceptPidFlag = "--except-pid";

    /// <summary>The name of the update folder under the user's temp folder.</summary>
    public const string TempFolderName = "EllaRa-Update";

    /// <summary>
    /// The handoff helper's full argument vector, to be appended after the
    /// installer path: <c>--updating &lt;version&gt; --wait-pid &lt;pid&gt;
    /// --app &lt;appExe&gt;</c>, plus <c>--except-pid &lt;pid&gt;</c> when
    /// <paramref name="exceptPid"/> is a real pid.
    /// </summary>
    public static string[] HelperArguments(string version, int installerPid, string appExe, int exceptPid = 0)
    {
        // A blank version or path would make Parse reject the relaunch and treat it as a plain
        // launch, so both are refused here instead.
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        ArgumentException.ThrowIfNullOrWhiteSpace(appExe);
        // Zero or a negative pid omits the pair entirely, and Parse reads its absence as 0, so the
        // value round-trips.
        return exceptPid > 0
            ? [ UpdatingFlag, version, WaitPidFlag, installerPid.ToString(), AppFlag, appExe, ExceptPidFlag, exceptPid.ToString() ]
            : [ UpdatingFlag, version, WaitPidFlag, installerPid.ToString(), AppFlag, appExe ];
    }

    /// <summary>
    /// Reads the post-install launch flags back out of a raw command line. Returns
    /// <c>null</c> unless every required pair is present and well formed, so that
    /// an ordinary launch, and a launch with a missing or mangled flag, both stay a
    /// plain launch. <c>--except-pid</c> is optional and reads as <c>0</c> when absent.
    /// </summary>
    public static UpdatingArgs? Parse(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        string? version = null, appExe = null;
        int? waitPid = null;
        var exceptPid = 0;
        // Stops one short of the end: a flag in the last slot has no value and is ignored. The
        // index steps by one, so a value spelled like a flag is also read as a flag. A repeated
        // flag keeps its last value.
        for (var i = 0; i + 1 < args.Count; i++)
            switch (args[i])
            {
                case UpdatingFlag:
                    version = args[i + 1];
                    break;
                // A non-numeric or non-positive pid leaves waitPid null, which fails the whole
                // parse.
                case WaitPidFlag when int.TryParse(args[i + 1], out var pid) && pid > 0:
                    waitPid = pid;
                    break;
                case AppFlag:
                    appExe = args[i + 1];
                    break;
                // Unlike --wait-pid, a malformed --except-pid stays 0 and does not fail the parse.
                case ExceptPidFlag when int.TryParse(args[i + 1], out var except) && except > 0:
                    exceptPid = except;
                    break;
            }
        // An empty version or app path counts as missing, as does an absent or invalid wait pid.
        return version is { Length: > 0 } && waitPid is { } wait && appExe is { Length: > 0 }
            ? new UpdatingArgs(version, wait, appExe, exceptPid)
            : null;
    }

    /// <summary>
    /// Where the installer for <paramref name="version"/> is staged, under the
    /// update folder in <paramref name="tempRoot"/>.
    /// </summary>
    public static string StageDirectory(string tempRoot, string version) =>
        Path.Combine(tempRoot, EllaRa.Core.Storage.AppPaths.Profile.UpdateTempFolder, "stage-" + version);

    /// <summary>Where downloaded installers are written.</summary>
    public static string DownloadDirectory(string tempRoot) =>
        Path.Combine(tempRoot, EllaRa.Core.Storage.AppPaths.Profile.UpdateTempFolder);
}

/// <summary>The post-install launch flags, typed. <c>Version</c> is the version being installed, <c>InstallerPid</c> is the installer process, <c>AppExe</c> is the executable to relaunch.</summary>
/// <param name="ExceptPid">A live process the helper must leave alone; <c>0</c> when none.</param>
public sealed record UpdatingArgs(string Version, int InstallerPid, string AppExe, int ExceptPid = 0);
