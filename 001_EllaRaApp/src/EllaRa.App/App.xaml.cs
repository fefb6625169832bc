/*
 * Starts and runs the whole desktop client. OnStartup first handles the early exits: smoke-test
 * arguments, an incomplete install, an updater handoff, and a second instance that forwards its
 * deep link and quits. It then builds preferences, theme, tray, credential storage, local-tools
 * consent and sandbox, the client session, the notice poller and the avatar cache, and finally
 * either restores a saved session or shows the login window. Collaborators report back through
 * events that are mostly marshalled onto the WPF dispatcher, and they read fields such as
 * _session, _main, _model and _update through lambdas, so they always see the current main window
 * and model. OpenMain builds a new model and main window after each sign-in; CloseMain and the
 * sign-out paths tear them down and loop back to LoginOrExitAsync, which ends the process if login
 * is abandoned. The UseTest* helpers and the probe act only in the test profile, driven by
 * environment variables and marker files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EllaRa.App.Services;
using EllaRa.App.ViewModels;
using EllaRa.App.Views;
using EllaRa.Core.App;
using EllaRa.Core.Capabilities;
using EllaRa.Core.Chat;
using EllaRa.Core.LocalHost;
using EllaRa.Core.Media;
using EllaRa.Core.Net;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;
using EllaRa.Core.Update;
using EllaRa.Platform.Windows;
using EllaRa.Core.Ui;

namespace EllaRa.App;

public partial class App : Application
{
    // Lazy 不会在普通启动时碰到环境变量；非测试镜像永远得到 null。
    private static readonly Lazy<TestOfflineSwitch?> s_testOffline = new(() =>
    {
        // The test-profile check comes before any environment read, so other profiles get null
        // without looking at the variable; a null from FromEnvironment also ends here without
        // logging.
        var sw = AppPaths.Profile.IsTest
            ? TestOfflineSwitch.FromEnvironment(Environment.GetEnvironmentVariable) : null;
        if (sw is null) return null;
        DiagnosticLog.Write("test-offline", $"测试断网开关生效：{Environment.GetEnvironmentVariable("ELLARA_TEST_OFFLINE_FILE")} 存在时当作没网");
        return sw;
    });

    /// <summary>
    /// Read once by OnStartup for the WebSocket factory and once by CreateAttachments for the
    /// upload client, so both share the same switch instance and go offline together.
    /// </summary>
    private static TestOfflineSwitch? TestOffline => s_testOffline.Value;

    /// <summary>
    /// Static because DetectFlavor is static and runs from the constructor, before OnStartup exists
    /// to react; a non-null value makes OnStartup show a warning and exit with code 3.
    /// </summary>
    private static string? _brokenFlavor;
    private SingleInstanceGuard? _guard;
    private TrayPresence? _tray;
    /// <summary>
    /// Assigned only on the normal OnStartup path; code that uses it without a null check assumes
    /// that path ran.
    /// </summary>
    private ClientSession _session = null!;
    private AuthClient? _auth;
    /// <summary>
    /// Set through the out/ref argument of the protector factory; true means credentials stay in
    /// process memory only, and the login window shows a notice about it.
    /// </summary>
    private bool _storageSessionOnly;
    private HttpClient? _http;
    private HttpClient? _avatarHttp;
    private ClientNoticePoller? _notices;
    private ClientNoticeCard? _noticeDialog;
    /// <summary>
    /// Built in the constructor with a predicate that is true while the main window's onboarding is
    /// open.
    /// </summary>
    private readonly ClientNoticeShowGate _noticeGate;
    private MainWindow? _main;
    private LocalConsentGate? _consent;
    private LocalHostService? _localHost;
    private UpdateGuard? _update;
    /// <summary>
    /// Set on system resume and cleared by the next Ready phase handler, so one resume leads to
    /// exactly one CheckOnReturn instead of the usual CheckIfStale.
    /// </summary>
    private volatile bool _updateCatchUpOnReady;
    private Appearance? _appearance;
    private AgentProfileStore? _profiles;
    private MainViewModel? _model;
    private UiPreferences? _prefs;
    private MessageAlerts? _alerts;
    private AvatarCache? _avatars;
    private DispatcherTimer? _handsTimer;
    /// <summary>
    /// True only for a launch with --updated outside the test profile; OpenMain consumes it once to
    /// show the updated notice.
    /// </summary>
    private bool _updatedArrival;
    /// <summary>
    /// Holds a link until both the main window and the model exist; DispatchDeepLink clears it
    /// before acting, so each link is opened at most once.
    /// </summary>
    private string? _pendingDeepLink;
    /// <summary>
    /// Starts as an in-memory preference with OptedOut false, so ComputerAuthStatus has something
    /// to read before OnStartup swaps in the registry-backed one.
    /// </summary>
    private ILocalFullAccessPreference _fullAccess = new InMemoryFullAccessPreference { OptedOut = false };
    /// <summary>
    /// Starts at MinValue, so the first blocked call always produces a tray notice.
    /// </summary>
    private DateTimeOffset _lastBlockedNotice = DateTimeOffset.MinValue;
    /// <summary>
    /// While the current time is before this value the tray shows the assistant-using-the-computer
    /// status; NoteRemote pushes it 60 seconds ahead.
    /// </summary>
    private DateTimeOffset _remoteHandsUntil = DateTimeOffset.MinValue;
    /// <summary>
    /// Last remote-action toast time per agent id, compared case-insensitively, fed into
    /// RemoteLocalAlertPolicy to space out toasts for each agent.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastRemoteToast = new(StringComparer.OrdinalIgnoreCase);

    public App()
    {
        // The lambda reads _main when called, so before any main window exists it returns false
        // and never holds notices back.
        _noticeGate = new ClientNoticeShowGate(() => _main?.IsOnboardingOpen ?? false);
        // Assembly metadata decides the test profile: when the key is present its value names the
        // test image, otherwise the install directory decides the flavor.
        var ta = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
            .SingleOrDefault(a => a.Key == "EllaRa.TestProfile");
        // Must run before anything reads AppPaths.Profile, including the lazy offline switch and
        // every IsTest check later in startup.
        AppPaths.Initialize(ta is null ? DetectFlavor() : AppProfile.Test(ta.Value ?? ""));
        // 测试镜像的端点只给测试镜像用，绝不接受外来环境变量改写。
        var te = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
            .SingleOrDefault(a => a.Key == "EllaRa.TestEndpoint");
        // The canary endpoint is used only when both metadata keys are present, the test profile
        // and TestEndpoint equal to "canary"; no environment variable can switch it.
        if (ta is not null && te?.Value == "canary") EllaRa.Core.Protocol.EllaRaApi.UseCanary();
    }

    /// <summary>
    /// Returns the flavor read from the install directory; on a read, IO or access error it records
    /// the message and falls back to Preview, so construction never throws for these cases.
    /// </summary>
    private static AppProfile DetectFlavor()
    {
        // 安装目录残缺时配置读不出来：记下原因，先按预发布继续，启动时再提示重新安装。
        try { return AppFlavor.Detect(AppContext.BaseDirectory); }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            _brokenFlavor = ex.Message;
            return AppProfile.Preview;
        }
    }

    /// <summary>
    /// Startup runs in a fixed order: early exits that must not touch shared state, then the
    /// single-instance check, then logging and exception hooks, then services and windows. Later
    /// steps rely on fields set by earlier ones.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Smoke runs exit with the code their runner returns, before any guard, data directory or
        // tray exists.
        if (e.Args.Contains("--smoke-xaml"))
        {
            Shutdown(XamlSmoke.Run(Resources));
            return;
        }
        if (e.Args.Contains("--smoke-exec"))
        {
            Shutdown(ExecSmoke.Run());
            return;
        }

        // 配置不完整属于安装包损坏，必须在单实例、数据目录或界面初始化之前拒绝。
        if (_brokenFlavor is not null)
        {
            MessageBox.Show(
                $"DOU 预发布 的安装文件不完整（{_brokenFlavor}），请重新安装 DOU 预发布。",
                "DOU 预发布", MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown(3);
            return;
        }

        // Applied before any window is created, including the handoff and login windows.
        if (AppPaths.Profile.IsPreview) PreviewShell.Apply();

        // 上一版随安装器下载并带转场参数启动：只展示装包进度，等安装程序完成。
        if (!AppPaths.Profile.IsTest
            && UpdateHandoff.Parse(e.Args) is { } transition)
        {
            // The version is taken as three parts, for example 1.2.3, with "0.1.0" when the
            // assembly has no version.
            AppIdentity.Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.1.0";
            DiagnosticLog.Write("update", $"过渡卡启动：更新到 {transition.Version}，等安装程序 {transition.InstallerPid}");
            _prefs = new UiPreferences();
            _appearance = new Appearance(Resources, _prefs);
            // The handoff window becomes the application's MainWindow, and returning here skips
            // the single-instance guard, the session and the tray entirely.
            var handoffWindow = new UpdatingWindow(transition, true);
            MainWindow = handoffWindow;
            handoffWindow.Show();
            return;
        }
        // 重启装进来的那一次。只认参数
        _updatedArrival = !AppPaths.Profile.IsTest && e.Args.Contains("--updated");
        var deepLink = DeepLink.FromArgs(e.Args);
        // The instance name comes from the profile, so test, preview and release images each get
        // their own guard.
        _guard = SingleInstanceGuard.Acquire(AppPaths.Profile.InstanceName, AppPaths.Profile.IsTest);
        if (!_guard.IsFirst)
        {
            // A second instance cannot open the link itself, so it writes it to the shared data
            // directory for the first instance to Take. A write failure is only logged; the
            // wake-up signal is still sent.
            if (deepLink is not null)
            {
                try { DeepLinkHandoff.Write(AppPaths.Default, deepLink); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    DiagnosticLog.Write("deeplink", $"转交链接失败：{ex.Message}");
                }
            }
            _guard.SignalExisting();
            Shutdown();
            return;
        }
        // The first instance keeps its own link until OpenMain calls DispatchDeepLink.
        _pendingDeepLink = deepLink;
        // 第二个进程唤醒时：把窗口提到前台，再取它转交过来的链接
        _guard.ListenForActivation(() => Dispatcher.InvokeAsync(() =>
        {
            ShowMain();
            var link = DeepLinkHandoff.Take(AppPaths.Default);
            if (link is not null)
            {
                _pendingDeepLink = link;
                DispatchDeepLink();
            }
        }));
        // A quit request from another process runs the same ExitApp path as the tray's Exit,
        // flushing drafts and the session.
        _guard.ListenForQuitRequest(() => Dispatcher.InvokeAsync(ExitApp));
        // Logoff or shutdown also goes through ExitApp, so drafts and the session are flushed.
        SessionEnding += (_, _) => ExitApp();
        AppIdentity.Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.1.0";
        DiagnosticLog.Write("app", $"启动 v{AppIdentity.Version}，参数 {string.Join(' ', e.Args)}");
        // 0.4.13 起开机启动开关撤掉了。以前勾过、现在还赖着的登记项：升上新版后自动注销。
        // 测试和预发布镜像从不写这个登记项。
        if (!AppPaths.Profile.IsTest && !AppPaths.Profile.IsPreview
            && StartupSwitch.Retire())
            DiagnosticLog.Write("app", "已注销历史遗留的开机启动项（0.4.13 起不再提供该开关）");
        // 更新器暂存目录清理：移到后台 Task，绝不阻塞 UI 线程
        if (!AppPaths.Profile.IsTest) _ = Task.Run(UpdateLauncher.CleanStaleTemp);

        // 诊断日志（socket/UI 致命异常）
        SocketTrace.Sink = line => DiagnosticLog.Write("socket", line);
        // UI-thread exceptions are logged, shown and marked handled, so the app keeps running;
        // background and unobserved task exceptions are only logged.
        DispatcherUnhandledException += (_, args) =>
        {
            DiagnosticLog.Fault("ui", args.Exception);
            MessageBox.Show($"出了点问题：{args.Exception.Message}", Brand.WindowName, MessageBoxButton.OK, MessageBoxImage.Warning);
            args.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex) DiagnosticLog.Fault("background", ex);
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            DiagnosticLog.Fault("task", args.Exception);
            // Marking the exception observed stops an unobserved task fault from being escalated
            // further.
            args.SetObserved();
        };
        _prefs = new UiPreferences();
        // The saved downloads folder is applied before any attachment can be fetched.
        DownloadsFolder.Custom = _prefs.SaveFolder;
        _appearance = new Appearance(Resources, _prefs);
        // Runs after Appearance is built, so a test theme overrides the saved preference for this
        // run.
        UseTestTheme(_appearance);
        // 按窗口粉刷标题栏，而不是只管主窗口
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                // Registered as a class handler, so it runs for every window's Loaded event:
                // login, settings, update and computer windows as well as the main one.
                if (sender is Window w)
                {
                    // 测试镜像的窗口标题只补一次镜像名
                    if (AppPaths.Profile.IsTest && !w.Title.Contains(AppPaths.Profile.DisplayName, StringComparison.Ordinal)) w.Title += " — " + AppPaths.Profile.DisplayName;
                    // Runs on every Loaded, so a window reloaded after the theme changed is
                    // repainted too.
                    WindowCaption.Apply(w);
                }
            }));
        // 主题一换全窗都跟着换
        _appearance.Changed += WindowCaption.ApplyToAll;

        // One profile store for the process; it is passed to each MainViewModel that OpenMain
        // creates.
        _profiles = new AgentProfileStore();
        _tray = new TrayPresence(AppPaths.Profile.DisplayName);
        // 左键 = 打开会话界面：唤到前台，不是藏到后台
        _tray.OpenRequested += ShowMain;
        // Tray Exit runs ExitApp directly, not through the dispatcher, unlike the settings, update
        // and sign-out actions below.
        _tray.ExitRequested += ExitApp;
        _tray.SettingsRequested += () => Dispatcher.InvokeAsync(() => ShowSettings(null));
        _tray.UpdateCheckRequested += () => Dispatcher.InvokeAsync(CheckForUpdates);
        _tray.SignOutRequested += () => Dispatcher.InvokeAsync(() =>
        {
            // 是退出账号，不是退出程序：先问，人已经在窗口前了就问那扇窗口
            var owner = _main is { IsVisible: true } ? _main : null;
            if (!MessageDialog.Confirm(owner, "退出当前账号？", "清除这台设备上的登录凭据，不影响服务器上的对话。",
                    "退出登录", "取消", true)) return;
            _ = SignOutAsync("用户主动退出");
        });
        // MessageAlerts reads the window and model through these lambdas each time, so the same
        // instance works across repeated sign-ins that replace _main and _model.
        _alerts = new MessageAlerts(_tray, _prefs, null)
        {
            IsForeground = () => _main is { IsVisible: true, WindowState: not WindowState.Minimized } && _main.IsActive,
            ViewingAgentId = () =>
            {
                // Returns null when the main window is hidden or an archive is being viewed.
                // Otherwise it returns the group's row id when a group is selected, else the
                // selected agent's id.
                if (_main is { IsVisible: true } && _model?.IsViewingArchive == false)
                {
                    var g = _model?.SelectedGroup;
                    if (g is null) return _model?.SelectedAgent?.Id;
                    return GroupChat.RowId(g.Id);
                }
                return null;
            },
            Reveal = agentId => Dispatcher.InvokeAsync(() => { ShowMain(); _model?.RevealAgent(agentId); }),
        };
        // A clicked tray message brings the window forward and then reveals the agent id carried
        // with that message.
        _tray.MessageClicked += agentId => Dispatcher.InvokeAsync(() => { ShowMain(); _model?.RevealAgent(agentId); });
        // 加密：用这台电脑当前用户的保护范围（DPAPI）保存凭据；
        // 加密不可用就只留在本次进程内存里，关掉软件就没了，不写成明文。
        ISecretProtector protector = AppPaths.Profile.IsTest
                   && Environment.GetEnvironmentVariable("ELLARA_TEST_STORAGE_UNAVAILABLE") == "1"
            ? SecretProtectors.OrSessionOnly(
                () => throw new InvalidOperationException("测试：本机加密不可用"),
                out _storageSessionOnly)
            : DpapiKeyVault.ProtectorOrSessionOnly(ref _storageSessionOnly, null);
        // Logged once at startup; the login view model reads the same flag to show its notice.
        if (_storageSessionOnly) DiagnosticLog.Write("storage", "本机加密存储不可用，本次登录只在内存里保留 key");
        // Every snapshot write goes through this protector, so with session-only storage nothing
        // survives a restart.
        var store = new SnapshotStore(protector);
        // 本机工具：工作区、写授权、总开关都落注册表。
        var hands = LocalHandsState.Live(new RegistryWorkspacePreference(), null, new RegistryWriteGrantPreference());
        // 授权窗口（桌面对话框，不是浏览器弹窗）
        _consent = new LocalConsentGate(
            new RegistryToolPreference(),
            new DesktopConsentPrompt(Dispatcher, () => _main),
            new DesktopGrantPrompt(Dispatcher, () => _main, () => Dispatcher.Invoke(ShowMain)),
            null);
        // The registry preference replaces the in-memory default before anything reads it for the
        // real local state.
        _fullAccess = new RegistryFullAccessPreference();
        // Applied once here with the current switch state; later changes are applied by the
        // ToolsEnabledChanged handler below.
        LocalFullAccess.Apply(hands, _consent.ToolsEnabled, _fullAccess);
        // 写批准窗口
        hands.Grants.Prompt = new DesktopWriteGrantPrompt(
            Dispatcher, () => _main,
            () => Dispatcher.Invoke(ShowMain),
            () => hands.Grants,
            () => hands.Resolver);
        // A blocked local call is handled on the dispatcher because NoteBlocked touches the tray
        // and its throttle field.
        _consent.Blocked += method => Dispatcher.InvokeAsync(() => NoteBlocked(method));
        // This handler runs synchronously on the raising thread and updates the hands state at
        // once. The handler at the next subscription does the UI and capability work later on the
        // dispatcher.
        _consent.ToolsEnabledChanged += on =>
        {
            // 完全访问随总开关走
            if (on) ComputerAuth.OnSwitchedOn(_fullAccess);
            LocalFullAccess.Apply(hands, on, _fullAccess);
        };
        // Any change to write grants refreshes the tray, because the tray status text includes the
        // computer authorization mode.
        hands.Grants.Changed += () => Dispatcher.InvokeAsync(RefreshTray);
        _consent.ToolsEnabledChanged += on => Dispatcher.InvokeAsync(() =>
        {
            // The ?. on _session covers a switch flip before the session exists, since the session
            // is built later in OnStartup.
            DiagnosticLog.Write("local", $"本机工具总开关 → {on}");
            RefreshTray();
            _model?.RaiseToolsState();
            // 能力随工具总开关走：拿自己现在的样子重新报一次
            _session?.RefreshLocalCapsAsync();
        });
        // A static system event; OnExit unsubscribes it.
        Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
        _tray.ToolsToggleRequested += () => Dispatcher.InvokeAsync(ToggleLocalTools);
        // 执行层审计日志
        var execAudit = new ExecAudit(
            Path.Combine(AppPaths.Default, "exec-audit.log"),
            2 * 1024 * 1024, 5,
            FileGuard.RestrictToCurrentUser);
        // 测试镜像把沙箱工作目录单独落一份
        var execSandbox = new ExecSandbox(AppPaths.Profile.IsTest
            ? Path.Combine(AppPaths.Default, "exec-sandbox") : null, true);
        // 范围一换就预先摆一次沙箱 ACL
        hands.Grants.Changed += () => WarmExecSandbox(hands, execSandbox);
        // Warmed once at startup and again after every grant change; WarmExecSandbox does the work
        // off the UI thread.
        WarmExecSandbox(hands, execSandbox);
        // Local host requests run through this runner, so each execution is audited to the
        // rotating log and confined by the sandbox built above.
        _localHost = new LocalHostService(hands, new WindowsExecRunner(execAudit, "-", execSandbox),
            new QuietRemoteNotifier(_tray, RemoteNotifyEnv), _consent, null);

        var store2 = new ArchiveStore(store);
        // 测试时钟必须在任何对话或磁盘快照出生之前接上。
        UseTestClock();
        var testOffline = TestOffline;
        // 测试断网只替换这个连接接缝
        IClientSocketFactory sockets = testOffline is null ? new ClientWebSocketFactory(16_065_536)
            : testOffline.Wrap(new ClientWebSocketFactory(16_065_536));
        // The session gets the local host, the socket factory, which may be the offline-wrapped
        // one, the archive store and the attachment API; every test hook below must be installed
        // before Start.
        _session = new ClientSession(store, _localHost, sockets, null, null, null,
            store2, CreateAttachments(), new PublicCatalogStore());
        UseTestSwallowSends(_session);
        UseTestCredentialStream(_session);
        UseTestFinalLog(_session);
        UseTestProbe(_session);
        // A protocol mismatch only logs and asks the update guard to check if stale; the session
        // decides what else happens.
        _session.UpdateRequired += (address) =>
        {
            DiagnosticLog.Write("session", $"协议不符，需要更新：{address}");
            Dispatcher.InvokeAsync(() => { RefreshTray(); _update?.CheckIfStale(); });
        };
        // Sign-out raised by the session, not by the user, goes through OnSignedOut, which stops
        // the session before returning to login.
        _session.SignedOut += OnSignedOut;
        _session.Diagnostic += line => DiagnosticLog.Write("frame", line);
        _session.RemoteLocalRequest += (agentId, method) =>
            Dispatcher.InvokeAsync(() => NoteRemote(agentId, method));
        _session.PhaseChanged += (phase, detail) =>
        {
            DiagnosticLog.Write("conn", detail is null ? phase.ToString() : $"{phase} · {detail}");
            Dispatcher.InvokeAsync(RefreshTray);
            // Every Ready phase triggers an update check: the catch-up check once after a resume,
            // otherwise the stale-only check.
            if (phase == ConnectionPhase.Ready)
            {
                // 醒来后的第一次连上补查一次更新，其余只在过期时查
                Dispatcher.InvokeAsync(() =>
                {
                    if (_updateCatchUpOnReady) { _updateCatchUpOnReady = false; _update?.CheckOnReturn(); }
                    else _update?.CheckIfStale();
                });
                // 本机缓存只认「现在登录的这个账号」下载过的那一份
                AttachmentFetcher.Bind(_session?.Session?.User?.Id);
            }
        };
        // Token and capability are read at call time, so attachment downloads always use the
        // current sign-in.
        AttachmentFetcher.Token = () => _session?.Session?.Token;
        AttachmentFetcher.PlaySupported = () => _session?.Supports("attach_play_v1") == true;
        // 本机 H.265 解码能力探针，后台先跑一次预热
        HevcPreference.Detect = () => HevcSupport.IsAvailable;
        // The result is discarded; the call only runs the probe once in the background before
        // anything asks for it.
        _ = Task.Run(() => HevcSupport.IsAvailable);

        // One HTTP client is shared by login and account calls, notice polling and avatar sync;
        // avatar downloads get their own client below.
        _http = AuthClient.CreateHttpClient();
        _auth = new AuthClient(_http);
        var noticeHttp = _http;
        // Null outside the test profile, or when the variable is neither "401" nor "404".
        var noticeTest = NoticeTestMode();
        // The normal poller fetches with the real token. In test mode "404" points the fetch at a
        // missing path, and "401" sends a fixed invalid token.
        _notices = noticeTest is null
            ? new ClientNoticePoller((token, after, ct) => ClientNoticesApi.FetchAsync(noticeHttp, token, after, ct, null),
                null, null, true)
            : new ClientNoticePoller((token, after, ct) => noticeTest == "404"
                ? ClientNoticesApi.FetchAsync(noticeHttp, token, after, ct,
                    _ => new Uri(EllaRaApi.Origin, "/api/auth/client-notices-test-missing"))
                : ClientNoticesApi.FetchAsync(noticeHttp, "edc_test_invalid_notice_token", after, ct, null),
                null, null, true);
        _notices.Diagnostic += line => DiagnosticLog.Write("notice", line);
        // Queued notices are shown on the dispatcher; ShowNextNotice shows one at a time.
        _notices.NoticesQueued += () => Dispatcher.InvokeAsync(ShowNextNotice);
        _avatarHttp = HttpAvatarDownloader.CreateHttpClient();
        var avatars = new AvatarCache(new HttpAvatarDownloader(_avatarHttp)) { Sync = new HttpAvatarSync(_http) };
        _avatars = avatars;
        // Set as the static library used by agent avatar views, so every view shares this cache.
        AgentAvatarView.Library = avatars;
        LogoCache.Shared = new LogoCache();
        // 记成别人的旧头像缓存一律扔掉
        var purged = avatars.PurgeForeign();
        if (purged > 0) DiagnosticLog.Write("avatar", $"扔掉 {purged} 张记成别人的头像缓存");

        // On every change to the agent list the preset book is updated and avatars for the new
        // list are queued with the current token.
        _session.AgentsChanged += () =>
        {
            DouPresetBook.Shared.Update(_session.Agents);
            // 助手一出现就下它的头像
            avatars.Remember(_session.Agents, _session.Session?.Token);
        };

        var minimized = e.Args.Contains("--minimized");
        // When a snapshot is restored the session starts right away and the main window opens
        // without a login prompt; --minimized keeps it hidden in the tray.
        var restored = _session.TryRestore();
        if (restored is not null)
        {
            DiagnosticLog.Write("session", $"用本地快照恢复：{restored.Client.Url}");
            DouPresetBook.Shared.Update(restored.Agents);
            _session.Start(restored);
            OpenMain(minimized);
        }
        else
        {
            // The task is discarded; LoginOrExitAsync catches its own failures and exits the app
            // when no login results.
            _ = LoginOrExitAsync();
        }
    }

    /// <summary>
    /// Runs when the session itself reports a sign-out. The session is stopped on the dispatcher
    /// before the main window closes and login returns.
    /// </summary>
    private void OnSignedOut(string reason)
    {
        // 先停掉会话，再回登录页
        DiagnosticLog.Write("session", "被登出：" + reason);
        _ = Dispatcher.InvokeAsync(async () =>
        {
            // A failing stop is logged but does not stop the return to login.
            try { await _session.StopAsync(); }
            catch (Exception ex) { DiagnosticLog.Fault("session", ex); }
            await ReturnToLoginAsync(reason);
        });
    }

    /// <summary>
    /// Shows nothing while a notice card is already open, before the poller exists, or when the
    /// gate yields nothing. Each card's close clears the slot, tells the gate, and recurses for the
    /// next queued notice.
    /// </summary>
    private void ShowNextNotice()
    {
        // 一次只弹一张公告；关掉后再看队列里的下一张
        if (_noticeDialog is not null || _notices is null || !_noticeGate.TryNext(_notices, out var notice)) return;
        DiagnosticLog.Write("notice", $"弹公告 id={notice!.Id}");
        var card = ClientNoticeCard.Show(notice!, _main);
        _noticeDialog = card;
        // CloseMain clears _noticeDialog before closing the card, so this identity check makes
        // that forced close skip Dismissed and the next notice.
        card.Closed += (_, _) =>
        {
            if (_noticeDialog != card) return;
            _noticeDialog = null;
            _noticeGate.Dismissed();
            ShowNextNotice();
        };
    }

    /// <summary>
    /// The app exits when login is cancelled (false) or when the login flow throws.
    /// </summary>
    private async Task LoginOrExitAsync()
    {
        try
        {
            if (await PromptLoginAsync()) return;
        }
        catch (Exception ex)
        {
            DiagnosticLog.Fault("session", ex);
        }
        ExitApp();
    }

    /// <summary>
    /// Returns false when the login window is closed without a login. When opening the main window
    /// fails after a successful login, it closes that window, reports the error and asks again
    /// recursively.
    /// </summary>
    private async Task<bool> PromptLoginAsync()
    {
        var loginVm = new LoginViewModel(_auth!)
        {
            StorageNotice = _storageSessionOnly ? "本机加密存储不可用，仅保留本次登录。" : string.Empty,
        };
        var window = new LoginWindow(loginVm);
        var login = await window.RunAsync();
        if (login is null) return false;

        DiagnosticLog.Write("session", $"登录成功：{login.Client.Url}");
        try
        {
            // 换账号时先清掉上一个账号的本机数据
            var currentUserId = _session.Session?.User?.Id;
            // Only a different, known previous user triggers a local wipe; the first sign-in or
            // the same user again keeps the local data.
            if (currentUserId is not null && currentUserId != login.User?.Id)
            {
                DiagnosticLog.Write("session", "换了账号登录，清掉上一个账号的本机数据");
                await _session.SignOutAsync(null, CancellationToken.None);
                AttachmentFetcher.Clear();
            }

            // The session is started before the main window is built, because OpenMain starts
            // history polling on it.
            _session.Start(login);
            OpenMain(false);
            window.Close();
        }
        catch (Exception ex)
        {
            // 主窗口构造/显示失败时不留假死，退回登录
            DiagnosticLog.Fault("session", ex);
            window.Close();
            MessageDialog.Notify(null, "登录后没能打开主窗口", ex.Message);
            return await PromptLoginAsync();
        }
        return true;
    }

    /// <summary>
    /// Builds a new view model and main window for the current session, connects them to the tray,
    /// update guard, consent gate and auth client, then shows the window unless minimized. It is
    /// called again after each sign-in.
    /// </summary>
    private void OpenMain(bool minimized)
    {
        _session.StartHistoryPolling();
        var model = new MainViewModel(_session, Dispatcher, _profiles, _avatars, null, null)
        {
            Alerts = _alerts,
            IncidentReads = _prefs,
        };
        _model = model;
        // Test hooks go on the model before MainWindow is built, so the first render already
        // includes fake data.
        UseTestRoutines(model);
        UseTestAgents(model);
        UseTestLibraryAndComputer(model);
        UseTestHistoryPage();
        model.SignOutRequested += reason => _ = SignOutAsync(reason);
        // The event is static; removing before adding keeps a single handler however many times
        // OpenMain runs.
        AttachmentItem.SignInRequested -= OnAttachmentSignIn;
        AttachmentItem.SignInRequested += OnAttachmentSignIn;
        model.UpdateCheckRequested += () =>
            Dispatcher.InvokeAsync(CheckForUpdates);
        model.SettingsRequested += ShowSettings;
        model.ComputerRequested += (agentId, name, page) => Dispatcher.InvokeAsync(() =>
            ComputerWindow.Open(_main, agentId, name, page));
        // 去重统一托给画面窗：同一只助手再申请，回到那一扇窗而不是开第二扇
        model.ComputerWindowOpen = ComputerWindow.IsOpenFor;
        model.ComputerWindowActivate = ComputerWindow.TryActivate;
        ComputerWindow.OpenChanged += model.OnComputerWindowChanged;
        ComputerWindow.TeachSaved += agentId => Dispatcher.InvokeAsync(() =>
        {
            model.OnComputerTeachSaved(agentId);
            _main?.FocusChatAfterTeach();
        });
        ComputerWindow.RetryRequested += agentId => Dispatcher.InvokeAsync(() => model.ReopenComputer(agentId));
        // Reads the consent gate each time, so the model sees switch changes made from the tray or
        // settings.
        model.ToolsEnabledReader = () => _consent?.ToolsEnabled == true;
        model.ComputerAuthStatusReader = ComputerAuthStatus;
        // Turning tools on while they are off does not flip the switch; it opens the this-PC
        // settings page for confirmation and re-raises the tools state so the toggle falls back.
        // Turning them off, or setting the current value again, is applied directly.
        model.ToolsEnabledWriter = enabled =>
        {
            if (_consent is not null)
            {
                DiagnosticLog.Write("local", $"能力市场里把本机工具改成了 {enabled}");
                // 首次打开走设置里的「这台电脑」页，由人在那里确认
                if (enabled && !_consent.ToolsEnabled)
                {
                    ShowSettings("thispc");
                    _model?.RaiseToolsState();
                    return Task.CompletedTask;
                }
                _consent.ToolsEnabled = enabled;
            }
            return Task.CompletedTask;
        };
        _main = new MainWindow(model, _appearance);
        // Both readers fall back to true while the update guard does not exist yet.
        _main.ReadAutoPrompt = () => _update?.Prefs.LoadAutoCheck() ?? true;
        _main.ReadIdleInstall = () => _update?.Prefs.LoadAutoInstallWhenIdle() ?? true;
        // Chosen once when the window is built: without an auth client or a session the window
        // gets no delete action.
        _main.DeleteAccount = _auth is not null && _session?.Session is not null
            ? password => _auth.DeleteAccountAsync(_session.Session?.Token ?? "", password, CancellationToken.None)
            : null;
        _main.AccountDeleted = message => _ = AccountDeletedAsync(message);
        _main.ChangePassword = ChangePasswordAsync;
        // Outside the test profile HandoffTestMode is null, so the default branch runs the normal
        // web handoff with the current token. Without an auth client the plain dashboard address
        // is returned.
        _main.ResolvePlatformUrl = () =>
        {
            if (_auth is null) return Task.FromResult(EllaRaApi.Dashboard);
            return HandoffTestMode() switch
            {
                "401" => _auth.WebHandoffAsync("edc_test_invalid_handoff_token", CancellationToken.None),
                "offline" => WebHandoff.ResolveAsync(OfflineHandoffHttp.Value,
                    _session?.Session?.Token, "/dashboard", CancellationToken.None),
                "copy" => CopyHandoffAsync(_auth.WebHandoffAsync(_session?.Session?.Token, CancellationToken.None)),
                _ => _auth.WebHandoffAsync(_session?.Session?.Token, CancellationToken.None),
            };
        };
        // Same handoff as above for a given path; without auth it falls back to the bare origin
        // joined with the path.
        _main.ResolvePlatformPathUrl = path => _auth is null
            ? Task.FromResult(new Uri(EllaRaApi.Origin, path))
            : _auth.WebHandoffAsync(_session?.Session?.Token, path, CancellationToken.None);
        _main.HideToTrayRequested += () => _main?.Hide();
        // 回到应用时补一次拉取公告、补查一次更新
        _main.Activated += (_, _) => { _notices?.PollNowAsync(); };
        _main.Activated += (_, _) => { _update?.CheckOnReturn(); };
        // 公告关掉之后露出来的那一下，也是一次「回到应用」
        _main.OnboardingDismissed += () => Dispatcher.InvokeAsync(ShowNextNotice);
        MainWindow = _main;
        // The poller reads the token through the lambda, so a token refreshed after a password
        // change is picked up.
        _notices?.Start(() => _session?.Session?.Token);
        if (!minimized) _main.Show();
        RefreshTray();
        // Runs after _main and _model are set, which are the two conditions DispatchDeepLink waits
        // for.
        DispatchDeepLink();
        // The update guard is created once per process and kept across sign-outs; later OpenMain
        // calls only rebind the new model to it.
        if (_update is null)
        {
            _update = new UpdateGuard(Dispatcher, () => _main, ExitApp, null, () =>
            {
                var session = _session?.Session;
                return session is null ? null : new PrereleaseIdentity(session.DeviceId, session.User?.Id);
            });
            _update.PendingChanged += pending =>
            {
                if (_model is not null) _model.PendingUpdate = pending;
            };
            // 有别的窗口开着、或者模型说不能打扰时，空闲安装就先别动
            _update.IsBusy = () => _model is null || _model.BlocksIdleInstall
                || Windows.OfType<Window>().Any(window => window != _main && window.IsVisible);
            // IsBusy, set just above, reports busy while no model exists, while the model blocks
            // idle install, or while any visible window other than the main one is open.
            _update.Start();
        }
        // Captured into a local so the model's install action keeps calling this guard instance.
        var guard = _update;
        model.PendingUpdate = guard.Pending;
        model.InstallPendingUpdate = () => guard.InstallPendingAsync(_main);
        model.DismissPendingUpdate = guard.DismissPending;
        // The flag is cleared first, so the updated notice appears only for the first main window
        // of an --updated launch.
        if (_updatedArrival) { _updatedArrival = false; ShowUpdatedNotice(model); }
    }

    /// <summary>
    /// Queued at ApplicationIdle priority, so it runs after the newly built main window has had a
    /// chance to show; a hidden window leaves the dialog without an owner.
    /// </summary>
    private void ShowUpdatedNotice(MainViewModel model)
    {
        DiagnosticLog.Write("update", "装完回来：" + AppIdentity.Version);
        Dispatcher.InvokeAsync(() =>
        {
            var owner = _main is { IsVisible: true } ? _main : null;
            MessageDialog.Notify(owner, UpdatePillCopy.Updated(AppIdentity.Version), "新版本已经装好，可以继续用了。");
        }, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Returns SignedOut without a server call when there is no auth client, no session, or a token
    /// that fails TokenRules. On success the new token must be adopted by the session; if that
    /// fails the caller gets NeedsSignIn with a message asking to sign in again.
    /// </summary>
    private async Task<PasswordChangeOutcome> ChangePasswordAsync(string current, string next)
    {
        var session = _session?.Session;
        if (_auth is null || session is null || !TokenRules.IsValid(session.Token))
            return PasswordChangeOutcome.SignedOut;
        var outcome = await _auth.ChangePasswordAsync(session.Token, current, next, CancellationToken.None);
        // Any outcome other than Changed with a token, such as a wrong password or server error,
        // is passed back unchanged.
        if (outcome.Kind != PasswordChangeKind.Changed || outcome.Token is not { } token) return outcome;
        // 改密后服务端换了令牌：接不上就让人用新密码重新登录
        return await _session.AdoptRefreshedDesktopTokenAsync(token, outcome.DeviceId)
            ? outcome
            : new PasswordChangeOutcome(PasswordChangeKind.NeedsSignIn, "密码已经改了。请用新密码重新登录。", null, null);
    }

    /// <summary>
    /// Async void because it is used as a fire-and-forget event target. It builds a settings window
    /// from the current services, keeps its pending-update display live while open, and refreshes
    /// the tray and tools state after it closes.
    /// </summary>
    private async void ShowSettings(string? page)
    {
        // The update-related entries are chosen now; before the update guard exists, checks return
        // a Failed outcome and there is no install action.
        var settings = new SettingsWindow(_localHost, () => Task.CompletedTask, _appearance)
        {
            FullAccessPreference = _fullAccess,
            CheckForUpdates = owner => _update is null
                ? Task.FromResult(new UpdateCheckOutcome(UpdateCheckKind.Failed, "更新组件还没就绪", null))
                : _update.CheckAsync(true, owner),
            UpdatePrefs = _update?.Prefs,
            Pending = _update?.Pending ?? PendingUpdate.None,
            InstallPending = _update is null ? null : () => _update.InstallPendingAsync(_main),
            SignOut = () => _ = SignOutAsync("用户主动退出"),
        };
        settings.DeleteAccount = _auth is not null && _session?.Session is not null
            ? password => _auth.DeleteAccountAsync(_session.Session?.Token ?? "", password, CancellationToken.None)
            : null;
        settings.AccountDeleted = message => _ = AccountDeletedAsync(message);
        // The devices shortcut and the account summary are only offered while a main window and
        // model exist.
        settings.OpenDevices = _main is null || _model is null ? null : () => _main?.ShowDevicesFromSettings();
        settings.Account = _model is null ? null : new SettingsAccount(_model.UserName,
            _session?.Session?.User?.Email ?? "", _model.StatusText, _model.Entitlement, _model.Agents.Count);
        settings.BindNotifications(_prefs, _alerts);
        settings.BindCredentials(CredentialsFor(_model, _main));
        // A null page opens the default page; the tray and tools entries pass "thispc".
        settings.OpenAt(page);
        // 主窗口收在托盘里时先把它带出来
        if (_main is { IsVisible: false }) ShowMain();
        // The handler is removed in finally, so a closed settings window stops receiving
        // pending-update changes even if showing it throws.
        Action<PendingUpdate> pendingChanged = pending => settings.Pending = pending;
        if (_update is not null) _update.PendingChanged += pendingChanged;
        try
        {
            await SettingsShellWindow.ShowAsync(_main, settings);
        }
        finally { if (_update is not null) _update.PendingChanged -= pendingChanged; }
        // Runs after the settings shell closes, because the tools switch or grants may have
        // changed there.
        RefreshTray();
        _model?.RaiseToolsState();
    }

    /// <summary>把能力市场的凭据盒接到当前模型/主窗口。</summary>
    private SettingsCredentials? CredentialsFor(MainViewModel? model, MainWindow? main)
    {
        // Returns null when there is no model or window, or when the session does not support the
        // capability catalog; the settings window then gets no credentials section.
        if (model is null || main is null || !model.SupportsCapabilityCatalog) return null;
        // The second argument subscribes one handler to both catalog events and returns a
        // disposable that removes it from both, so settings can stop listening when it closes.
        return new(() => CredentialEntry.Collect(model.Catalog, model.PublicCatalog),
            changed => { Action handler = changed; model.CatalogChanged += handler; model.PublicCatalogChanged += handler;
                return new CallbackDisposable(() => { model.CatalogChanged -= handler; model.PublicCatalogChanged -= handler; }); },
            model.ClearCapabilityCredentialsAsync,
            model.RefreshCapabilitiesAsync,
            // 出口是能力市场页本身：开页、滚到这一格
            key => Dispatcher.InvokeAsync(() => main.OpenCapabilityCredential(key), DispatcherPriority.ApplicationIdle),
            CapabilityMarketWindow.OpenAuthPage);
    }

    /// <summary>托盘里那一项「本机工具」：进设置的「这台电脑」页。</summary>
    private void ToggleLocalTools()
    {
        // Does nothing before the local host exists; otherwise it opens settings instead of
        // toggling directly.
        if (_localHost is null) return;
        ShowSettings("thispc");
    }

    /// <summary>本机电脑授权状态说明（托盘 / 设置共用）。</summary>
    private string ComputerAuthStatus() => ComputerAuth.StatusText(
        ComputerAuth.ModeOf(_consent?.ToolsEnabled == true, _fullAccess.OptedOut,
            _localHost?.State.Grants ?? new WriteGrants(null, null, null, null)));

    /// <summary>
    /// Three cases: with the offline switch, a hand-built handler wrapped by the switch, with an
    /// optional proxy and no timeout; with only test overrides, the overrides' client and throttle;
    /// otherwise the default API. The byte rate falls back to 0 when there are no overrides.
    /// </summary>
    private static AttachmentsApi CreateAttachments()
    {
        var reducer = new WpfImageReducer();
        // 上传测试覆盖只在测试镜像、显式环境变量下启用
        var overrides = AppPaths.Profile.IsTest ? UploadTestOverrides.FromEnvironment(Environment.GetEnvironmentVariable) : null;
        var offline = TestOffline;
        if (offline is not null)
        {
            var handler = new SocketsHttpHandler
            {
                UseProxy = overrides?.Proxy is not null,
                Proxy = overrides?.Proxy is { } proxy ? new WebProxy(proxy) { BypassProxyOnLocal = false } : null,
            };
            return new AttachmentsApi(new HttpClient(offline.Wrap(handler), true) { Timeout = Timeout.InfiniteTimeSpan },
                reducer, overrides?.BytesPerSecond ?? 0);
        }
        // Outside the test profile overrides is null, so this is the normal path.
        if (overrides is null) return new AttachmentsApi(reducer);
        DiagnosticLog.Write("upload-test", overrides.Describe());
        return new AttachmentsApi(overrides.CreateHttpClient(Timeout.InfiniteTimeSpan), reducer, overrides.BytesPerSecond);
    }

    /// <summary>
    /// Any value other than "401" or "404", including an empty one, leaves the normal poller in
    /// place.
    /// </summary>
    private static string? NoticeTestMode()
    {
        var value = AppPaths.Profile.IsTest ? Environment.GetEnvironmentVariable("ELLARA_TEST_NOTICES")?.Trim() : null;
        if (value is not ("401" or "404")) return null;
        DiagnosticLog.Write("notice", "test mode " + value);
        return value;
    }
    /// <summary>
    /// The value is trimmed and lowercased, so "Offline" or " COPY " also match; anything else
    /// gives null.
    /// </summary>
    private static string? HandoffTestMode()
    {
        var value = AppPaths.Profile.IsTest
            ? Environment.GetEnvironmentVariable("ELLARA_TEST_HANDOFF")?.Trim().ToLowerInvariant() : null;
        if (value is not ("401" or "offline" or "copy")) return null;
        DiagnosticLog.Write("platform-entry", "test mode " + value);
        return value;
    }

    /// <summary>
    /// The switch predicate always returns true, so every request through this client takes the
    /// switch's offline path; the client owns and disposes its handler.
    /// </summary>
    private static readonly Lazy<HttpClient> OfflineHandoffHttp = new(() =>
        new HttpClient(new TestOfflineSwitch(() => true, null).Wrap(new SocketsHttpHandler()), true));

    /// <summary>测试专用：记下解析出的跳转串，供 QA 核对端到端成功形态。</summary>
    private static async Task<Uri> CopyHandoffAsync(Task<Uri> resolve)
    {
        // Awaits the real handoff, appends a tab-separated timestamp and address line to the
        // chosen file, and sets a static flag so the main window skips its next browser open. A
        // write failure is logged by exception type and the address is still returned.
        var uri = await resolve;
        var file = Environment.GetEnvironmentVariable("ELLARA_TEST_HANDOFF_FILE")?.Trim();
        // With no variable, or an empty one, lines go to a fixed file in the user's temp folder.
        string target = string.IsNullOrEmpty(file) ? Path.Combine(Path.GetTempPath(), "ellara-handoff-test.txt") : file;
        try { File.AppendAllText(target, $"{DateTimeOffset.Now:O}\t{uri.AbsoluteUri}{Environment.NewLine}"); DiagnosticLog.Write("platform-entry", "test copy -> " + target); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { DiagnosticLog.Write("platform-entry", "test copy failed: " + ex.GetType().Name); }
        Views.MainWindow.TestSkipBrowserOnce = true;
        return uri;
    }

    /// <summary>测试吞发开关。</summary>
    private static void UseTestSwallowSends(ClientSession session)
    {
        // The predicate checks for the file on each call, so creating or deleting the file turns
        // swallowing on or off while the app runs.
        var flag = AppPaths.Profile.IsTest ? Environment.GetEnvironmentVariable("ELLARA_TEST_SWALLOW_SEND_FILE")?.Trim() : null;
        if (string.IsNullOrEmpty(flag)) return;
        session.TestSwallowSends = () => File.Exists(flag);
        DiagnosticLog.Write("test-swallow-send", "测试吞发开关生效：" + flag + " 存在时新消息不写 socket");
    }

    /// <summary>测试专用：按环境变量直接切主题，只在测试镜像生效。</summary>
    private static void UseTestTheme(Appearance appearance)
    {
        // A missing or unparsable value makes TryParse fail and returns early; matching ignores
        // case.
        if (!Enum.TryParse<AppTheme>(AppPaths.Profile.IsTest ? Environment.GetEnvironmentVariable("ELLARA_TEST_THEME")?.Trim() : null,
                true, out var mode)) return;
        appearance.Mode = mode;
        DiagnosticLog.Write("test-theme", $"测试主题开关生效：{mode}");
    }

    /// <summary>测试专用：拿假助手把侧栏顶出滚动区（见 MainViewModel.TestExtraAgents）。</summary>
    private static void UseTestAgents(MainViewModel model)
    {
        // Zero, negative or non-numeric values do nothing; larger counts are capped at 60, so 100
        // adds 60 agents.
        if (!int.TryParse(AppPaths.Profile.IsTest ? Environment.GetEnvironmentVariable("ELLARA_TEST_FAKE_AGENTS")?.Trim() : null, out var count) || count <= 0) return;
        model.TestExtraAgents = MainViewModel.FakeAgents(Math.Min(count, 60));
        DiagnosticLog.Write("test-agents", $"测试假助手开关生效：侧栏多摆 {model.TestExtraAgents.Count} 只");
    }

    private static void UseTestHistoryPage()
    {
        // Page size is capped at 100 rows, so 500 becomes 100; zero or negative is ignored.
        if (!int.TryParse(AppPaths.Profile.IsTest
                ? Environment.GetEnvironmentVariable("ELLARA_TEST_HISTORY_PAGE")?.Trim() : null,
                out var page) || page <= 0) return;
        ClientSession.TestHistoryPage = Math.Min(page, 100);
        DiagnosticLog.Write("test-history-page",
            $"测试历史分页开关生效：每页 {ClientSession.TestHistoryPage} 条");
    }

    /// <summary>测试专用：给资料库假数据、画面窗等待页与无电脑能力（见 MainViewModel.TestAssets / TestNoComputer）。</summary>
    private static void UseTestLibraryAndComputer(MainViewModel model)
    {
        // The three switches below are independent; any of them can be set alone.
        if (!AppPaths.Profile.IsTest) return;
        // Capped at 20, so 50 adds 20 fake sites per agent.
        if (int.TryParse(Environment.GetEnvironmentVariable("ELLARA_TEST_FAKE_ASSETS")?.Trim(), out var with) && with > 0)
        {
            model.TestAssets = MainViewModel.FakeAssets(Math.Min(with, 20));
            DiagnosticLog.Write("test-assets", $"测试资料库开关生效：每只助手多摆 {model.TestAssets.Sites.Count} 个假站点、{model.TestAssets.Sites.Count} 个假仓库");
        }
        var hold = Environment.GetEnvironmentVariable("ELLARA_TEST_COMPUTER_HOLD")?.Trim().ToLowerInvariant();
        // Only "hold" or "fail" are passed on, after trimming and lowercasing.
        if (hold is "hold" or "fail")
        {
            ComputerWindow.TestHold = hold;
            DiagnosticLog.Write("test-computer-hold", "测试画面窗等待页开关生效：" + hold);
        }
        // Accepts "1" or "true" exactly, after trimming; "TRUE" is not matched.
        if (Environment.GetEnvironmentVariable("ELLARA_TEST_NO_COMPUTER")?.Trim() is "1" or "true")
        {
            model.TestNoComputer = true;
            DiagnosticLog.Write("test-no-computer", "测试无电脑能力开关生效：本机当作网关没报 agent_computer_v1");
        }
    }

    /// <summary>测试专用：给每只助手摆几条本机假例行任务。</summary>
    private static void UseTestRoutines(MainViewModel model)
    {
        // Unlike the other count switches, 0 is accepted here and gives each agent an empty
        // routine list; only negative or non-numeric values are ignored.
        if (!int.TryParse(AppPaths.Profile.IsTest
                ? Environment.GetEnvironmentVariable("ELLARA_TEST_FAKE_ROUTINES")?.Trim() : null,
                out var count) || count < 0) return;
        model.TestRoutines = _ => MainViewModel.FakeRoutines(count);
        DiagnosticLog.Write("test-routines", $"测试例行任务开关生效：每只助手 {count} 条本机假任务");
    }

    /// <summary>
    /// 测试专用：开关文件出现时，往当前助手塞一张凭据假卡并持续出字；
    /// 没开开关的测试镜像只把本机缓存里的假行丢掉。
    /// </summary>
    private static void UseTestCredentialStream(ClientSession session)
    {
        // With no flag file configured, test builds still install the QA-row filter, so rows left
        // from earlier runs are dropped from the local cache.
        var flag = AppPaths.Profile.IsTest ? Environment.GetEnvironmentVariable("ELLARA_TEST_CRED_STREAM_FILE")?.Trim() : null;
        if (string.IsNullOrEmpty(flag))
        {
            if (AppPaths.Profile.IsTest) session.TestDropCachedRow = IsTestQaRow;
            return;
        }
        DiagnosticLog.Write("test-cred-stream", "测试凭据卡场景开关生效：" + flag + " 出现时塞卡 + 持续出字");
        // An endless background loop, polled once a second: wait for the file, wait for a current
        // agent, run one scenario, then wait until the file is deleted before arming again.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    while (!File.Exists(flag)) await Task.Delay(1000);
                    var agentId = session.CurrentAgentId;
                    if (agentId is null)
                    {
                        await Task.Delay(1000);
                        continue;
                    }
                    await RunTestCredentialStream(session, agentId, flag!);
                    // 等开关删掉再进入下一轮
                    while (File.Exists(flag)) await Task.Delay(1000);
                }
                catch (Exception ex)
                {
                    // A failed round is logged, and after two seconds the loop starts over from
                    // waiting for the file.
                    DiagnosticLog.Write("test-cred-stream", "测试场景出错：" + ex.Message);
                    await Task.Delay(2000);
                }
            }
        });
    }

    /// <summary>塞一张 kind=credential 到指定助手，再持续往同一条回复里出字；开关删掉就收尾。</summary>
    private static async Task RunTestCredentialStream(ClientSession session, string agentId, string flag)
    {
        // The HHmmss stamp makes the request id and run ids differ between scenarios started in
        // different seconds.
        var stamp = DateTimeOffset.Now.ToString("HHmmss");
        var requestId = "cr_qa_" + stamp;
        var body = new JsonObject
        {
            ["id"] = requestId, ["agent_id"] = agentId, ["key"] = "netease-mail", ["name"] = "网易企业邮箱",
            ["summary"] = "测试场景（假卡，不会保存）", ["mode"] = "inputs",
            ["inputs"] = new JsonArray(
                new JsonObject { ["name"] = "EMAIL", ["title"] = "邮箱地址", ["description"] = "", ["required"] = true, ["secret"] = false },
                new JsonObject { ["name"] = "AUTH_CODE", ["title"] = "客户端授权码", ["description"] = "", ["required"] = true, ["secret"] = true }),
            ["note"] = "A 项验收：边出字边填", ["status"] = "pending", ["expires_at"] = DateTimeOffset.UtcNow.AddHours(2).ToUnixTimeMilliseconds(),
        };
        // 先清掉上一轮场景残留的假行
        var cleared = session.PurgeLocalRows(IsTestQaRow);
        // The card is injected with a fixed seq of 9_000_000_000_000, above the finals' seqs
        // below.
        Inject(session, new JsonObject { ["type"] = "message", ["agent_id"] = agentId, ["kind"] = "credential", ["request_id"] = requestId, ["text"] = body.ToJsonString(), ["seq"] = 9_000_000_000_000L });
        DiagnosticLog.Write("test-cred-stream", $"已塞卡 {requestId}，开始出字（先清掉旧假行 {cleared} 条）");
        var round = 1;
        while (File.Exists(flag))
        {
            var run = $"qa-cred-{stamp}-{round}";
            var full = new StringBuilder();
            // Each round sends up to 100 deltas 200 ms apart, about 20 seconds, and stops early
            // when the file disappears. Every tenth piece, for example piece 10 of round 1,
            // carries the round label and a line break.
            for (var piece = 1; piece <= 100 && File.Exists(flag); piece++)
            {
                var p = piece % 10 == 0 ? $"第 {round} 轮第 {piece} 段。\n" : $"第{piece}段 ";
                full.Append(p);
                Inject(session, new JsonObject { ["type"] = "delta", ["agent_id"] = agentId, ["run_id"] = run, ["text"] = p });
                await Task.Delay(200);
            }
            // The final carries the whole streamed text under the same run id. Its seq is
            // 8_999_999_999_000 plus the round, so round 1 is 8_999_999_999_001, below the card's
            // seq.
            Inject(session, new JsonObject { ["type"] = "final", ["agent_id"] = agentId, ["run_id"] = run, ["text"] = full.ToString(), ["seq"] = 8_999_999_999_000 + round });
            DiagnosticLog.Write("test-cred-stream", $"第 {round} 轮 final（回复挪到卡前）");
            await Task.Delay(2000);
            round++;
        }
        DiagnosticLog.Write("test-cred-stream", "开关文件已删，收尾");
    }

    /// <summary>测试假卡与假回复的识别规则。</summary>
    private static bool IsTestQaRow(ChatMessage m)
        => IsQaId(m.Id) || IsQaId(m.ServerId) || IsQaId(m.RunId) || IsQaId(m.IdempotencyKey)
        || (m.Kind == "credential" && m.Text.Contains("\"cr_qa_", StringComparison.Ordinal));
    /// <summary>
    /// Matches only the two prefixes the credential scenario generates, for card ids and run ids.
    /// </summary>
    private static bool IsQaId(string? id) => id is not null && (id.StartsWith("cr_qa_", StringComparison.Ordinal) || id.StartsWith("qa-cred-", StringComparison.Ordinal));

    /// <summary>测试专用：把 final 到达的时间戳落到独立文件。</summary>
    private static void UseTestFinalLog(ClientSession session)
    {
        var file = AppPaths.Profile.IsTest ? Environment.GetEnvironmentVariable("ELLARA_TEST_FINAL_LOG_FILE")?.Trim() : null;
        if (string.IsNullOrEmpty(file)) return;
        // The lock makes appends from this callback run one at a time, so lines from overlapping
        // calls do not mix.
        var gate = new object();
        session.TestObserveFinal = ev =>
        {
            var now = DateTimeOffset.Now;
            // Each line records the local time, agent, run, seq, text length, whether the run came
            // from the QA injector, and whether the agent is the one currently selected.
            var row = new JsonObject { ["at"] = now.ToString("o"), ["hms"] = now.ToString("HH:mm:ss.fff"), ["agent"] = ev.AgentId, ["run"] = ev.RunId, ["seq"] = ev.Sequence, ["len"] = ev.Text?.Length ?? 0, ["injected"] = IsQaId(ev.RunId), ["current"] = ev.AgentId is not null && ev.AgentId == session.CurrentAgentId }.ToJsonString();
            lock (gate) File.AppendAllText(file, row + Environment.NewLine, Encoding.UTF8);
        };
        DiagnosticLog.Write("test-final-log", "final 时间戳日志生效：" + file);
    }

    /// <summary>
    /// 测试探针（只在测试镜像）：轮询请求文件，按 op 取主窗口几何、转录、弹登录或更新窗，结果写回响应文件。
    /// </summary>
    private void UseTestProbe(ClientSession session)
    {
        // With no probe directory configured, nothing is started; the loop below otherwise runs
        // for the rest of the process.
        var dir = AppPaths.Profile.IsTest ? Environment.GetEnvironmentVariable("ELLARA_TEST_PROBE_DIR")?.Trim() : null;
        if (string.IsNullOrEmpty(dir)) return;
        var request = Path.Combine(dir, "PROBE-REQ.json");
        var response = Path.Combine(dir, "PROBE-RES.json");
        DiagnosticLog.Write("test-probe", "测试探针生效：" + request);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                // The request file is polled every 300 ms.
                await Task.Delay(300);
                try
                {
                    if (!File.Exists(request)) continue;
                    // A request that is not a JSON object is treated as empty, which falls through
                    // to the default "find" transcript lookup.
                    var ask = JsonNode.Parse(File.ReadAllText(request)) as JsonObject ?? new JsonObject();
                    // Deleted before answering, so each request is handled once even when handling
                    // throws.
                    File.Delete(request);
                    var op = (string?)ask["op"] ?? "find";
                    // Operations that touch windows run through the dispatcher; "ping" and
                    // "purgeqa" are answered on this background thread.
                    var result = op switch
                    {
                        "login" => await Dispatcher.InvokeAsync(() => ShowTestLogin()),
                        "bounds" => await Dispatcher.InvokeAsync(() => _main?.ProbeHeaderBounds() ?? new JsonObject { ["error"] = "main window not ready" }),
                        "ping" => new JsonObject { ["version"] = typeof(App).Assembly.GetName().Version?.ToString(), ["pid"] = Environment.ProcessId },
                        "purgeqa" => new JsonObject { ["purged"] = session.PurgeLocalRows(IsTestQaRow) },
                        "update" => await Dispatcher.InvokeAsync(() => ShowTestUpdateCard((string?)ask["stage"])),
                        _ => await Dispatcher.InvokeAsync(() => _main?.ProbeTranscript((string?)ask["id"], (string?)ask["text"], ((bool?)ask["reveal"]) ?? false)
                            ?? new JsonObject { ["error"] = "main window not ready" }),
                    };
                    // Every answer echoes the op and the caller's tag and adds the current agent
                    // and answer time, so the caller can match responses to requests.
                    result["op"] = op;
                    result["tag"] = (string?)ask["tag"];
                    result["agent"] = session.CurrentAgentId;
                    result["answeredAt"] = DateTimeOffset.Now.ToString("o");
                    // Written to a temporary file and then moved over the response, so a reader
                    // never sees half a file.
                    var tmp = response + ".tmp";
                    File.WriteAllText(tmp, result.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), Encoding.UTF8);
                    File.Move(tmp, response, true);
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Write("test-probe", "探针出错：" + ex.Message);
                    // The error answer is written directly, and a failure there is ignored so the
                    // loop keeps running.
                    try { File.WriteAllText(response, new JsonObject { ["error"] = ex.Message }.ToJsonString()); } catch (Exception) { }
                }
            }
        });
    }

    /// <summary>测试探针用：把「检查更新」的任意一种窗口样子弹出来。</summary>
    private JsonObject ShowTestUpdateCard(string? stage)
    {
        // Null defaults to "ready", and unknown stages also show the ready-style window.
        stage = (stage ?? "ready").Trim().ToLowerInvariant();
        var window = stage switch
        {
            "checking" => (Window)UpdateWindow.ForPreview(null, false, true, false, null),
            "downloading" => UpdateWindow.ForPreview(0.42, false, false, false, null),
            "installing" => UpdateWindow.ForPreview(null, false, false, true, null),
            "failed" => UpdateWindow.ForPreview(null, false, false, false, "下载失败，请稍后再试（测试预览）"),
            "updating-installing" => UpdatingWindow.ForPreview(HandoffStage.Installing),
            "updating-relaunching" => UpdatingWindow.ForPreview(HandoffStage.Relaunching),
            "updating-done" => UpdatingWindow.ForPreview(HandoffStage.Done),
            _ => UpdateWindow.ForPreview(null, true, false, false, null),
        };
        window.Title = "QA 更新预览 · " + stage;
        // Only UpdateWindow previews get the main window as owner, and only while it is visible;
        // updating previews stay unowned.
        if (_main is { IsVisible: true } && window is UpdateWindow) window.Owner = _main;
        window.Show();
        window.Activate();
        // ActualWidth and ActualHeight are read right after Show and Activate, so they reflect the
        // first layout.
        return new JsonObject { ["stage"] = stage, ["window"] = window.GetType().Name, ["width"] = window.ActualWidth, ["height"] = window.ActualHeight, ["left"] = window.Left, ["top"] = window.Top };
    }

    // 测试探针用：重新摆出登录窗给人工核对。
    private JsonObject ShowTestLogin()
    {
        // Before the auth client exists the probe gets an error object instead of a window.
        if (_auth is null) return new JsonObject { ["error"] = "auth not ready" };
        // The login task is discarded; this preview never signs in or changes the session.
        _ = new LoginWindow(new LoginViewModel(_auth)) { Title = "QA 登录预览" }.RunAsync();
        return new JsonObject { ["shown"] = true };
    }

    /// <summary>
    /// Feeds a frame as if it came from the server, using the session's preview entry point.
    /// </summary>
    private static void Inject(ClientSession session, JsonObject frame)
        => session.ReceiveForPreview(frame.ToJsonString());

    /// <summary>测试专用：从指定时刻起走的时钟。</summary>
    private static void UseTestClock()
    {
        // Takes effect only in the test profile and only when ELLARA_TEST_NOW parses; the clock
        // starts at that time and runs forward from it.
        if (!AppPaths.Profile.IsTest
            || TestClock.Parse(Environment.GetEnvironmentVariable("ELLARA_TEST_NOW")) is not { } start) return;
        // Called before the session and archive snapshots are created, so the first timestamps
        // already come from the test clock.
        ChatTime.Now = TestClock.Starting(start, () => DateTimeOffset.Now);
        DiagnosticLog.Write("test-clock", $"测试时钟生效：从 {start:yyyy-MM-dd HH:mm:ss zzz} 起走");
    }

    /// <summary>后台按当前授权范围预先摆一次沙箱 ACL，测试镜像跳过。</summary>
    private static void WarmExecSandbox(LocalHandsState hands, ExecSandbox sandbox)
    {
        // Runs on a background task; the returned handle is disposed at once, so only the ACL
        // preparation remains. Test profiles return before any ACL work, and a null scope means
        // nothing is prepared.
        _ = Task.Run(() =>
        {
            try
            {
                if (AppPaths.Profile.IsTest) return;
                var scope = hands.Grants.SandboxScope(hands.Resolver);
                if (scope is not null)
                {
                    using (sandbox.Prepare(scope.Writable, scope.DenyWrite, scope.Readable, scope.DenyRead)) { }
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write("sandbox", "预先摆 ACL 失败：" + ex.Message);
            }
        });
    }

    /// <summary>
    /// Resume reconnects, polls notices and arms the one-time update catch-up for the next Ready;
    /// Suspend flushes the draft before releasing the session. Other power modes are ignored.
    /// </summary>
    private void OnPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        switch (e.Mode)
        {
            case Microsoft.Win32.PowerModes.Resume:
                DiagnosticLog.Write("power", "系统醒了：立刻重连");
                _session?.Resume();
                _notices?.PollNowAsync();
                _updateCatchUpOnReady = true;
                break;
            case Microsoft.Win32.PowerModes.Suspend:
                DiagnosticLog.Write("power", "系统要睡眠：放掉连接，草稿和会话先落盘");
                // The draft is flushed before Suspend releases the connection.
                _model?.FlushDraft();
                _session?.Suspend();
                break;
        }
    }

    /// <summary>
    /// Logs each remote local action. Anything other than "notify" also marks the computer busy in
    /// the tray for 60 seconds and, when the alert policy allows, posts a toast for that agent.
    /// </summary>
    private void NoteRemote(string agentId, string method)
    {
        // Falls back to the raw agent id when it is not among the session's agents, and to a
        // generic label when the id is empty.
        var name = _session?.Agents.FirstOrDefault(agent => agent.Id == agentId)?.DisplayName
            ?? (string.IsNullOrEmpty(agentId) ? "助手" : agentId);
        DiagnosticLog.Write("local", $"远端发起的 {method}（{name}）已自动执行");
        // A "notify" call is only logged; it does not mark the computer busy or post a toast.
        if (string.Equals(method, "notify", StringComparison.OrdinalIgnoreCase)) return;
        // 托盘上挂一分钟「助手正在用电脑」
        _remoteHandsUntil = DateTimeOffset.Now + TimeSpan.FromSeconds(60);
        EnsureHandsTimer();
        RefreshTray();
        var now = DateTimeOffset.Now;
        var key = agentId ?? "";
        var last = _lastRemoteToast.TryGetValue(key, out var at) ? at : DateTimeOffset.MinValue;
        // The policy weighs the notification setting, whether the app is in front, the user's idle
        // time, and this agent's last toast time.
        if (!RemoteLocalAlertPolicy.ShouldToast(new RemoteLocalAlertPolicy.Environment(
                _prefs?.NotificationsEnabled ?? true, AppIsForeground(), UserIdle.SinceLastInput(), last, now))) return;
        // Recorded only when a toast is actually posted, so suppressed attempts do not restart the
        // spacing.
        _lastRemoteToast[key] = now;
        _tray?.Post(RemoteLocalAlertPolicy.Title(name), "读写和命令在后台进行，不会抢你正在用的窗口。", agentId);
    }

    private bool AppIsForeground()
        => _main is { IsVisible: true, WindowState: not WindowState.Minimized } && _main.IsActive;

    /// <summary>
    /// Gives the notifier an environment with zero idle time and no previous toast, leaving only
    /// the notification setting and foreground state to vary.
    /// </summary>
    private RemoteLocalAlertPolicy.Environment RemoteNotifyEnv()
        => new(_prefs?.NotificationsEnabled ?? true, AppIsForeground(), TimeSpan.Zero, DateTimeOffset.MinValue, DateTimeOffset.Now);

    /// <summary>
    /// The timer is created once and restarted on each remote action. Its 5-second tick means the
    /// busy status can stay up to about 5 seconds past the 60-second window.
    /// </summary>
    private void EnsureHandsTimer()
    {
        if (_handsTimer is null)
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            timer.Tick += (_, _) =>
            {
                // Stops only after the window has passed; a later NoteRemote extends the deadline
                // and starts the timer again.
                if (DateTimeOffset.Now >= _remoteHandsUntil)
                {
                    timer.Stop();
                    RefreshTray();
                }
            };
            _handsTimer = timer;
        }
        _handsTimer.Start();
    }

    /// <summary>
    /// Does nothing before the update guard exists. Errors become a Failed outcome, and a message
    /// appears unless the guard has already shown its own window or is busy.
    /// </summary>
    private async void CheckForUpdates()
    {
        if (_update is null) return;
        UpdateCheckOutcome outcome;
        try
        {
            outcome = await _update.CheckAsync(true, null);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("update", "托盘检查更新异常：" + ex.Message);
            outcome = new UpdateCheckOutcome(UpdateCheckKind.Failed, "检查失败：" + ex.Message, null);
        }
        // 已经弹了更新窗或正在更新时不再另外提示
        if (outcome.Kind is UpdateCheckKind.Prompted or UpdateCheckKind.Busy) return;
        MessageDialog.Notify(_main is { IsVisible: true } ? _main : null, "检查更新", outcome.Message);
    }

    /// <summary>
    /// Status priority: no session means not connected; Ready with a recent remote action shows the
    /// busy text; Ready with tools on shows tools enabled; anything else uses the generic phase
    /// text.
    /// </summary>
    private void RefreshTray()
    {
        var handsBusy = DateTimeOffset.Now < _remoteHandsUntil;
        if (_tray is null) return;
        string status;
        if (_session?.Phase is not { } phase) status = "未连接";
        else if (phase == ConnectionPhase.Ready && handsBusy) status = "已连接 · 助手正在用电脑";
        else if (phase == ConnectionPhase.Ready && _consent?.ToolsEnabled == true) status = "已连接 · 本机工具已开启";
        else status = ConnectionText.Of(phase, null);
        // Signed-in state, the tools switch and the computer authorization text are passed along
        // with the status each time.
        _tray.Refresh(status, _session?.Session is not null, _consent?.ToolsEnabled == true, ComputerAuthStatus());
    }

    /// <summary>
    /// Every blocked call is logged, but the tray notice is limited to one per two minutes.
    /// </summary>
    private void NoteBlocked(LocalMethod method)
    {
        DiagnosticLog.Write("local", "总开关关着，拒绝了 " + LocalMethods.Wire(method));
        // 两分钟内只提醒一次
        var now = DateTimeOffset.UtcNow;
        // With a notice at 10:00:00, a call at 10:01:30 is only logged, while one at 10:02:00
        // posts again and resets the window.
        if (now - _lastBlockedNotice < TimeSpan.FromMinutes(2)) return;
        _lastBlockedNotice = now;
        _tray?.Post("助手想操作这台电脑", "本机工具还没打开。在客户端的「设置」里勾上「允许助手使用本机工具」。", null);
    }

    /// <summary>
    /// Opens the pending link only once both the main window and the model exist. The link is taken
    /// and cleared first, then opened at Background priority after showing the window.
    /// </summary>
    private void DispatchDeepLink()
    {
        var link = _pendingDeepLink;
        if (link is null || _main is null || _model is null) return;
        _pendingDeepLink = null;
        var model = _model;
        Dispatcher.InvokeAsync(() =>
        {
            ShowMain();
            // Unknown links are logged and dropped, not kept for later.
            var opened = model.OpenDeepLink(link);
            DiagnosticLog.Write("deeplink", opened ? "打开 " + link : "不认识的链接，丢掉：" + link);
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Does nothing before a main window exists or after CloseMain; otherwise it shows,
    /// un-minimizes and activates the window.
    /// </summary>
    private void ShowMain()
    {
        if (_main is null) return;
        _main.Show();
        if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
        _main.Activate();
    }

    /// <summary>
    /// An attachment download that needs sign-in signs out fully with a reason, which then shows on
    /// the way back to login.
    /// </summary>
    private void OnAttachmentSignIn()
    {
        _ = SignOutAsync("登录已失效，请重新登录");
    }

    /// <summary>
    /// Notices stop before the session signs out, so no poll runs with a token being revoked. The
    /// auth client is passed here, while account deletion and account switching pass null.
    /// </summary>
    private async Task SignOutAsync(string reason)
    {
        _notices?.Stop();
        await _session.SignOutAsync(_auth, CancellationToken.None);
        AttachmentFetcher.Clear();
        await ReturnToLoginAsync(reason);
    }

    /// <summary>
    /// The server account is already gone, so local data is cleared without the auth client. A
    /// dialog shows the server's message, or a default title when it is blank, before login
    /// returns.
    /// </summary>
    private async Task AccountDeletedAsync(string message)
    {
        DiagnosticLog.Write("auth", "账号已在服务端注销，清理本机数据");
        await _session.SignOutAsync(null, CancellationToken.None);
        AttachmentFetcher.Clear();
        CloseMain();
        MessageDialog.Notify(null, string.IsNullOrWhiteSpace(message) ? "账号已注销" : message, "");
        await LoginOrExitAsync();
    }

    /// <summary>
    /// The sign-out dialog is skipped for an empty reason and for the user-initiated reason; any
    /// other reason is shown before the login prompt.
    /// </summary>
    private async Task ReturnToLoginAsync(string reason)
    {
        CloseMain();
        if (reason.Length > 0 && reason != "用户主动退出")
            MessageDialog.Notify(null, "已退出登录", reason);
        await LoginOrExitAsync();
    }

    /// <summary>
    /// Stops notices, closes any open notice card and the main window, and clears _main and
    /// MainWindow, so ShowMain and DispatchDeepLink do nothing until the next OpenMain.
    /// </summary>
    private void CloseMain()
    {
        _notices?.Stop();
        var dialog = _noticeDialog;
        if (dialog is not null)
        {
            // Cleared before Close, so the card's Closed handler sees a different value and does
            // not show the next notice.
            _noticeDialog = null;
            dialog.Close(false);
        }
        if (_main is null) return;
        _main.ExitRequested = true;
        _main.Close();
        _main = null;
        MainWindow = null;
    }

    /// <summary>
    /// Drafts and session state are flushed before windows close and the process shuts down.
    /// </summary>
    private void ExitApp()
    {
        _model?.FlushDraft();
        _session?.Flush();
        CloseMain();
        Shutdown();
    }

    /// <summary>
    /// The static power event is unhooked, state is flushed once more, and owned services and HTTP
    /// clients are disposed. The single-instance guard is released last, before the base exit.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        _model?.FlushDraft();
        _session?.Flush();
        _session?.StopAsync();
        _update?.Dispose();
        _appearance?.Dispose();
        _tray?.Dispose();
        _http?.Dispose();
        _avatarHttp?.Dispose();
        _guard?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Wraps an action as IDisposable; each Dispose call runs the action again.
    /// </summary>
    private sealed class CallbackDisposable : IDisposable
    {
        private readonly Action _dispose;

        public CallbackDisposable(Action dispose)
        {
            _dispose = dispose;
        }

        public void Dispose() => _dispose();
    }
}
