/*
 * Lets the user invite a colleague. LoadAsync fetches candidates from the view model into _all,
 * and Filter narrows that list by the search text into the People list. An invite is sent either
 * for the selected person or for a typed username, and the Result line reports success or failure.
 * A successful invite removes that person from _all, so the list stops offering them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EllaRa.App.ViewModels;
using EllaRa.Core.Protocol;

namespace EllaRa.App.Views;

/// <summary>群设置里「邀请同事」的弹层：从同事名单里挑一位，或直接输入用户名。</summary>
public partial class InviteColleagueWindow : DialogPanel
{
    private readonly MainViewModel _model;
    /// <summary>加载到的全部候选；搜索只在这里面筛。</summary>
    private IReadOnlyList<WebDirectoryPerson> _all = [];

    public InviteColleagueWindow(MainViewModel model)
    {
        InitializeComponent();
        _model = model;
        DataContext = model;
        Title = model.InviteColleagueLabel;
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        // While loading, the retry button is hidden and search is disabled. Afterwards search is
        // only enabled when there is something to filter.
        Retry.Visibility = Visibility.Collapsed;
        Search.IsEnabled = false;
        ShowStatus("正在加载同事名单…", "MutedText");
        var (people, error) = await _model.LoadColleaguesAsync();
        _all = people;
        Search.IsEnabled = people.Count > 0;
        // An error is shown only when no people came back at all; with a non-empty list any error
        // is ignored.
        if (error is not null && people.Count == 0)
        {
            ShowStatus(error, "DangerText");
            Retry.Visibility = Visibility.Visible;
        }
        else if (people.Count == 0)
        {
            ShowStatus("没有可邀请的同事，可以直接输入对方的用户名邀请", "MutedText");
        }
        else
        {
            Status.Visibility = Visibility.Collapsed;
        }
        // Re-applies whatever is already in the search box to the newly loaded list.
        Filter();
    }

    private void ShowStatus(string text, string brushKey)
    {
        Status.Text = text;
        Status.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        Status.Visibility = Visibility.Visible;
    }

    private void ShowResult(string text, string brushKey)
    {
        Result.Text = text;
        Result.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        Result.Visibility = Visibility.Visible;
    }

    /// <summary>按名字、用户名、部门筛。</summary>
    private void Filter()
    {
        var query = Search.Text.Trim();
        // An empty query shows everything. Otherwise a person matches if the query appears
        // anywhere, ignoring case, in the name, username or department; for example "sal" matches
        // the department "Sales".
        People.ItemsSource = query.Length == 0
            ? _all
            : _all.Where(person => person.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || person.Username.Contains(query, StringComparison.OrdinalIgnoreCase)
                || person.Department.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        // Replacing ItemsSource can drop the selection, so the Invite button is re-evaluated after
        // each filter.
        Invite.IsEnabled = People.SelectedItem is WebDirectoryPerson;
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e) => Filter();

    private void OnRetry(object sender, RoutedEventArgs e) => _ = LoadAsync();

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        => Invite.IsEnabled = People.SelectedItem is WebDirectoryPerson;

    private async void OnInvite(object sender, RoutedEventArgs e)
    {
        if (People.SelectedItem is not WebDirectoryPerson person) return;
        Invite.IsEnabled = false;
        // Falls back to the username when the person has no display name.
        var name = person.Name.Length > 0 ? person.Name : person.Username;
        // Invite stays disabled while the call runs. Filter at the end re-enables it only if
        // something is still selected, and after a successful invite the person may no longer be
        // in the list.
        if (await _model.InviteColleagueAsync(person))
        {
            // 发出去的就从名单里拿掉，免得重复邀请。
            _all = _all.Where(candidate => candidate.Id != person.Id).ToList();
            ShowResult($"已邀请「{name}」", "MutedText");
        }
        else
        {
            ShowResult("邀请没发出去，检查一下连接状态。", "DangerText");
        }
        Filter();
    }

    private async void OnInviteByName(object sender, RoutedEventArgs e)
    {
        var username = Username.Text.Trim();
        if (username.Length == 0) return;
        InviteByName.IsEnabled = false;
        if (await _model.InviteByUsernameAsync(username))
        {
            Username.Text = string.Empty;
            ShowResult($"已邀请「{username}」", "MutedText");
        }
        else
        {
            ShowResult("邀请没发出去，检查一下连接状态。", "DangerText");
        }
        // The by-name button is always re-enabled, whatever the outcome, unlike Invite, which
        // depends on the selection.
        InviteByName.IsEnabled = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();
}
