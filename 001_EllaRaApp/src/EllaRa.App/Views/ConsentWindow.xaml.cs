/*
 * Fills the consent prompt from a LocalConsentRequest and records the user's answer in Decision.
 * Decision starts as Deny, so closing the window without pressing Allow leaves a refusal for the
 * caller to read.
 */
using System.Windows;
using EllaRa.App.Services;
using EllaRa.Core.LocalHost;

namespace EllaRa.App.Views;

/// <summary>
/// 敏感动作的用户确认弹窗。没有"默认同意"——点关闭或超时都按拒绝处理。
/// </summary>
public partial class ConsentWindow : Window
{
    public ConsentDecision Decision { get; private set; } = ConsentDecision.Deny;

    public ConsentWindow(LocalConsentRequest request)
    {
        InitializeComponent();

        // The int cast truncates minutes: an AnswerWindow of 90 seconds shows 1.
        TimeoutNote.Text = "拒绝后，助手会收到 denied。" +
                           $"{(int)DesktopConsentPrompt.AnswerWindow.TotalMinutes} 分钟内没有操作，会自动按「拒绝」处理。";

        Headline.Text = "助手想在这台电脑上" + request.Title;
        DetailLabel.Text = request.DetailLabel;
        // 没有详情时明说，别留一个空框
        Detail.Text = request.Detail.Length > 0 ? request.Detail : "（没有更多信息）";

        if (request.Sensitive) SensitiveNote.Visibility = Visibility.Visible;
        Remember.Visibility = request.CanRemember ? Visibility.Visible : Visibility.Collapsed;
    }

    void OnAllow(object sender, RoutedEventArgs e)
    {
        // A checked Remember box raises the grant from once to the session; setting DialogResult
        // ends a ShowDialog call.
        Decision = Remember.IsChecked == true
            ? ConsentDecision.AllowForSession
            : ConsentDecision.AllowOnce;
        DialogResult = true;
    }

    void OnDeny(object sender, RoutedEventArgs e)
    {
        Decision = ConsentDecision.Deny;
        DialogResult = false;
    }
}
