/*
 * Code-behind for the change-password panel. OnSubmit validates locally, awaits the supplied
 * change delegate, and then either shows an inline error for a retry or stores the outcome and
 * closes. A _busy flag, set around the await, disables the inputs and buttons. It also blocks a
 * second submit and any attempt to close the panel.
 */
using System.ComponentModel;
using System.Windows;
using EllaRa.Core.Net;

namespace EllaRa.App.Views;

/// <summary>
/// 修改密码（主窗口里的对话面板）：当前密码 + 两次新密码，先按 <see cref="PasswordChange.Check"/> 做本机校验，
/// 再交给调用方提交。没改成就在面板里显示原因、留着重试；改成了（或者登录已失效）就关掉，
/// 结论放在 <see cref="Outcome"/> 里由主窗口处理。取消时 <see cref="Outcome"/> 为 null。
/// </summary>
public partial class ChangePasswordWindow : DialogPanel
{
    private readonly Func<string, string, Task<PasswordChangeOutcome>> _change;
    private bool _busy;

    public ChangePasswordWindow(Func<string, string, Task<PasswordChangeOutcome>> change)
    {
        InitializeComponent();
        _change = change;
        Title = PasswordChangeCopy.Title;
        Headline.Text = PasswordChangeCopy.Title;
        Body.Text = PasswordChangeCopy.Lead;
        NextLabel.Text = PasswordChangeCopy.Next;
        Watermark.SetText(ConfirmInput, PasswordChangeCopy.Confirm);
        Hint.Text = PasswordChangeCopy.Hint;
        CancelButton.Content = PasswordChangeCopy.Cancel;
        SubmitButton.Content = PasswordChangeCopy.Button;
        Closing += OnClosing;
        Loaded += (_, _) => CurrentInput.Focus();
    }

    /// <summary>服务器给的结论；取消或没提交过为 null。</summary>
    public PasswordChangeOutcome? Outcome { get; private set; }

    private void OnInputChanged(object sender, RoutedEventArgs e)
    {
        // Editing any field clears the previous error. Submit needs both the current and the new
        // password; the confirmation is checked only at submit.
        SubmitButton.IsEnabled = !_busy && CurrentInput.Password.Length > 0 && NextInput.Password.Length > 0;
        ShowError(null);
    }

    private async void OnSubmit(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var current = CurrentInput.Password;
        var next = NextInput.Password;
        if (current.Length == 0)
        {
            ShowError("请填写当前密码");
            CurrentInput.Focus();
            return;
        }
        // A non-null result from Check is the message to show next to the new-password field.
        if (PasswordChange.Check(next, ConfirmInput.Password) is { } problem)
        {
            ShowError(problem);
            NextInput.Focus();
            return;
        }
        // The comparison is ordinal, so a new password that differs only in letter case is
        // accepted.
        if (string.Equals(current, next, StringComparison.Ordinal))
        {
            ShowError(PasswordChangeCopy.Same);
            NextInput.Focus();
            return;
        }

        SetBusy(true);
        PasswordChangeOutcome outcome;
        try { outcome = await _change(current, next); }
        catch (Exception) { outcome = PasswordChangeOutcome.Network; }
        SetBusy(false);

        // A failed outcome keeps the panel open for a retry. Any other kind is recorded in Outcome
        // before the panel closes.
        if (outcome.Kind == PasswordChangeKind.Failed)
        {
            ShowError(outcome.InlineError);
            CurrentInput.Focus();
            return;
        }
        Outcome = outcome;
        if (outcome.Kind == PasswordChangeKind.NeedsSignIn)
        {
            // 主窗口只处理「改好了」和「登录失效」两种：这一种在这里告诉人
            MessageDialog.Notify(Window.GetWindow(this), PasswordChangeCopy.DoneTitle, outcome.Message);
        }
        Close();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        SubmitButton.Content = busy ? PasswordChangeCopy.Working : PasswordChangeCopy.Button;
        // This uses the same rule as OnInputChanged, so leaving the busy state restores the button
        // state the inputs call for.
        SubmitButton.IsEnabled = !busy && CurrentInput.Password.Length > 0 && NextInput.Password.Length > 0;
        CurrentInput.IsEnabled = NextInput.IsEnabled = ConfirmInput.IsEnabled = !busy;
        CancelButton.IsEnabled = !busy;
    }

    private void ShowError(string? text)
    {
        ErrorText.Text = text ?? string.Empty;
        ErrorText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    // 提交中不让关：结论无处报告，人会以为没改成而重试
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_busy) e.Cancel = true;
    }
}
