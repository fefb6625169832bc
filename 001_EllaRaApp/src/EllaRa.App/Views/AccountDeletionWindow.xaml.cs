/*
 * Runs a password-confirmed account deletion. The caller injects the delete call, which receives
 * the typed password, and the window only reports the outcome. The delete button is enabled only
 * while the password is non-empty and no request is running, and a second confirmation comes
 * before the call. On success DoneMessage takes the outcome's message and the dialog returns true.
 * On failure the inline error shows and the password is selected for retyping. While a request
 * runs, cancelling and closing are blocked.
 */
using System.Windows;
using EllaRa.Core.Net;

namespace EllaRa.App.Views;

/// <summary>
/// 注销账号：要求输入当前密码再次确认（独立对话框）。这里只报告结果。
/// </summary>
public partial class AccountDeletionWindow : Window
{
    private readonly Func<string, Task<AccountDeletionOutcome>> _delete;
    private bool _busy;

    public string DoneMessage { get; private set; } = "账号已注销";

    public AccountDeletionWindow(Func<string, Task<AccountDeletionOutcome>> delete)
    {
        InitializeComponent();
        _delete = delete;
        Title = "注销账号";
        Headline.Text = "注销账号";
        Body.Text = "永久删除这个账号、你自己创建的 Agent、所有对话和设备登录，无法恢复。管理员分配给你的 Agent 只会解除绑定。";
        Placeholder.Text = "输入当前密码以确认";
        CancelButton.Content = "取消";
        DeleteButton.Content = "注销账号";
        Loaded += (_, _) => PasswordInput.Focus();
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        // Every edit clears the previous error and re-checks the button, which cannot re-enable
        // during a running request.
        var empty = PasswordInput.Password.Length == 0;
        Placeholder.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        DeleteButton.IsEnabled = !empty && !_busy;
        ShowError(null);
    }

    private async void OnDelete(object sender, RoutedEventArgs e)
    {
        var password = PasswordInput.Password;
        if (_busy || password.Length == 0) return;
        if (!MessageDialog.Confirm(this, "永久注销账号？", "账号、你自己创建的 Agent、所有对话和设备登录都会被删除，无法恢复。",
                "永久注销", "取消", danger: true)) return;
        SetBusy(true);
        AccountDeletionOutcome outcome;
        try { outcome = await _delete(password); }
        catch (Exception) { outcome = AccountDeletionOutcome.Network; }
        if (outcome.IsDeleted)
        {
            DoneMessage = outcome.Message;
            // Setting DialogResult closes the window while _busy is still true; OnClosing lets the
            // close through because DialogResult is no longer null.
            DialogResult = true;
            return;
        }
        SetBusy(false);
        ShowError(outcome.InlineError);
        PasswordInput.SelectAll();
        PasswordInput.Focus();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        DeleteButton.Content = busy ? "正在注销…" : "注销账号";
        DeleteButton.IsEnabled = !busy && PasswordInput.Password.Length > 0;
        PasswordInput.IsEnabled = !busy;
        CancelButton.IsEnabled = !busy;
    }

    private void ShowError(string? text)
    {
        ErrorText.Text = text ?? string.Empty;
        ErrorText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        DialogResult = false;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // 提交中不让离开（否则注销结果无处报告 —— 用户可能以为没成功而重试）。
        if (_busy && DialogResult is null) e.Cancel = true;
        base.OnClosing(e);
    }
}
