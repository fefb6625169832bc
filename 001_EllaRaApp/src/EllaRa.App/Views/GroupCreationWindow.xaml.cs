/*
 * Runs the picker dialog for creating a group chat. In multi mode (colleagues plus AI employees)
 * it loads a colleague directory in the background and keeps selection and search state in a
 * GroupColleagueSession. Colleague rows are rebuilt from that state, while AI employees are picked
 * in the Members list. UpdateChosen runs after every change to refresh the summary, the inline
 * hint and whether Create is enabled. OnCreate sorts the chosen agent ids into roster order,
 * passes them to the view model (with colleague ids in multi mode), and closes only if creation
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using EllaRa.App.ViewModels;
using EllaRa.Core.Chat;
using EllaRa.Core.Protocol;
using Point = System.Windows.Point;
using WpfPath = System.Windows.Shapes.Path;

namespace EllaRa.App.Views;

/// <summary>建群聊的选人弹层。</summary>
public partial class GroupCreationWindow : DialogPanel
{
    /// <summary>
    /// View model that supplies agents, colleague loading and the create calls; it is also set as
    /// the DataContext.
    /// </summary>
    private readonly MainViewModel _model;
    /// <summary>多人群聊模式（同事 + AI 员工）。</summary>
    private readonly bool _multi;
    /// <summary>
    /// One shared converter turns a user id into each avatar's fill brush.
    /// </summary>
    private static readonly AgentColorConverter ColorConverter = new();
    /// <summary>群同事选择状态（窗体级，跨 RenderColleagues 持久化）。</summary>
    internal GroupColleagueSession ColleagueSession => _colleagues;

    /// <summary>按给定名单和选择状态渲染成员行，供预览名单布局。</summary>
    internal void PreviewColleagues(
        IReadOnlyList<WebDirectoryPerson> people,
        params string[] selectedUserIds)
    {
        // The loading flag is cleared first; otherwise RenderColleaguesCore would show the loading
        // placeholder instead of rows.
        _colleaguesLoading = false;
        _colleagues.SetDirectory(people, null);
        // Selections are applied before rendering so each row is built with its IsSelected state
        // already set.
        foreach (var id in selectedUserIds)
            _colleagues.SetSelected(id, true);
        RenderColleagues();
        UpdateChosen();
    }

    /// <summary>
    /// Lives for the whole window, so selections survive every rebuild caused by search or reload.
    /// </summary>
    private readonly GroupColleagueSession _colleagues = new();
    /// <summary>群同事加载中。</summary>
    private bool _colleaguesLoading;
    /// <summary>正在按数据重建同事行；此时的切换是设值，不是用户点击。</summary>
    private bool _renderingColleagues;

    public GroupCreationWindow(MainViewModel model)
    {
        InitializeComponent();
        _model = model;
        DataContext = model;
        // Fixed at construction; every later branch between multi and single mode reads this
        // field.
        _multi = model.ShowsGroupColleaguePicker;
        if (_multi)
        {
            Subhead.Text = "选同事和 AI 员工；同事直接进群，对方只收到一条通知。";
            AgentHeading.Text = "选择 AI 员工";
            ColleagueSection.Visibility = Visibility.Visible;
            // The task is discarded, so the window opens right away and shows the loading
            // placeholder while the directory arrives.
            _ = LoadColleaguesAsync();
        }
        else if (model.SupportsGroupHumans)
        {
            Subhead.Text = "选择至少一个 Agent；只选一个时，建好后可以邀请同事进群，选多个时它们会分别参与回答。";
        }
        // Sets the initial summary and Create state for an empty selection.
        UpdateChosen();
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateChosen();

    private void OnColleagueSearchChanged(object sender, TextChangedEventArgs e)
    {
        // Search only applies to the colleague section, which is shown only in multi mode.
        if (!_multi) return;
        _colleagues.SetQuery(ColleagueSearch.Text);
        RenderColleagues();
    }

    private async Task LoadColleaguesAsync()
    {
        _colleaguesLoading = true;
        // Rendering in the loading state disables search and shows the placeholder until the await
        // completes.
        RenderColleagues();
        var (people, warning) = await _model.LoadGroupCreateColleaguesAsync();
        _colleaguesLoading = false;
        // The directory and any warning are stored before re-rendering, so the rebuild sees the
        // new list or error.
        _colleagues.SetDirectory(people, warning);
        RenderColleagues();
        // Counts can change after a load, so the summary and Create state are recomputed.
        UpdateChosen();
    }

    /// <summary>按当前状态重建同事行；勾选态由 GroupColleagueSession 持有。</summary>
    private void RenderColleagues()
    {
        // Raises the guard checked by OnColleagueToggled; the finally block lowers it even if
        // building rows throws.
        _renderingColleagues = true;
        try { RenderColleaguesCore(); }
        finally { _renderingColleagues = false; }
    }

    private void RenderColleaguesCore()
    {
        // Checks run in priority order (loading, error, empty directory, no match, rows), and each
        // one returns after adding its own content.
        Colleagues.Children.Clear();
        if (_colleaguesLoading)
        {
            ColleagueHint.Text = "正在加载…";
            ColleagueSearch.IsEnabled = false;
            Colleagues.Children.Add(StatusText("正在加载同事名单…", "MutedText"));
            return;
        }
        if (_colleagues.Error is { } error)
        {
            ColleagueHint.Text = string.Empty;
            ColleagueSearch.IsEnabled = false;
            var box = new StackPanel { Margin = new Thickness(4) };
            var message = new TextBlock
            {
                Text = error,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
            };
            message.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "DangerText");
            box.Children.Add(message);
            var retry = new Button
            {
                Style = (Style)FindResource("OutlineButton"),
                Content = "重试",
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 0),
                Padding = new Thickness(12, 4, 12, 4),
                FontSize = 12
            };
            // Retry reruns the whole load, which first switches the section back to the loading
            // state.
            retry.Click += (_, _) => { _ = LoadColleaguesAsync(); };
            box.Children.Add(retry);
            Colleagues.Children.Add(box);
            return;
        }
        // A zero total means the directory itself is empty, unlike the no-match case below where a
        // search filtered everything out.
        if (_colleagues.TotalCount == 0)
        {
            ColleagueHint.Text = string.Empty;
            ColleagueSearch.IsEnabled = false;
            Colleagues.Children.Add(StatusText("没有可选的同事，可以先建群再在群成员页拉人", "MutedText"));
            return;
        }

        ColleagueSearch.IsEnabled = true;
        UpdateColleagueHint();
        var all = _colleagues.VisibleItems;
        if (all.Count == 0)
        {
            Colleagues.Children.Add(StatusText("没有匹配的同事", "MutedText"));
            return;
        }

        foreach (var item in all)
            Colleagues.Children.Add(BuildColleagueRow(item));
    }

    private UIElement BuildColleagueRow(GroupColleagueItem item)
    {
        // A captured local that the click handler flips, so the row updates its own visuals
        // without a full rebuild.
        bool selected = item.IsSelected;
        var chrome = new Border
        {
            Tag = item.UserId,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 4, 6),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            ToolTip = $"{item.DisplayName}\n{item.DetailText}"
        };
        chrome.SetResourceReference(Border.BackgroundProperty, "PanelBackground");
        chrome.SetResourceReference(Border.BorderBrushProperty, selected ? "Accent" : "Divider");

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // 头像
        var avatar = new Grid
        {
            Width = 32,
            Height = 32,
            Margin = new Thickness(0, 0, 12, 0)
        };
        avatar.Children.Add(new Ellipse { Fill = (Brush)ColorConverter.Convert(item.UserId, typeof(Brush), null!, System.Globalization.CultureInfo.InvariantCulture) });
        // Takes the first UTF-16 unit of the trimmed name; an empty or whitespace-only name shows
        // "?", and "  Li " gives "L".
        string initial = item.DisplayName.Trim().Length > 0
            ? item.DisplayName.Trim().Substring(0, 1)
            : "?";
        avatar.Children.Add(new TextBlock
        {
            Text = initial,
            Foreground = Brushes.White,
            FontSize = 13.5,
            FontWeight = System.Windows.FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        grid.Children.Add(avatar);

        // 姓名 + 部门
        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var nameText = new TextBlock
        {
            Text = item.DisplayName,
            FontSize = 13.5,
            FontWeight = System.Windows.FontWeights.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nameText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "PrimaryText");
        var detailText = new TextBlock
        {
            Text = item.DetailText,
            FontSize = 11.5,
            Margin = new Thickness(0, 2, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        detailText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "MutedText");
        info.Children.Add(nameText);
        info.Children.Add(detailText);
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        // 复选框
        var checkBox = new Grid
        {
            Width = 18,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(8, 0, 0, 0)
        };
        var shadow = new Ellipse { StrokeThickness = 1.4 };
        shadow.SetResourceReference(Shape.StrokeProperty, "Divider");
        checkBox.Children.Add(shadow);
        var filled = new Grid { Visibility = selected ? Visibility.Visible : Visibility.Collapsed };
        var tickCircle = new Ellipse(); tickCircle.SetResourceReference(Shape.FillProperty, "Accent");
        // Path coordinates are laid out for the 18×18 box; Stretch.None keeps them from being
        // scaled.
        var tick = new WpfPath
        {
            Data = Geometry.Parse("M4,9 L7.5,12.5 L14,5.5"),
            StrokeThickness = 1.8,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Stretch = Stretch.None,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        tick.SetResourceReference(Shape.StrokeProperty, "OnAccentText");
        filled.Children.Add(tickCircle);
        filled.Children.Add(tick);
        checkBox.Children.Add(filled);
        Grid.SetColumn(checkBox, 2);
        grid.Children.Add(checkBox);
        chrome.Child = grid;

        // Screen readers announce the row by name plus detail text, because the row is a Border
        // and not a real checkbox.
        AutomationProperties.SetName(chrome, $"{item.DisplayName} {item.DetailText}");

        // Copies the id into a local so the click closure does not keep a reference to item.
        var userId = item.UserId;
        chrome.MouseEnter += (_, _) => chrome.SetResourceReference(Border.BackgroundProperty, "SidebarHover");
        chrome.MouseLeave += (_, _) => chrome.SetResourceReference(Border.BackgroundProperty, "PanelBackground");
        chrome.MouseLeftButtonUp += (_, _) =>
        {
            // The row's visuals are flipped locally first, then the new state is reported to the
            // session.
            selected = !selected;
            filled.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
            chrome.SetResourceReference(Border.BorderBrushProperty, selected ? "Accent" : "Divider");
            OnColleagueToggled(userId, selected);
        };

        return chrome;
    }

    /// <summary>行点击只回写到数据模型。</summary>
    private void OnColleagueToggled(string userId, bool selected)
    {
        // Ignores toggles that happen while rows are being rebuilt from data, so they are not
        // written back as user choices.
        if (_renderingColleagues) return;
        _colleagues.SetSelected(userId, selected);
        // Only the hint and summary are refreshed; the list is not rebuilt, so the clicked row
        // stays in place.
        UpdateColleagueHint();
        UpdateChosen();
    }

    /// <summary>切换一个同事只更新提示文本，不重建整个成员列表。</summary>
    private void UpdateColleagueHint()
    {
        // For example, 3 selected shows "已选 3 位"; with none selected it shows the directory total
        // instead.
        ColleagueHint.Text = _colleagues.SelectedCount > 0
            ? $"已选 {_colleagues.SelectedCount} 位"
            : $"共 {_colleagues.TotalCount} 位";
    }

    private static TextBlock StatusText(string text, string brushKey)
    {
        var status = new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                                     Margin = new Thickness(4) };
        // A resource reference rather than a fixed brush, so the color follows later theme
        // changes.
        status.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, brushKey);
        return status;
    }

    private void UpdateChosen()
    {
        if (_multi)
        {
            // AI employees are counted from the Members list, and colleagues from the session.
            int aiCount = Members.SelectedItems.Count;
            int humanCount = _colleagues.SelectedCount;
            Chosen.Text = humanCount > 0 ? $"已选同事 {humanCount} 位 · AI 员工 {aiCount} 个" : $"已选择 {aiCount} 个";
            // The rules depend on the mix. With no AI the user is asked to add one. With no
            // colleagues, MemberCountIssue judges the AI count. With colleagues present, only more
            // than 100 AI is rejected. For example, 2 colleagues and 1 AI gives null, so Create is
            // enabled.
            string? hint = aiCount == 0 ? "至少选一个 AI 员工"
                : humanCount == 0 ? ServerGroupRules.MemberCountIssue(aiCount)
                : aiCount > 100 ? ServerGroupRules.OverCap(100) : null;
            Create.IsEnabled = hint == null;
            // 多人群的轻提示：错误原因就地出现在选人行旁边
            PickerHint.Text = aiCount > 0 && hint != null ? hint : "";
            PickerHint.Visibility = PickerHint.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            return;
        }
        int count = Members.SelectedItems.Count;
        Chosen.Text = $"已选择 {count} 个";
        // In single mode, one agent is allowed when human members are supported; otherwise
        // MemberCountIssue rules on the count.
        string? error = _model.SupportsGroupHumans && count == 1 ? null
            : ServerGroupRules.MemberCountIssue(count);
        Create.IsEnabled = error == null;
        // 人数超上限时就地提示，不弹窗。
        if (count > 100)
        {
            PickerHint.Text = error;
            PickerHint.Visibility = Visibility.Visible;
        }
        else if (_model.SupportsGroupHumans && count == 1)
        {
            PickerHint.Text = "选 1 个助手时创建后可邀请同事入群";
            PickerHint.Visibility = Visibility.Visible;
        }
        else if (PickerHint.Text == ServerGroupRules.OverCap(100)
            || PickerHint.Text == "选 1 个助手时创建后可邀请同事入群")
        {
            PickerHint.Text = "";
            PickerHint.Visibility = Visibility.Collapsed;
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    private void OnCreate(object sender, RoutedEventArgs e)
    {
        // Ids follow the order of _model.Agents, not the order in which items were clicked.
        var ids = GroupChat.OrderByRoster(Members.SelectedItems.OfType<AgentSummary>().Select(a => a.Id), _model.Agents);
        if (_multi)
        {
            // A null result means failure; the model's Warning is shown if it has text, otherwise
            // a fallback message.
            if (_model.CreateMultiGroup(GroupName.Text, ids, _colleagues.SelectedUserIds) == null)
            {
                PickerHint.Text = _model.Warning.Length > 0 ? _model.Warning : "没能建这个群聊";
                PickerHint.Visibility = Visibility.Visible;
                return;
            }
        }
        else
        {
            // A single agent with human support goes through CreateHumanGroup; every other count
            // uses CreateGroup.
            bool created = _model.SupportsGroupHumans && ids.Count == 1
                ? _model.CreateHumanGroup(GroupName.Text, ids[0]) != null
                : _model.CreateGroup(GroupName.Text, ids) != null;
            if (!created)
            {
                PickerHint.Text = _model.Warning.Length > 0 ? _model.Warning : "没能保存这个群聊";
                PickerHint.Visibility = Visibility.Visible;
                return;
            }
        }
        // Reached only after a successful create; failures return earlier and leave the dialog
        // open.
        Close();
    }
}
