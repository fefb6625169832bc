/*
 * Lets the user change one agent's avatar through either a preset tab or an upload tab. The
 * constructor seeds the preview and rows from the agent's current look, opens the tab that matches
 * whether a custom image exists, and sets the reset button's visibility. Each later action awaits
 * the view model and then calls RefreshUpload, so the reset button follows HasCustomAvatarFor.
 */
using System.Windows;
using System.Windows.Controls;
using EllaRa.App.ViewModels;
using EllaRa.Core.Ui;

namespace EllaRa.App.Views;

/// Avatar picker for one agent: a preset tab (preview chip + preset rows) and an upload tab for a custom image, picked
/// or reset through MainViewModel.
public partial class AvatarPickerWindow : DialogPanel
{
    private readonly MainViewModel _model;

    public AvatarPickerWindow(MainViewModel model, string agentId)
    {
        _model = model;
        AgentId = agentId;
        InitializeComponent();
        var identity = model.AvatarLookFor(agentId);
        var preset = new DouPreset(identity.Shape, identity.Color);
        Preview.Expression = identity.Expression;
        Preview.Preset = preset;
        Rows.Preset = preset;
        Rows.PresetChanged += OnPicked;
        UploadAvatar.AgentId = agentId;
        // Open on the upload tab when the agent already has a custom image.
        if (model.HasCustomAvatarFor(agentId)) UploadTab.IsChecked = true;
        else BotTab.IsChecked = true;
        RefreshUpload();
    }

    public string AgentId { get; }

    private async void OnPicked(DouPreset preset)
    {
        // The preview changes before the await, so it follows the pick at once.
        Preview.Preset = preset;
        await _model.SetAvatarPresetAsync(AgentId, preset);
        RefreshUpload();
    }

    private void OnTabChanged(object sender, RoutedEventArgs e)
    {
        // Tab check events can fire during InitializeComponent, before the page elements exist.
        if (BotPage is null || UploadPage is null) return;
        var showBot = BotTab.IsChecked == true;
        BotPage.Visibility = showBot ? Visibility.Visible : Visibility.Collapsed;
        UploadPage.Visibility = showBot ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void OnPickImage(object sender, RoutedEventArgs e)
    {
        var picking = _model.PickAvatarForPersona(AgentId);
        // A null task skips straight to the final refresh; otherwise the button is refreshed both
        // before and after the await.
        if (picking is not null)
        {
            RefreshUpload();
            await picking;
        }
        RefreshUpload();
    }

    private async void OnResetImage(object sender, RoutedEventArgs e)
    {
        await _model.ResetAvatarForPersona(AgentId);
        RefreshUpload();
    }

    private void RefreshUpload() => ResetImage.Visibility = _model.HasCustomAvatarFor(AgentId) ? Visibility.Visible : Visibility.Collapsed;

    private void OnDone(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
