using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using EllaRa.App.Services;
using EllaRa.Core.App;
using EllaRa.Core.Protocol;

namespace EllaRa.App.Views;

/// <summary>
/// 关于本应用：Logo，名称、版本、版权。底部是官方帮助中心按钮和查看日志。
/// </summary>
public partial class AboutWindow : DialogPanel
{
    public const string HelpCenterUrl = "https://dou.cybelor.example/claw-lab";

    public AboutWindow()
    {
        InitializeComponent();
        Version.Text = "版本 " + AppIdentity.Version;
        // The prerelease badge sets both the window title and the product name; otherwise both
        // keep what they held after InitializeComponent.
        if (PrereleaseBadge.Shown)
        {
            Title = "关于 DOU 预发布";
            ProductName.Text = "DOU 预发布";
        }
        // The year is read from the local clock each time the window is built, so it is never
        // fixed when the program is compiled.
        Copyright.Text = $"© {DateTime.Now.Year} BRATANIA";
        try
        {
            Logo.Source = new BitmapImage(new Uri("pack://application:,,,/EllaRa;component/EllaRa-mascot.png"));
        }
        catch (Exception ex) when (ex is IOException or UriFormatException or NotSupportedException)
        {
            // A missing or unreadable logo is only logged, and the dialog still opens without it.
            DiagnosticLog.Write("about", "logo 读不到：" + ex.Message);
        }
    }

    public static void OpenHelpCenter()
    {
        try
        {
            // UseShellExecute lets the shell open the address with the default handler; without it
            // Process.Start would try to run the address as an executable and fail.
            Process.Start(new ProcessStartInfo(HelpCenterUrl) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            MessageDialog.Notify(null, "打不开浏览器", $"请手动访问 {HelpCenterUrl}");
        }
    }

    public static void RevealInExplorer(string path)
    {
        try
        {
            // For an existing file, explorer opens its folder with the file selected. Otherwise it
            // opens the parent folder, and nothing happens when that folder is also missing or the
            // path has no directory part.
            if (File.Exists(path))
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
            else
            {
                var folder = Path.GetDirectoryName(path);
                if (folder != null && Directory.Exists(folder))
                    Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
            }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            MessageDialog.Notify(null, "打不开资源管理器", ex.Message);
        }
    }

    private void OnHelp(object sender, RoutedEventArgs e) => OpenHelpCenter();
    private void OnLogs(object sender, RoutedEventArgs e) => RevealInExplorer(DiagnosticLog.Path);
    private void OnClose(object sender, RoutedEventArgs e) => Close();
    private void OnUsageHelp(object sender, RoutedEventArgs e)
        => MessageDialog.Notify(null, "使用帮助", SettingsCopy.UsageHelp);

    private void OnPrivacy(object sender, RoutedEventArgs e)
        => MessageDialog.Notify(null, "隐私与本机数据",
            "登录凭据用 Windows 数据保护（DPAPI）按当前 Windows 账号加密保存在本机。对话缓存按账号加密隔离，草稿按账号隔离。退出后清除登录凭据与当前界面数据，不删除云端历史。\n\n通知可以在「设置 › 通知」里关掉消息内容，只显示助手名称和通用新消息提示。文件只在你选择后读取和上传。");
}
