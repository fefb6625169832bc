/*
 * Confirms deleting one agent and collects which asset kinds to retire. The constructor fills the
 * headline and body, subscribes to the view model's asset-change event and, once loaded, renders
 * whatever stats are already cached before requesting fresh ones for this agent. Each matching
 * change re-renders on the UI thread. Ticking site, repo or shared boxes relabels the confirm
 * button, and confirm records the ticked kinds before closing with a true result that Show hands
 * back.
 */
using System.Windows;
using EllaRa.App.ViewModels;
using EllaRa.Core.App;
using EllaRa.Core.Protocol;

namespace EllaRa.App.Views;

/// Confirmation for deleting (soft) an agent, with the assets-on-exit choice where the agent produced any: sites,
/// repos, shared-space writes, workspace files.
public partial class AgentDeleteDialog : Window
{
    private readonly MainViewModel _model;
    private readonly AgentSummary _agent;

    /// Set on confirm — the ids of the asset kinds the user chose to retire. Empty when none were ticked.
    public IReadOnlyList<string> ChosenAssets { get; private set; } = Array.Empty<string>();

    public AgentDeleteDialog(MainViewModel model, AgentSummary agent, bool fromSidebar = false)
    {
        InitializeComponent();
        _model = model;
        _agent = agent;
        Headline.Text = AgentDeleteCopy.Title(agent.DisplayName);
        Body.Text = AgentDeleteCopy.BodyFor(agent.DisplayName) + (fromSidebar ? "\n如果以后可能还用，建议隐藏而不是删除。" : string.Empty);
        // The handler is detached on Closed, so later asset updates no longer reach this dialog.
        _model.AgentAssetsChanged += OnAssetsChanged;
        Closed += (_, _) => _model.AgentAssetsChanged -= OnAssetsChanged;
        Loaded += async (_, _) =>
        {
            // Rendering first shows any stats or error already cached; the fresh result arrives
            // later through AgentAssetsChanged.
            Render();
            await _model.RequestAgentAssetsAsync(agent.Id);
        };
    }

    /// Opens the dialog modally (owned by <paramref name="owner"/> when it is loaded) and returns whether the user
    /// confirmed, together with the asset kinds chosen for retirement.
    public static (bool Confirmed, IReadOnlyList<string> ChosenAssets) Show(Window? owner, MainViewModel model, AgentSummary agent, bool fromSidebar = false)
    {
        var dialog = new AgentDeleteDialog(model, agent, fromSidebar);
        // An owner that is missing or not yet loaded leaves the dialog unowned.
        if (owner is not null && owner.IsLoaded) dialog.Owner = owner;
        bool? confirmed = dialog.ShowDialog();
        // A null dialog result counts as not confirmed, and ChosenAssets stays empty unless
        // OnConfirm ran.
        return (confirmed ?? false, dialog.ChosenAssets);
    }

    private void OnAssetsChanged(string agentId)
    {
        // The event is raised for every agent, so only this agent's id, compared
        // case-insensitively, triggers a re-render.
        if (!string.Equals(agentId, _agent.Id, StringComparison.OrdinalIgnoreCase)) return;
        // Invoke runs Render on the dialog's own thread, whatever thread raises the event.
        Dispatcher.Invoke(Render);
    }

    private void Render()
    {
        // Cached stats win over a stored error; with neither, the status text is left as it is.
        if (_model.AgentAssets.TryGetValue(_agent.Id, out var stats))
        {
            if (stats.IsEmpty)
            {
                Status.Text = "没有发布过站点、没有建过仓库、共享空间里也没有它的文件。";
            }
            else
            {
                // Each section shows only when its count is positive. For example, 5 sites give a
                // title counting 5 but list just the first 3 URLs.
                Status.Visibility = Visibility.Collapsed;
                if (stats.WorkspaceFiles > 0)
                {
                    Workspace.Text = $"工作目录 {stats.WorkspaceFiles} 个文件({AgentDeleteCopy.Bytes(stats.WorkspaceBytes)})— 随 Agent 一起归档 90 天";
                    Workspace.Visibility = Visibility.Visible;
                }
                if (stats.Sites.Count > 0)
                {
                    SitesTitle.Text = $"发布的网站 / 系统 {stats.Sites.Count} 个 — 下线并归档";
                    SitesLines.Text = string.Join("\n", stats.Sites.Take(3).Select(static s => s.Url));
                    SitesBox.Visibility = Visibility.Visible;
                }
                if (stats.Repos.Count > 0)
                {
                    ReposTitle.Text = $"Git 仓库 {stats.Repos.Count} 个 — 置为归档(只读,可恢复)";
                    ReposLines.Text = string.Join("\n", stats.Repos.Take(3).Select(static r => r.Path));
                    ReposBox.Visibility = Visibility.Visible;
                }
                if (stats.SharedFiles > 0)
                {
                    SharedTitle.Text = $"共享空间里它写的文件 {stats.SharedFiles} 个 — 移入归档区";
                    SharedBox.Visibility = Visibility.Visible;
                }
                Hint.Text = "默认全部保留。勾选的也不会立刻删除，而是下线/归档 90 天，管理员可恢复。";
                Hint.Visibility = Visibility.Visible;
            }
            return;
        }
        // An error does not block confirming; the status line only reports it.
        if (_model.AgentAssetsErrors.TryGetValue(_agent.Id, out var error))
        {
            Status.Text = "清单读取失败:" + error + "。仍可删除 Agent,成果全部保留。";
        }
    }

    private void OnAssetToggled(object sender, RoutedEventArgs e)
    {
        ConfirmButton.Content = AgentDeleteCopy.ConfirmLabel(AnyAssetChecked());
    }

    /// <summary>
    /// Workspace files have no checkbox, so they never affect this label or ChosenAssets.
    /// </summary>
    private bool AnyAssetChecked() => SitesBox.IsChecked == true || ReposBox.IsChecked == true || SharedBox.IsChecked == true;

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        var picks = new List<string>();
        if (SitesBox.IsChecked == true) picks.Add("sites");
        if (ReposBox.IsChecked == true) picks.Add("repos");
        if (SharedBox.IsChecked == true) picks.Add("shared");
        // ChosenAssets is set before the dialog result so Show can read it after ShowDialog
        // returns.
        ChosenAssets = picks;
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
