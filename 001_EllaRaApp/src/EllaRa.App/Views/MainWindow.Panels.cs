/*
 * Main-window code that opens the app's overlay panels, builds its pop-up menus and tracks
 * clickable mention spans in the message composer. Every panel goes through ShowDialogPanelAsync.
 * The capability market, shared-spaces page, share window and template preview are each held in a
 * field while open. The field is cleared after the panel closes, but only if it still points to
 * that same instance. Template drafting shares _templateDraftPending between the template menu,
 * StartTemplateDraftAsync and OnAssistantDraftReady. The composer's mouse and text handlers keep
 * _selectedMentionStart and _hoveredMentionStart current and rebuild the mention chips directly or
 * through the coalescing QueueChips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using EllaRa.App.ViewModels;
using EllaRa.Core;
using EllaRa.Core.App;
using EllaRa.Core.Protocol;
using EllaRa.Core.Chat;

namespace EllaRa.App.Views;

public partial class MainWindow {
    /// <summary>
    /// The button toggles only when the search box is open with no query, and then it closes it. In
    /// every other case it opens and focuses the box, so the button never hides an active filter.
    /// </summary>
    private void OnSidebarSearchButton(object sender, RoutedEventArgs e) {
        if (_model.IsSidebarSearchOpen && !_model.HasQuery) {
            _model.IsSidebarSearchOpen = false;
            return;
        }

        FocusSidebarSearch();
    }

    /// <summary>
    /// The sidebar leaves rail mode before search opens. Focus is deferred to Loaded priority so
    /// the newly shown box has been laid out when Focus and SelectAll run. SelectAll means typing
    /// replaces the previous query.
    /// </summary>
    private void FocusSidebarSearch() {
        _model.IsSidebarRail = false;
        _model.IsSidebarSearchOpen = true;
        Dispatcher.InvokeAsync(() => {
            Search.Focus();
            Search.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Losing focus only closes an empty search box, so a typed filter stays visible.
    /// </summary>
    private void OnSidebarSearchLostFocus(object sender, KeyboardFocusChangedEventArgs e) {
        if (!_model.HasQuery) _model.IsSidebarSearchOpen = false;
    }

    /// <summary>
    /// Only Enter acts here. Marking it handled stops the key from being processed further once the
    /// first hit is selected.
    /// </summary>
    private void OnTranscriptSearchKeyDown(object sender, KeyEventArgs e) {
        if (e.Key != Key.Enter) return;
        _model.SelectFirstTranscriptHit();
        e.Handled = true;
    }

    /// <summary>
    /// The overlay task is discarded on purpose, so the caller returns at once instead of waiting
    /// for the panel to close.
    /// </summary>
    private void OpenAgentManagement() {
        _ = ShowDialogPanelAsync(new AgentManagementWindow(_model));
    }

    private void OpenDevices() {
        _ = ShowDialogPanelAsync(new DevicesWindow(_model));
    }

    internal void ShowDevicesFromSettings() {
        // 选项是从设置弹窗里点出来的：先把主窗口抬上来，免得设置页晾在
        // 别的窗口后面显得没反应。
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        // Activation follows the restore so the panel opens on a visible, focused window.
        Activate();
        OpenDevices();
    }

    private void OnOpenAccountDevices(object sender, RoutedEventArgs e) {
        OpenDevices();
    }

    private void OnAvatarHero(object sender, RoutedEventArgs e) {
        // A selected agent id is required. Servers with preset avatars get the picker panel, and
        // the rest fall back to the pick-avatar command when it can execute.
        var agentId = _model.SelectedAgent?.Id;
        if (string.IsNullOrEmpty(agentId)) return;
        if (_model.SupportsAvatarPreset) {
            _ = ShowDialogPanelAsync(new AvatarPickerWindow(_model, agentId));
        } else if (_model.PickAvatarCommand.CanExecute(null)) {
            _model.PickAvatarCommand.Execute(null);
        }
    }

    private async void OpenAgentCreation() {
        // Models for creation are refreshed first so the creation panel opens with a current list.
        await _model.RefreshCreateModelsAsync();
        await ShowDialogPanelAsync(new AgentCreationWindow(_model));
    }

    private void OpenGroupCreation() {
        _ = ShowDialogPanelAsync(new GroupCreationWindow(_model));
    }

    private void OpenSharedSpaces() {
        OpenSharedSpaces(false);
    }

    internal void OpenSharedSpaces(bool showInvites) {
        // Without the space API a fresh SharedSpacesWindow opens each time and is not tracked.
        // With it, at most one web page is kept in _spacesPage and reused.
        if (!_model.SupportsSpaceApi) {
            _ = ShowDialogPanelAsync(new SharedSpacesWindow(_model));
            return;
        }
        // 空间已经打开时把它带到前面（需要时切到邀请），别再叠一个一样的窗口。
        if (_spacesPage is { IsClosed: false } existing) {
            if (showInvites) existing.ShowInvites();
            existing.Activate();
            return;
        }
        var page = new SharedSpacesWebPanel(_model);
        page.UseAsPage();
        if (showInvites) page.ShowInvites();
        _spacesPage = page;
        // The close handler clears the field only if it still holds this page, so a newer page
        // stored since then is not dropped.
        page.Closed += (_, _) => { if (ReferenceEquals(_spacesPage, page)) _spacesPage = null; };
        _ = ShowDialogPanelAsync(page);
    }

    private async void OpenCapabilityMarket() {
        var window = new CapabilityMarketWindow(_model);
        _market = window;
        // The finally block runs when the overlay task finishes, even if it throws, so the market
        // slot is always released for this window.
        try { await ShowDialogPanelAsync(window); }
        finally {
            if (ReferenceEquals(_market, window)) _market = null;
        }
    }

    internal async void OpenCapabilityCredential(string key) {
        // An open market is reused and switched to the credential setup for key. Otherwise a new
        // one is preloaded with that setup before it is shown.
        if (_market is { IsClosed: false } existing) {
            existing.ShowCredentialSetup(key);
            existing.Activate();
            return;
        }
        var window = new CapabilityMarketWindow(_model);
        _market = window;
        window.ShowCredentialSetup(key);
        try { await ShowDialogPanelAsync(window); }
        finally {
            if (ReferenceEquals(_market, window)) _market = null;
        }
    }

    /// <summary>
    /// Callers that await this treat its completion as the panel having closed, and that is when
    /// they clear their tracking fields.
    /// </summary>
    internal Task ShowDialogPanelAsync(DialogPanel panel) => Overlay.ShowAsync(panel);

    /// 助手接手起草后记下这个 Agent，草稿就绪时再认领。
    private void MarkTemplateDraftPending(string agentId) {
        // Membership in this set blocks a second draft in StartTemplateDraftAsync and turns the
        // template menu into a disabled waiting row. The timed removal runs on the thread pool
        // (TaskScheduler.Default), so it is sent back through the dispatcher, where the set is
        // otherwise used.
        _templateDraftPending.Add(agentId);
        // 三分钟内没认领就算作罢。
        _ = Task.Delay(TimeSpan.FromMinutes(3)).ContinueWith(
            _ => Dispatcher.BeginInvoke(() => _templateDraftPending.Remove(agentId)),
            TaskScheduler.Default);
    }

    private void OnTemplateMenu(object sender, RoutedEventArgs e) {
        // The menu only exists for non-local agents. It takes one of three shapes: a disabled
        // waiting row while a draft is pending, a single create row when nothing is shared, or
        // view, update, optional copy-link, separator and delete when a shared template exists.
        if (sender is not Button button || _model.SelectedAgent is not { IsLocal: false } agent) return;
        var shared = _model.SharedTemplateOf(agent.Id);
        var menu = new ContextMenu {
            PlacementTarget = button,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            VerticalOffset = 4,
            Style = (Style)FindResource("CreateMenu"),
        };
        if (_templateDraftPending.Contains(agent.Id)) {
            var waiting = TemplateMenuRow("正在整理模板…", "助手在起草，约一分钟，聊天里会出现带「发布」的卡片", "PlusCircleGlyph");
            waiting.IsEnabled = false;
            menu.Items.Add(waiting);
            menu.IsOpen = true;
            return;
        }
        if (shared is null) {
            var create = TemplateMenuRow("创建模板", "让它把自己整理成一份可分享的模板", "PlusCircleGlyph");
            // A null template id starts a new template, while the update row below passes the
            // shared id.
            create.Click += async (_, _) => await StartTemplateDraftAsync(agent, null);
            menu.Items.Add(create);
        } else {
            var open = TemplateMenuRow("查看模板详情", $"「{shared.Name}」· {shared.ScopeLabel}", "SliderGlyph");
            open.Click += (_, _) => OpenBotTemplateFromLink(shared.Id);
            menu.Items.Add(open);

            var refresh = TemplateMenuRow("更新 Bot", "按它现在的设定再出一版", "PlusCircleGlyph");
            refresh.Click += async (_, _) => await StartTemplateDraftAsync(agent, shared.Id);
            menu.Items.Add(refresh);

            if (!string.IsNullOrEmpty(shared.ShareUrl)) {
                var copy = TemplateMenuRow("复制分享链接", shared.ShareUrl, "TwoBubblesGlyph");
                // CopyTemplateLink is optional. If it is unset, the click does nothing.
                copy.Click += (_, _) => _model.CopyTemplateLink?.Invoke(shared.ShareUrl);
                menu.Items.Add(copy);
            }
            menu.Items.Add(Rule());
            var delete = TemplateMenuRow("删除分享链接", "别人就导不了了，已导入的不受影响", "ShieldLockGlyph");
            delete.Click += async (_, _) => {
                if (MessageBox.Show(this, $"删除「{shared.Name}」的分享链接？\n别人就导不了这条模板了，已经导入的不受影响。",
                        "删除分享链接", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK) {
                    // Deletion runs only after the user confirms with OK, and the template list is
                    // refreshed after the delete call completes.
                    await _model.DeleteBotTemplateAsync(shared.Id, agent.Id);
                    _model.RefreshBotTemplatesAsync();
                }
            };
            menu.Items.Add(delete);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// The subtitle travels in Tag and the icon comes from application resources by key, the same
    /// row shape that CreateMenuRow and ComposerPlusMenuItems use.
    /// </summary>
    private static MenuItem TemplateMenuRow(string title, string subtitle, string glyphKey) {
        var row = new MenuItem {
            Header = title,
            Tag = subtitle,
            Icon = Application.Current.Resources[glyphKey],
            Style = Application.Current.Resources["CreateMenuItem"] as Style,
        };
        return row;
    }

    private async Task StartTemplateDraftAsync(AgentSummary agent, string? templateId) {
        // A second request for an agent whose draft is pending is ignored. If assistant drafting
        // is supported and the request succeeds, the agent is marked pending. Otherwise
        // (unsupported, or the request returns false) the manual BotShareWindow opens, and
        // templates are refreshed only if it returns a non-null result.
        if (_templateDraftPending.Contains(agent.Id)) return;
        if (_model.SupportsBotTemplateAssistantDraft
            && await _model.RequestBotTemplateDraftByAssistantAsync(agent.Id, templateId)) {
            MarkTemplateDraftPending(agent.Id);
            return;
        }
        if (await BotShareWindow.ShowAsync(this, _model, agent) is not null) _model.RefreshBotTemplatesAsync();
    }

    private void OnAssistantDraftReady(BotTemplateDraft draft) {
        // The pending mark is cleared first, whatever happens next, so the menu stops showing the
        // waiting row.
        if (draft.AgentId is { } consumed) _templateDraftPending.Remove(consumed);
        if (_model.SupportsBotTemplatePreview) return;
        // A confirm panel opens only for assistant drafts that are not refinements and carry a
        // card id, only when no share window is open, and only when the agent is still listed (ids
        // compared case-insensitively).
        if (!draft.Assistant || draft.Refine || draft.CardId is null) return;
        if (_shareWindow is { IsClosed: false }) return;
        var agent = _model.Agents.FirstOrDefault(a => string.Equals(a.Id, draft.AgentId, StringComparison.OrdinalIgnoreCase));
        if (agent is null) return;
        ShowTemplateConfirm(agent, draft, draft.CardId);
    }

    private async void OpenTemplatePreview(BotTemplateCardRow row) {
        // Only one preview exists at a time, and a request while one is open is dropped.
        if (_templatePreview is { IsClosed: false }) return;
        var panel = new BotTemplatePreviewPanel(row);
        _templatePreview = panel;
        try { await ShowDialogPanelAsync(panel); }
        finally {
            if (ReferenceEquals(_templatePreview, panel)) _templatePreview = null;
        }
    }

    private void OpenTemplateConfirm(BotTemplateShareCard card, BotTemplateDraft draft) {
        var agent = _model.Agents.FirstOrDefault(a => string.Equals(a.Id, card.AgentId, StringComparison.OrdinalIgnoreCase));
        // Cards whose agent is no longer listed are ignored, and so is any request while a share
        // window is already open.
        if (agent is null || _shareWindow is { IsClosed: false }) return;
        ShowTemplateConfirm(agent, draft, card.Id);
    }

    private async void ShowTemplateConfirm(AgentSummary agent, BotTemplateDraft draft, string cardId) {
        var window = new BotShareWindow(_model, agent, draft, cardId);
        _shareWindow = window;
        try { await ShowDialogPanelAsync(window); }
        finally {
            // The slot is released before the publish check, so a refresh triggered below cannot
            // block a new share window.
            if (ReferenceEquals(_shareWindow, window)) _shareWindow = null;
        }
        if (window.Published is not null) _model.RefreshBotTemplatesAsync();
    }

    private async void OpenBotTemplateFromLink(string templateId) {
        // This follows OpenCapabilityCredential, except that the market is pointed at a bot
        // template instead of a credential setup.
        if (_market is { IsClosed: false } existing) {
            existing.ShowBotTemplate(templateId);
            existing.Activate();
            return;
        }
        var window = new CapabilityMarketWindow(_model);
        _market = window;
        window.ShowBotTemplate(templateId);
        try { await ShowDialogPanelAsync(window); }
        finally {
            if (ReferenceEquals(_market, window)) _market = null;
        }
    }

    private async void OpenExchangeLog() {
        // The await returns once the log panel has closed, and only then is the exchange state
        // checked.
        await ShowDialogPanelAsync(new ExchangeWindow(_model));
        // 记录关了、也没从里面打开某一对的往来：页签回到对话
        if (!_model.IsViewingExchange) _model.CloseExchangeCommand.Execute(null);
    }

    private void OpenInviteColleague() {
        _ = ShowDialogPanelAsync(new InviteColleagueWindow(_model));
    }

    private async void DeleteAgentFromSidebar(AgentSummary agent) {
        // 界面 S12-18：不可删的不动声色，原因收进提示（U3）
        var blocked = AgentDeleteCopy.BlockedReason(agent);
        if (blocked != null) {
            MessageDialog.Notify(this, AgentDeleteCopy.Title(agent.DisplayName), blocked);
            return;
        }
        // 界面 S12-16 / U5：右键删是快捷方式，删谁照样走同一张弹窗
        var (confirmed, wrapUpNotes) = AgentDeleteDialog.Show(this, _model, agent, true);
        // Deletion is sent only when the dialog was confirmed. A false result from
        // DeleteAgentAsync means the request failed, and the user is told to check the connection.
        if (confirmed && !await _model.DeleteAgentAsync(agent.Id, wrapUpNotes))
            MessageDialog.Notify(this, "没删成", "删除请求没发出去，检查一下连接状态。");
    }

    private async void CreateSidebarGroup(ConversationRow row) {
        // The prompt returns null on cancel, which silently skips both the validation and the
        // request below.
        var name = MessageDialog.Prompt(this, "移至新分组", "给分组取个名字（最多 24 个字）。", "创建", 48, null);
        if (name is not null && !SidebarGroupName.IsClean(name)) {
            MessageDialog.Notify(this, "没建成", "分组名里有无法识别的字符，请重新输入。");
            return;
        }
        if (name is not null && !await _model.CreateSidebarGroupAsync(row, name))
            MessageDialog.Notify(this, "没建成", "分组请求没发出去，检查一下连接状态。");
    }

    private void QueueMainBotIntro() {
        // If the intro cannot open now, one two-second background timer, created once and reused
        // by ??=, retries until TryOpenMainBotIntro reports done.
        if (TryOpenMainBotIntro()) {
            return;
        }
        _introWait ??= new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Background, (_, _) => {
            if (TryOpenMainBotIntro()) _introWait?.Stop();
        }, Dispatcher);
        _introWait.Start();
    }

    private bool TryOpenMainBotIntro() {
        // True means stop retrying: the intro is already open, no longer wanted, or has just been
        // opened. False means the window is unloaded, hidden, minimized, inactive or covered by a
        // visible owned window, so the timer keeps polling.
        if (MainBotIntro.IsOpen) return true;
        if (!IsLoaded || !IsVisible || WindowState == WindowState.Minimized || !IsActive
            || OwnedWindows.Cast<Window>().Any(window => window.IsVisible)) return false;
        if (!_model.MainBotIntroStillWanted) return true;
        MainBotIntro.Open();
        return true;
    }

    private async Task<string?> CreateBotForIntroAsync() {
        string? created = null;
        // The handler records the selected agent id each time AgentCreated fires while the panel
        // is open, so the last creation wins. It is removed in finally so it cannot outlive this
        // call, and null is returned if nothing was created.
        void remember() => created = _model.SelectedAgentId;
        _model.AgentCreated += remember;
        try {
            await _model.RefreshCreateModelsAsync();
            await ShowDialogPanelAsync(new AgentCreationWindow(_model));
        }
        finally { _model.AgentCreated -= remember; }
        return created;
    }

    private async void RenameSidebarGroup(string groupId) {
        var current = _model.SidebarGroupTitle(groupId);
        var name = MessageDialog.Prompt(this, "重命名分组", "新的分组名（最多 24 个字）。", "保存", 48, initial: current);
        // Cancelling, or submitting the unchanged name, sends nothing. A non-null result from the
        // rename is an error message to show.
        if (name is null || name == current) return;
        var error = await _model.RenameSidebarGroupAsync(groupId, name);
        if (error is not null) MessageDialog.Notify(this, "没改成", error);
    }

    private async void DeleteSidebarGroup(string groupId) {
        // The fallback title is used only for the confirmation text. The group id sent below is
        // unchanged.
        var name = _model.SidebarGroupTitle(groupId) ?? "这个分组";
        if (!MessageDialog.Confirm(this, $"删除分组「{name}」？",
            "组里的会话会回到未分组列表，会话和消息都不会删。", "删除", "取消", danger: true)) return;
        var error = await _model.DeleteSidebarGroupAsync(groupId);
        if (error is not null) MessageDialog.Notify(this, "没删成", error);
    }

    private void OpenPersona(AgentSummary agent) {
        _ = ShowDialogPanelAsync(new PersonaWindow(_model, agent));
    }

    private void OnCreateFirstAgent(object sender, RoutedEventArgs e) {
        OpenAgentCreation();
    }

    private void OnCreateMenu(object sender, RoutedEventArgs e) {
        if (sender is not Button button) return;
        var menu = new ContextMenu {
            PlacementTarget = button,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            VerticalOffset = 4,
            Style = (Style)FindResource("CreateMenu"),
        };
        // Rows are named after SidebarCreateAction values, and the name is parsed back here to
        // wire each click to Run. The separator is not a MenuItem and gets no handler.
        foreach (var item in CreateMenuItems(_model.CanCreateGroup, _model.CreateGroupHint)) {
            if (item is MenuItem row && Enum.TryParse<SidebarCreateAction>(row.Name, out var action))
                row.Click += (_, _) => Run(action);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private void SyncComposerPlus() {
        // This mirrors OnComposerPlus, where new conversation is offered only in agent
        // conversations, so the button is disabled when neither of its actions could run.
        ComposerPlus.IsEnabled = _model.AttachCommand.CanExecute(null)
            || (_model.IsAgentConversation && _model.NewConversationCommand.CanExecute(null));
    }

    private void OnComposerPlus(object sender, RoutedEventArgs e) {
        // Outside agent conversations the plus button attaches directly, with no menu. Inside them
        // a menu opens above the button, which is why the placement is Top with a negative offset.
        if (!_model.IsAgentConversation) {
            if (_model.AttachCommand.CanExecute(null)) _model.AttachCommand.Execute(null);
            return;
        }
        var menu = new ContextMenu {
            PlacementTarget = ComposerPlus,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Top,
            VerticalOffset = -4,
            Style = (Style)FindResource("CreateMenu"),
        };
        foreach (var item in ComposerPlusMenuItems(
            _model.AttachCommand.CanExecute(null),
            _model.NewConversationCommand.CanExecute(null),
            (Geometry)FindResource("ComposeIcon"))) {
            if (item is MenuItem row) {
                row.Click += (_, _) => {
                    // The row is identified by its Name, and any row that is not the attach row
                    // runs new conversation. CanExecute is checked again at click time because
                    // state can change while the menu is open.
                    System.Windows.Input.ICommand command = row.Name == ComposerPlusAttach ? _model.AttachCommand : _model.NewConversationCommand;
                    if (command.CanExecute(null)) command.Execute(null);
                };
            }
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Each row's enabled state comes straight from the flags passed in. The attach row draws its
    /// icon from an inline path, while the new-conversation row uses the supplied geometry.
    /// </summary>
    public static List<Control> ComposerPlusMenuItems(bool canAttach, bool canNewConversation, Geometry composeIcon) =>
    [
        new MenuItem {
            Name = ComposerPlusAttach,
            Header = "添加附件",
            Tag = "图片、视频或文件；也可以拖进来或粘贴",
            Icon = Geometry.Parse("M10.5,4.5 L5.2,9.8 A1.6,1.6 0 0 0 7.5,12.1 L12.6,7 A3,3 0 0 0 8.4,2.8 L3.3,7.9 A4.3,4.3 0 0 0 9.4,14"),
            Style = Application.Current.Resources["CreateMenuItem"] as Style,
            IsEnabled = canAttach,
        },
        new MenuItem {
            Name = ComposerPlusNewConversation,
            Header = "新对话",
            Tag = "和当前助手重新开始 · Ctrl+N",
            Icon = composeIcon,
            Style = Application.Current.Resources["CreateMenuItem"] as Style,
            IsEnabled = canNewConversation,
        },
    ];

    private void Run(SidebarCreateAction action) {
        // Any action other than these three does nothing. Group goes through the view model's
        // command, not a panel.
        switch (action) {
            case SidebarCreateAction.Agent:
                OpenAgentCreation();
                break;
            case SidebarCreateAction.Group:
                _model.CreateGroupCommand.Execute(null);
                break;
            case SidebarCreateAction.Manage:
                OpenAgentManagement();
                break;
        }
    }

    public static List<Control> CreateMenuItems(bool canCreateGroup, string? groupHint = null) {
        // The group row is disabled, with the hint as its tooltip, only when groups cannot be
        // created. The order is Agent, Group, separator, Manage.
        var group = CreateMenuRow(SidebarCreateAction.Group, "创建群聊", "让多个 Agent 一起回答", "PeopleGlyph");
        group.IsEnabled = canCreateGroup;
        if (!canCreateGroup) group.ToolTip = groupHint;
        return [
            CreateMenuRow(SidebarCreateAction.Agent, "创建 Agent", "创建一个独立的新助手", "PlusCircleGlyph"),
            group,
            Rule(),
            CreateMenuRow(SidebarCreateAction.Manage, "管理 Agent", "查看额度、存储与删除 Agent", "SliderGlyph"),
        ];
    }

    private static MenuItem CreateMenuRow(SidebarCreateAction action, string title, string subtitle, string glyphKey) {
        var row = new MenuItem {
            Name = action.ToString(),
            Header = title,
            Tag = subtitle,
            Icon = Application.Current.Resources[glyphKey],
            Style = Application.Current.Resources["CreateMenuItem"] as Style,
        };
        return row;
    }

    private void OnComposerTextChangedChips(object sender, TextChangedEventArgs e) {
        // An edit can shift every character offset, so any selected mention is dropped before the
        // chips are rebuilt.
        _selectedMentionStart = -1;
        QueueChips();
    }

    private void OnComposerSizeChangedChips(object sender, SizeChangedEventArgs e) {
        // A resize moves character rectangles, so chip positions must be recomputed.
        QueueChips();
    }

    public void SelectMentionSpanForPreview(int start) {
        var span = _model?.DraftMentionSpans.FirstOrDefault(s => s.Start == start);
        // The span must still fit inside the text. The caret goes just after it as an empty
        // selection and its start is recorded. Otherwise the selection is cleared, and in both
        // cases the chips rebuild at once.
        if (span is not null && span.Start + span.Length <= Composer.Text.Length) {
            Composer.Select(span.Start + span.Length, 0);
            _selectedMentionStart = span.Start;
        } else {
            _selectedMentionStart = -1;
        }
        RebuildChips();
    }

    private void OnComposerMouseMove(object sender, MouseEventArgs e) {
        var hover = HitTestMentionSpan(e.GetPosition(Composer))?.Start ?? -1;
        // A value of -1 means no span is under the mouse. Chips rebuild only when the hovered span
        // changes, so plain movement within one span costs nothing.
        if (hover == _hoveredMentionStart) return;
        _hoveredMentionStart = hover;
        Composer.Cursor = hover >= 0 ? Cursors.Hand : Cursors.IBeam;
        RebuildChips();
    }

    private void OnComposerMouseLeave(object sender, MouseEventArgs e) {
        if (_hoveredMentionStart < 0) return;
        _hoveredMentionStart = -1;
        Composer.Cursor = Cursors.IBeam;
        RebuildChips();
    }

    private void OnComposerMouseDown(object sender, MouseButtonEventArgs e) {
        var span = HitTestMentionSpan(e.GetPosition(Composer));
        // Clicking a span puts the caret after it, selects it, and marks the event handled so the
        // TextBox does not place the caret itself. A click elsewhere clears any selection and
        // queues a rebuild.
        if (span is not null && span.Start + span.Length <= Composer.Text.Length) {
            Composer.Focus();
            Composer.Select(span.Start + span.Length, 0);
            _selectedMentionStart = span.Start;
            e.Handled = true;
            RebuildChips();
            return;
        }
        if (_selectedMentionStart >= 0) {
            _selectedMentionStart = -1;
            QueueChips();
        }
    }

    /// 点击落点是否压在某个 token 段上（左右各放宽几像素，命中宽容些）。
    private MentionSpan? HitTestMentionSpan(System.Windows.Point point) {
        // Spans are checked in DraftMentionSpans order, and the first match wins. For example,
        // with from.Left 100 and to.Left 140, X hits from 95 to 144 inclusive, and Y must lie
        // within the first character's rectangle.
        if (_model is null || Composer.Text.Length == 0) return null;
        foreach (var span in _model.DraftMentionSpans) {
            if (!TryMeasureMentionSpan(span, out var from, out var to)) continue;
            if (point.X >= from.Left - 5 && point.X <= to.Left + 4
                && point.Y >= from.Top && point.Y <= from.Bottom)
                return span;
        }
        return null;
    }

    private bool TryMeasureMentionSpan(MentionSpan span, out System.Windows.Rect from, out System.Windows.Rect to) {
        from = System.Windows.Rect.Empty;
        to = System.Windows.Rect.Empty;
        // A span is measurable only if it is in range, both rectangles are non-empty, start and
        // end tops differ by at most 2 px, and it has positive width. A span starting at top 20
        // and ending at top 38 has wrapped, so it returns false and cannot be hit.
        if (span.Start < 0 || span.Start + span.Length > Composer.Text.Length) return false;
        from = Composer.GetRectFromCharacterIndex(span.Start);
        to = Composer.GetRectFromCharacterIndex(span.Start + span.Length);
        return !from.IsEmpty && !to.IsEmpty && Math.Abs(from.Top - to.Top) <= 2 && to.Left > from.Left;
    }

    private void QueueChips() {
        // Any number of text or size changes before the dispatcher runs end in a single
        // RebuildChips at Loaded priority. The flag is cleared before the rebuild, so a change
        // made during it can queue another.
        if (_chipsQueued) return;
        _chipsQueued = true;
        Dispatcher.BeginInvoke(() => {
            _chipsQueued = false;
            RebuildChips();
        }, DispatcherPriority.Loaded);
    }
}
