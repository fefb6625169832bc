/*
 * Drives the sign-in screen and the registration branch that opens in the same area. Username
 * edits and password notifications refresh the login command, which is enabled only when both
 * inputs clean up to non-empty text. Signing in clears the error, marks the view busy and passes
 * the cleaned inputs and a device name to the auth client. On success it clears the password,
 * switches to the entering state and raises Succeeded; on failure it sets an error message. Both
 * the open flag and the child's IsDone changes re-evaluate the three derived screen flags and
 * raise ScreenChanged.
 */
using EllaRa.App.Services;
using EllaRa.Core.Net;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;

namespace EllaRa.App.ViewModels;

/// <summary>
/// 登录与注册视图模型。注册会在登录区打开一块由<see cref="Register"/>支撑的注册表单
/// （结果页作为一个状态留在同一处），屏状态依次为：
/// <c>ShowsLogin</c> → <c>ShowsRegisterForm</c> → <c>ShowsRegisterDone</c>。
/// </summary>
public sealed class LoginViewModel : Observable
{
    private readonly AuthClient _auth;
    private bool _busy;
    private bool _entering;
    private bool _registerOpen;
    private string _username = string.Empty;
    private string _error = string.Empty;

    /// <summary>
    /// 密码走视图的 <c>PasswordBox.Password</c>（安全输入控件，不暴露到绑定）。
    /// 由视图的密码变更事件写入，随后调用 <see cref="NotifyPasswordChanged"/> 刷新登录命令。
    /// </summary>
    public string Password { private get; set; } = string.Empty;

    /// <summary>启动自检得到的存储降级提示（空串表示存储正常）。</summary>
    public string StorageNotice { get; init; } = string.Empty;

    public LoginViewModel(AuthClient auth)
    {
        _auth = auth;
        // If either the normalized username or the password with line breaks stripped comes out
        // empty, the command stays disabled.
        LoginCommand = new AsyncCommand(SignInAsync, () =>
            LoginInput.NormalizeUsername(Username).Length > 0
            && LoginInput.StripLineBreaks(Password).Length > 0);
        Register = new RegisterViewModel(auth);
        // Cancelling only hides the branch; the child keeps its state until OpenRegister resets a
        // finished registration.
        Register.Cancelled += CloseRegister;
        // 注册成功 → IsDone 变化：注册子屏自身刷新，这里只需把屏状态重新求值。
        Register.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(RegisterViewModel.IsDone)) RaiseScreens();
        };
    }

    public AsyncCommand LoginCommand { get; }

    /// <summary>登录页所用的 <see cref="AuthClient"/>。</summary>
    public AuthClient Auth => _auth;

    /// <summary>注册子屏（<see cref="RegisterViewModel"/>）。</summary>
    public RegisterViewModel Register { get; }

    /// <summary>
    /// 环境条文案（<see cref="LoginInput.EnvironmentBadge"/>），按是否灰度环境生成。
    /// </summary>
    public string EnvironmentBadge => LoginInput.EnvironmentBadge(EllaRaApi.IsCanary);

    /// <summary>是否显示环境条（<see cref="EnvironmentBadge"/> 为 null 即隐藏）。</summary>
    public bool ShowsEnvironmentBadge => EnvironmentBadge is not null;

    /// <summary>登录成功后的进环境事件。</summary>
    public event Action<DesktopLoginSuccess>? Succeeded;

    /// <summary>屏状态（登录 / 注册表单 / 注册结果）变化——视图据此切换显示。</summary>
    public event Action? ScreenChanged;

    public string Username
    {
        get => _username;
        // The password is not bound, so this setter and NotifyPasswordChanged are the only places
        // that re-check the command.
        set { if (Set(ref _username, value)) LoginCommand.Refresh(); }
    }

    /// <summary>登录错误提示（空串表示无错误）。</summary>
    public string Error
    {
        get => _error;
        // HasError is derived from Error, so it is raised only when the text actually changes.
        private set { if (Set(ref _error, value)) Raise(nameof(HasError)); }
    }

    public bool HasError => Error.Length > 0;
    public bool HasStorageNotice => StorageNotice.Length > 0;

    public bool IsBusy
    {
        get => _busy;
        // IsIdle is derived, so it is raised together with each real change of IsBusy.
        private set { if (Set(ref _busy, value)) Raise(nameof(IsIdle)); }
    }

    public bool IsIdle => !IsBusy;

    /// <summary>
    /// 进环境迁移中。为 true 时 <see cref="IsBusy"/> 不在登录结束时复位，
    /// 按钮文字换成「正在进入…」。
    /// </summary>
    public bool IsEntering
    {
        get => _entering;
        private set => Set(ref _entering, value);
    }

    /// <summary>是否切到注册分支（登录区展开注册表单 / 注册结果）。</summary>
    public bool IsRegisterOpen
    {
        get => _registerOpen;
        private set { if (Set(ref _registerOpen, value)) RaiseScreens(); }
    }

    /// <summary>屏状态（派生）——登录表单。</summary>
    public bool ShowsLogin => !IsRegisterOpen;

    /// <summary>屏状态（派生）——注册表单（进行中）。</summary>
    public bool ShowsRegisterForm => IsRegisterOpen && !Register.IsDone;

    /// <summary>屏状态（派生）——注册结果。</summary>
    public bool ShowsRegisterDone => IsRegisterOpen && Register.IsDone;

    /// <summary>「没有账户？立即注册」：登录区展开注册表单，已完成的注册先重置。</summary>
    public void OpenRegister()
    {
        // Only a completed registration is reset; one still in progress reopens with whatever was
        // entered.
        if (Register.IsDone)
            Register.Reset();
        Error = string.Empty;
        Register.BeginLoadOptions();
        // Set last, so the screen flags are raised only after the error is cleared and option
        // loading has begun.
        IsRegisterOpen = true;
    }

    /// <summary>注册表单「取消」或注册结果「返回登录」。</summary>
    public void CloseRegister() => IsRegisterOpen = false;

    /// <summary>视图登录表单密码变更时调用：重新评估「登录」命令的可执行状态。</summary>
    public void NotifyPasswordChanged() => LoginCommand.Refresh();

    /// <summary>
    /// 预览专用：把一条登录错误放入视图。<b>非运行态入口</b>——运行时的
    /// <see cref="Error"/> 走 <see cref="LoginInput.WithEnvironmentHint"/> 组装。
    /// </summary>
    internal void SeedLoginErrorForPreview(string message, string code) =>
        Error = LoginInput.WithEnvironmentHint(message, code, EllaRaApi.IsCanary);

    /// <summary>
    /// 预览专用：把登录按钮钳成「正在进入…」态——
    /// <b>非运行态入口</b>（运行时由 <see cref="SignInAsync"/> 的成功路径置位）。
    /// </summary>
    internal void SeedEnteringForPreview()
    {
        IsBusy = true;
        IsEntering = true;
    }

    private void RaiseScreens()
    {
        Raise(nameof(ShowsLogin));
        Raise(nameof(ShowsRegisterForm));
        Raise(nameof(ShowsRegisterDone));
        // Raised after all three flags, so a ScreenChanged handler reads a consistent set.
        ScreenChanged?.Invoke();
    }

    private async Task SignInAsync()
    {
        Error = string.Empty;
        IsBusy = true;
        try
        {
            // The same cleanup as the can-execute check is applied here, so the values that were
            // validated are the ones sent.
            var outcome = await _auth.LoginAsync(
                LoginInput.NormalizeUsername(Username),
                LoginInput.StripLineBreaks(Password),
                AppPaths.Profile.DeviceName(Environment.MachineName));
            // Cleared only on success; after a failure the password is kept so the user can retry.
            Password = string.Empty;
            // Set before Succeeded is raised, so the finally block leaves IsBusy true and the
            // button shows the entering text while handlers run.
            IsEntering = true;
            Succeeded?.Invoke(outcome);
        }
        catch (AuthException ex)
        {
            DiagnosticLog.Write("login", $"失败 status={ex.Status} code={ex.Code}：{ex.Message}");
            // Auth failures keep the server message and code, combined with the environment hint;
            // any other exception gets a generic prefix.
            Error = LoginInput.WithEnvironmentHint(ex.Message, ex.Code, EllaRaApi.IsCanary);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Fault("login", ex);
            Error = "登录失败：" + ex.Message;
        }
        finally
        {
            // After a successful sign-in the busy state stays on, and nothing in this class clears
            // IsEntering again.
            if (!IsEntering) IsBusy = false;
        }
    }
}
