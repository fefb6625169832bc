/*
 * Hosts the login and register screens over a LoginViewModel. The password boxes have no binding,
 * so change handlers here push their contents into the view model. RunAsync shows the window and
 * returns the task of _result. OnSucceeded completes it with the login, the Closed handler
 * completes it with null, and whichever happens first decides the result. Closing also
 * unsubscribes the three model events that the constructor attached.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using EllaRa.App.ViewModels;
using EllaRa.Core.App;
using EllaRa.Core.Protocol;
using EllaRa.Core.Storage;

namespace EllaRa.App.Views;

/// <summary>
/// 登录 / 注册窗（程序没有可用快照时出现的第一扇窗）。界面只摆 <see cref="LoginViewModel"/>
/// 和它的 <see cref="RegisterViewModel"/>；密码框不走绑定，由这里在每次改动时交给视图模型。
/// <see cref="RunAsync"/> 在登录成功时给出登录结果（窗口先留着显示「正在进入…」，由调用方在主窗口起来后关掉），
/// 用户关窗则给 null。
/// </summary>
public partial class LoginWindow : Window
{
    private readonly LoginViewModel _model;
    /// <summary>
    /// Continuations run asynchronously so the caller's code after awaiting RunAsync does not run
    /// inside the TrySetResult call made from an event handler.
    /// </summary>
    private readonly TaskCompletionSource<DesktopLoginSuccess?> _result =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public LoginWindow(LoginViewModel model)
    {
        InitializeComponent();
        _model = model;
        DataContext = model;
        Title = Brand.WindowName;
        Headline.Text = "登录 " + Brand.WindowName;
        Subtitle.Text = AppPaths.Profile.IsTest ? AppPaths.Profile.DisplayName : "用你的账号登录这台电脑";
        PasswordHintText.Text = RegisterViewModel.PasswordHint;
        model.Succeeded += OnSucceeded;
        model.ScreenChanged += OnScreenChanged;
        model.PropertyChanged += OnModelChanged;
        Loaded += (_, _) => FocusFirstEmpty();
        Closed += (_, _) =>
        {
            model.Succeeded -= OnSucceeded;
            model.ScreenChanged -= OnScreenChanged;
            model.PropertyChanged -= OnModelChanged;
            // After a success this TrySetResult has no effect, so a window closed after logging in
            // still yields the login.
            _result.TrySetResult(null);
        };
    }

    /// <summary>显示窗口并等登录结果：成功是登录信息，关窗是 null。</summary>
    public Task<DesktopLoginSuccess?> RunAsync()
    {
        // Show only when not yet visible, so a second call just brings the window forward and
        // returns the same task.
        if (!IsVisible) Show();
        Activate();
        return _result.Task;
    }

    private void OnSucceeded(DesktopLoginSuccess login)
    {
        // 命令在界面线程上跑完才会触发；保险起见仍切回界面线程
        if (!Dispatcher.CheckAccess())
        {
            // Re-enters this method on the UI thread, then returns so the work is not done twice.
            Dispatcher.InvokeAsync(() => OnSucceeded(login));
            return;
        }
        // The typed password is cleared from the box once login has succeeded.
        PasswordInput.Clear();
        _result.TrySetResult(login);
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(LoginViewModel.IsBusy) or nameof(LoginViewModel.IsEntering))
        {
            // IsEntering takes precedence over IsBusy when choosing the button text.
            LoginButton.Content = _model.IsEntering ? "正在进入…" : _model.IsBusy ? "正在登录…" : "登录";
        }
        else if (e.PropertyName == nameof(LoginViewModel.HasError) && _model.HasError)
        {
            // 登录失败：等按钮和输入框恢复可用后，密码框全选，直接重输
            Dispatcher.InvokeAsync(() =>
            {
                PasswordInput.Focus();
                PasswordInput.SelectAll();
            }, DispatcherPriority.Input);
        }
    }

    private void OnScreenChanged()
    {
        // Both branches clear the two register password boxes, because nothing else resets them.
        if (_model.ShowsRegisterForm)
        {
            // 视图模型重置过的注册表单：密码框也清空
            RegisterPasswordInput.Clear();
            RegisterConfirmInput.Clear();
            // Focus is deferred through the dispatcher so it runs after the screen switch has been
            // applied.
            Dispatcher.InvokeAsync(() => InviteInput.Focus());
        }
        else if (_model.ShowsLogin)
        {
            RegisterPasswordInput.Clear();
            RegisterConfirmInput.Clear();
            Dispatcher.InvokeAsync(FocusFirstEmpty);
        }
    }

    private void FocusFirstEmpty()
    {
        // Only acts on the login screen. An empty username box takes focus first; otherwise the
        // password box does.
        if (!_model.ShowsLogin) return;
        if (UsernameInput.Text.Length == 0) UsernameInput.Focus();
        else PasswordInput.Focus();
    }

    private void OnLoginPasswordChanged(object sender, RoutedEventArgs e)
    {
        // The view model is notified after the new password is assigned.
        _model.Password = PasswordInput.Password;
        _model.NotifyPasswordChanged();
    }

    private void OnRegisterPasswordChanged(object sender, RoutedEventArgs e) =>
        _model.Register.Password = RegisterPasswordInput.Password;

    private void OnRegisterConfirmChanged(object sender, RoutedEventArgs e) =>
        _model.Register.ConfirmPassword = RegisterConfirmInput.Password;

    private void OnOpenRegister(object sender, RoutedEventArgs e) => _model.OpenRegister();

    private void OnCancelRegister(object sender, RoutedEventArgs e) => _model.Register.Cancel();

    private void OnBackToLogin(object sender, RoutedEventArgs e) => _model.CloseRegister();
}
