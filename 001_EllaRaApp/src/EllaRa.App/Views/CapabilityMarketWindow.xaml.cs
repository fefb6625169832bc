/*
 * Code-behind for the market dialog panel. It builds the market view-model and hands it delegates
 * for opening a browser and copying text. Radio-button changes for tab, sort and skill detail tab
 * are forwarded into view-model properties. The private-skills panel's visibility is recomputed
 * whenever that row collection changes, and the view-model is detached when the panel closes. A
 * link that cannot be opened in a browser is shown as a notice with the raw address.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using EllaRa.App.ViewModels;
using EllaRa.Core.Capabilities;

namespace EllaRa.App.Views;

/// <summary>
/// 市场弹层：插件、技能货架、Bot 模板三个分栏，外加详情、补配置、已安装几页。
/// 状态全部在 <see cref="CapabilityMarketViewModel"/>，这里只负责把它摆出来、把浏览器和剪贴板交给它用。
/// 设置页「凭据」和模板链接也从这里进来（<see cref="ShowCredentialSetup"/> / <see cref="ShowBotTemplate"/>）。
/// </summary>
public partial class CapabilityMarketWindow : DialogPanel
{
    private readonly CapabilityMarketViewModel _market;

    public CapabilityMarketWindow(MainViewModel model)
    {
        InitializeComponent();
        Title = "市场";
        _market = new CapabilityMarketViewModel(model)
        {
            OpenBrowser = OpenAuthPage,
            CopyTextRequested = CopyText,
        };
        // 分栏的勾选跟着 ShowsMcpTab / ShowsSkillTab / ShowsBotTab 走（XAML 单向绑定）
        DataContext = _market;
        // The handler is subscribed before the first call below, so the panel starts in the right
        // state and also follows later changes.
        _market.PrivateSkillRows.CollectionChanged += (_, _) => SyncPrivateSkills();
        SyncPrivateSkills();
        Closed += (_, _) => _market.Detach();
    }

    /// <summary>设置页「凭据」点进来：切到插件分栏，打开这一条的配置（或详情）。</summary>
    public void ShowCredentialSetup(string key) => _market.ShowCredentialSetup(key);

    /// <summary>模板链接点进来：打开这份 Bot 模板的详情（本地没有就去取）。</summary>
    public void ShowBotTemplate(string templateId) => _market.ShowBotTemplate(templateId);

    /// <summary>
    /// 用系统浏览器打开授权页 / 说明页。只放行 http(s) 地址；打不开返回 false，
    /// 调用方据此把地址原样亮给用户。
    /// </summary>
    public static bool OpenAuthPage(string url)
    {
        // Only absolute http and https URIs reach the shell. Anything else, such as a file path or
        // another scheme, returns false without launching.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http")) return false;
        try
        {
            // UseShellExecute hands the URL to the system's default handler. The returned process
            // object, if any, is disposed at once because nothing waits on it.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    private static bool CopyText(string text)
    {
        try
        {
            Clipboard.SetText(text);
            return true;
        }
        catch (COMException)
        {
            // 剪贴板被别的程序占着。
            return false;
        }
    }

    private void SyncPrivateSkills() =>
        PrivateSkillsPanel.Visibility = _market.PrivateSkillRows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    private void OnTabChecked(object sender, RoutedEventArgs e)
    {
        // _market is still null if this fires during InitializeComponent, before the constructor
        // assigns it.
        if (_market is null) return;
        // Any sender other than the skill or bot tab falls through to the plugin tab.
        _market.Tab = ReferenceEquals(sender, SkillTab) ? MarketTab.Skill
            : ReferenceEquals(sender, BotTab) ? MarketTab.Bot
            : MarketTab.Mcp;
    }

    private void OnSortChecked(object sender, RoutedEventArgs e)
    {
        if (_market is null) return;
        _market.SkillSort = ReferenceEquals(sender, SortPopular) ? SkillHubSort.Popular
            : ReferenceEquals(sender, SortNewest) ? SkillHubSort.Newest
            : SkillHubSort.Featured;
    }

    private void OnSkillDetailTabChecked(object sender, RoutedEventArgs e)
    {
        if (_market is null) return;
        _market.PickSkillDetailTab(ReferenceEquals(sender, FilesTab)
            ? CapabilityMarketViewModel.SkillFilesTab
            : CapabilityMarketViewModel.SkillReadmeTab);
    }

    private void OnOpenSkillHubSearch(object sender, RoutedEventArgs e) => OpenOrNotice(_market.SkillHubSearchUrl);

    private void OnOpenDetailDoc(object sender, RoutedEventArgs e)
    {
        if (_market.Detail?.DocUrl is { } url) OpenOrNotice(url);
    }

    private void OnOpenHubPage(object sender, RoutedEventArgs e)
    {
        if (_market.Detail?.HubUrl is { } url) OpenOrNotice(url);
    }

    private void OpenOrNotice(string url)
    {
        if (!OpenAuthPage(url)) _market.ShowNotice("打不开浏览器，把这个地址贴进浏览器：" + url);
    }
}
