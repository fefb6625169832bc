using System.Windows;
using System.Windows.Controls;
using EllaRa.App.ViewModels;
using EllaRa.Core.Protocol;

namespace EllaRa.App.Views;

/// DialogPanel listing the agents, each row with a Delete action that confirms through AgentDeleteDialog and then calls
/// MainViewModel.DeleteAgentAsync.
public partial class AgentManagementWindow : DialogPanel
{
    private readonly MainViewModel _model;

    public AgentManagementWindow(MainViewModel model)
    {
        InitializeComponent();
        _model = model;
        DataContext = model;
    }

    private async void OnDelete(object sender, RoutedEventArgs e)
    {
        // Each row's button carries its AgentSummary in Tag. Any other sender is ignored.
        if (sender is not Button { Tag: AgentSummary agent }) return;
        var answer = AgentDeleteDialog.Show(OwnerWindow, _model, agent);
        if (!answer.Confirmed) return;
        // The chosen list may be empty, and the agent is still deleted.
        await _model.DeleteAgentAsync(agent.Id, answer.ChosenAssets);
    }
}
