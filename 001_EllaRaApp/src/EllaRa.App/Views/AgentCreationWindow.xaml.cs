using System.Windows;
using EllaRa.App.ViewModels;
using EllaRa.Core.Protocol;
using EllaRa.Core.Ui;

namespace EllaRa.App.Views;

/// DialogPanel for creating an agent: name, description and a random avatar preset the user can change, handed to
/// MainViewModel.CreateAgentAsync. Closes itself once the view model reports the agent as created.
public partial class AgentCreationWindow : DialogPanel
{
    private readonly MainViewModel _model;

    public AgentCreationWindow(MainViewModel model)
    {
        InitializeComponent();
        _model = model;
        DataContext = model;
        Loaded += (_, _) => AgentName.Focus();
        var preset = DouAvatar.RandomPreset();
        AvatarRows.Preset = preset;
        AvatarPreview.Preset = preset;
        AvatarRows.PresetChanged += picked => AvatarPreview.Preset = picked;
        _model.AgentCreated += OnAgentCreated;
        Closed += (_, _) => _model.AgentCreated -= OnAgentCreated;
    }

    private void OnAgentCreated()
    {
        AgentName.Clear();
        AgentDescription.Clear();
        Close();
    }

    private async void OnCreate(object sender, RoutedEventArgs e)
    {
        await _model.CreateAgentAsync(
            name: AgentName.Text.Trim(),
            model: _model.SelectedCreateModel?.Ref ?? string.Empty,
            description: AgentPersona.Clip(AgentDescription.Text, 2000),
            tags: null,
            nodeId: _model.SelectedPlacement?.NodeId,
            avatarPreset: AvatarRows.Preset);
    }
}
