/*
 * Binds the window to MainViewModel and runs RefreshAccountDevicesCommand once during
 * construction, before the window is shown.
 */
using System.Windows;
using EllaRa.App.ViewModels;

namespace EllaRa.App.Views;

/// <summary>
/// 已登录设备总表。打开时先刷新一次设备列表。
/// </summary>
public partial class DevicesWindow : DialogPanel
{
    public DevicesWindow(MainViewModel model)
    {
        InitializeComponent();
        DataContext = model;
        model.RefreshAccountDevicesCommand.Execute(null);
    }

    void OnClose(object sender, RoutedEventArgs e) => Close();
}
