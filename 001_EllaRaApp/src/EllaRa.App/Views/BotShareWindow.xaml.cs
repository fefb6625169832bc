/*
 * A WPF dialog that turns one remote assistant into a shareable template in two round trips: it
 * asks the model for a draft, fills an editable form from it, then sends the user's edits back as
 * a publish request. Replies come back through three MainViewModel events (draft ready, published,
 * failed), not from the awaited calls, which return only a bool whose false is shown as a
 * connection failure. The handlers are attached in the constructor and detached on Closed. A draft
 * must be on screen before publishing is enabled, and the _publishing flag links a publish request
 * to its reply. A draft marked as a refinement is merged into the open form instead of replacing
 * it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EllaRa.App.ViewModels;
using EllaRa.Core.App;
using EllaRa.Core.Protocol;

namespace EllaRa.App.Views;

/// <summary>
/// 「把这只 Bot 分享成模板」—— 先取草稿、再发布的两段流程的 UI。
///
/// 三种入口都走这一扇窗：
///   • 助手管理里的「分享为模板」—— 一定是你自己名下的助手；
///   • 模板页「我的草稿」的「编辑并分享」—— 以一张你起草中的草稿为源头；
///   • 模板页「修改」—— 以一套已发布的模板为源头，进来时作为「更新那条」打开。
///
/// 打开即请求草稿预览；用户挑模块、改名字与可见范围，点「发布」。
/// </summary>
public partial class BotShareWindow : DialogPanel
{
    private readonly MainViewModel _model;
    /// <summary>
    /// Null until the user picks an agent when the window opens without one; OnDraftReady drops any
    /// draft whose AgentId does not match it.
    /// </summary>
    private AgentSummary? _agent;

    /// <summary>非空 = 在修订一套已发布的模板。</summary>
    private readonly string? _cardId;
    /// <summary>
    /// Draft currently shown in the form; null means there is nothing to publish. BuildRecipe is
    /// called on it, and ApplyRefine compares the form against it before replacing it.
    /// </summary>
    private BotTemplateDraft? _draft;
    /// <summary>
    /// True from sending a publish until its reply; published and publish-failed events are ignored
    /// while false, and refinements are refused while true.
    /// </summary>
    private bool _publishing;

    /// <summary>
    /// Rows bound to the four lists; only rows with IsChecked set are passed into the recipe.
    /// </summary>
    private readonly ObservableCollection<ToggleRow> _memory = new();
    private readonly ObservableCollection<ToggleRow> _skills = new();
    private readonly ObservableCollection<ToggleRow> _routines = new();
    private readonly ObservableCollection<ToggleRow> _integrations = new();

    /// <summary>发布成功后的结果；调用方拿它打开分享链接。</summary>
    public BotPublishResult? Published { get; private set; }

    public BotShareWindow(MainViewModel model, AgentSummary agent)
        : this(model, agent, null, null) { }

    /// <summary>
    /// <paramref name="preset"/> 非空 = 预览已经请求回来，直接带进来，不再请求第二轮。
    /// <paramref name="cardId"/> 非空 = 修订一套已发布的模板；为空时沿用 preset 的 card_id。
    /// </summary>
    public BotShareWindow(MainViewModel model, AgentSummary agent,
                          BotTemplateDraft? preset, string? cardId)
    {
        InitializeComponent();
        _model = model;
        _agent = agent;
        // An explicit cardId wins over the preset's; a non-null value is what lets ApplyRefine
        // accept refinements.
        _cardId = cardId ?? preset?.CardId;

        MemoryList.ItemsSource = _memory;
        SkillList.ItemsSource = _skills;
        RoutineList.ItemsSource = _routines;
        IntegrationList.ItemsSource = _integrations;
        // The "official" category is left out of the picker; OnDraftReady falls back to the last
        // remaining entry.
        CategoryBox.ItemsSource = BotTemplateCatalog.Categories
            .Where(c => c.Key != "official")
            .Select(c => new CategoryOption(c.Key, c.Label))
            .ToList();

        // Subscribed before any draft request goes out, since requests are only sent from Loaded
        // or a pick; unsubscribing on Closed stops the model from calling into a closed window.
        _model.BotDraftReady += OnDraftReady;
        _model.BotPublished += OnPublished;
        _model.BotFailedWithCode += OnFailed;
        Closed += (_, _) =>
        {
            _model.BotDraftReady -= OnDraftReady;
            _model.BotPublished -= OnPublished;
            _model.BotFailedWithCode -= OnFailed;
        };

        if (agent is null)
        {
            // 入口 1：助手管理 —— 先选要分享的助手
            AgentPickRow.Visibility = Visibility.Visible;
            // Only agents with IsLocal false are offered for sharing.
            var mine = _model.Agents.Where(a => !a.IsLocal).ToList();
            AgentPick.ItemsSource = mine;
            Heading.Text = "分享为模板";
            Status.Text = mine.Count == 0 ? "你名下还没有可分享的助手。" : "先选一只助手。";
        }
        else if (preset is not null)
        {
            Heading.Text = preset.Existing.Count > 0
                ? $"确认「{agent.DisplayName}」的新版本"
                : $"确认「{agent.DisplayName}」的模板";
            // The preset goes through the same OnDraftReady path as a server reply, so no second
            // request is sent.
            Loaded += (_, _) => OnDraftReady(preset);
        }
        else
        {
            Heading.Text = $"把「{agent.DisplayName}」分享为模板";
            Loaded += async (_, _) => await RequestDraftAsync();
        }
    }

    public static async Task<BotPublishResult?> ShowAsync(
        DependencyObject? owner, MainViewModel model, AgentSummary? agent) =>
        await ShowAsync(owner, model, agent, preset: null, cardId: null);

    /// <summary>带着已请求回来的预览和 / 或要修订的那套模板打开。</summary>
    public static async Task<BotPublishResult?> ShowAsync(
        DependencyObject? owner, MainViewModel model, AgentSummary? agent,
        BotTemplateDraft? preset, string? cardId)
    {
        // The null-forgiving operator only silences the compiler; a null agent reaches the
        // constructor, which shows the agent picker.
        var window = new BotShareWindow(model, agent!, preset, cardId);
        await ShowAsync(owner, window);
        return window.Published;
    }

    private async void OnAgentPicked(object sender, SelectionChangedEventArgs e)
    {
        if (AgentPick.SelectedItem is not AgentSummary agent) return;
        _agent = agent;
        // Clearing the draft and disabling publish keeps the previous agent's draft from being
        // published while the new one loads.
        _draft = null;
        Heading.Text = $"把「{agent.DisplayName}」分享为模板";
        Form.Visibility = Visibility.Collapsed;
        PublishButton.IsEnabled = false;
        await RequestDraftAsync();
    }

    private async Task RequestDraftAsync()
    {
        if (_agent is null) return;
        Problem.Visibility = Visibility.Collapsed;
        Status.Visibility = Visibility.Visible;
        Status.Text = "正在读取这只助手的内容…";
        // Checked before sending, so an unsupported centre never receives the request.
        if (!_model.SupportsBotTemplateShare)
        {
            Status.Text = "当前中心还没开通「分享为模板」，请稍后再试。";
            return;
        }
        if (!await _model.RequestBotTemplateDraftAsync(_agent.Id))
            Status.Text = "没连上中心，稍后再试。";
    }

    // ——— 后端事件 ———

    private void OnDraftReady(BotTemplateDraft draft)
    {
        // Ids are compared case-insensitively; drafts for any other agent are ignored.
        if (_agent is null || !string.Equals(draft.AgentId, _agent.Id, StringComparison.OrdinalIgnoreCase)) return;
        if (draft.Refine)
        {
            ApplyRefine(draft);
            return;
        }
        _draft = draft;
        Status.Visibility = Visibility.Collapsed;
        Form.Visibility = Visibility.Visible;

        // An empty draft name falls back to the display name; ApplyRefine uses the same expression
        // to tell whether the user has edited the name.
        NameBox.Text = draft.Name.Length > 0 ? draft.Name : _agent.DisplayName;
        SummaryBox.Text = draft.Summary;
        AssistantNote.Text = draft.AssistantNote;
        AssistantNoteBox.Visibility = draft.AssistantNote.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // A category key not in the list, such as the filtered-out "official", selects the last
        // option.
        var selected = (CategoryBox.ItemsSource as IEnumerable<CategoryOption>)?.FirstOrDefault(c => c.Key == draft.Category)
                       ?? (CategoryBox.ItemsSource as IEnumerable<CategoryOption>)?.LastOrDefault();
        CategoryBox.SelectedItem = selected;
        // Any visibility other than "public" is shown as team.
        TeamRadio.IsChecked = draft.Visibility != "public";
        PublicRadio.IsChecked = draft.Visibility == "public";
        InstructionsBox.Text = draft.Instructions;

        // Memory items start unchecked; skills, routines and integrations start checked.
        Fill(_memory, draft.MemoryItems.Select(m => new ToggleRow(m, string.Empty, false)));
        Fill(_skills, draft.Skills.Select(s => new ToggleRow(s.Name, s.HasBody ? string.Empty : "（只记名字，这台主机上没有正文）", true)));
        Fill(_routines, draft.Routines.Select(r => new ToggleRow(r.Name, r.Cron, true)));
        Fill(_integrations, draft.Integrations.Select(i => new ToggleRow(i, string.Empty, true)));

        MemoryTitle.Text = draft.MemoryItems.Count == 0 ? "记忆（没有）" : $"记忆（{draft.MemoryItems.Count} 条）";
        MemoryHint.Visibility = draft.MemoryItems.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        SkillsTitle.Text = draft.Skills.Count == 0 ? "技能（没有）" : $"技能（{draft.Skills.Count}）";
        RoutinesTitle.Text = draft.Routines.Count == 0 ? "例行任务（没有）" : $"例行任务（{draft.Routines.Count}）";
        IntegrationsTitle.Text = draft.Integrations.Count == 0 ? "用到的集成（没有）" : $"用到的集成（{draft.Integrations.Count}）";

        // Only the first existing entry is offered, and it is pre-checked as an update.
        if (draft.Existing.Count > 0)
        {
            var existing = draft.Existing[0];
            UpdateExisting.Content = $"作为「{existing.Name}」的新版本发布（现在是第 {existing.Version} 版），不另建一条";
            UpdateExisting.Visibility = Visibility.Visible;
            UpdateExisting.IsChecked = true;
        }
        else
        {
            UpdateExisting.Visibility = Visibility.Collapsed;
        }

        if (draft.Warnings.Count > 0)
        {
            WarningText.Text = string.Join("\n", draft.Warnings.Select(w => "· " + w));
            WarningBox.Visibility = Visibility.Visible;
        }
        else
        {
            WarningBox.Visibility = Visibility.Collapsed;
        }

        PublishButton.IsEnabled = true;
        NameBox.Focus();
    }

    /// <summary>
    /// 聊天里「润色一下」回来的那一轮：只对本窗正在修订的那套模板生效，
    /// 用户手改过的名字、摘要与分类不被覆盖，已勾选的记忆保留。
    /// </summary>
    private void ApplyRefine(BotTemplateDraft refined)
    {
        // A refinement applies only when a draft is shown, no publish is running, and its CardId
        // matches this window's exactly (ordinal).
        if (_draft is null || _cardId is null || _publishing ||
            !string.Equals(refined.CardId, _cardId, StringComparison.Ordinal))
            return;
        var prior = _draft;

        // ——— 摘要与分类 ———
        // 只在用户没碰过的时候才换：判据是「还停在本窗自己带来的值上」。
        var categories = CategoryBox.ItemsSource as IEnumerable<CategoryOption>;
        // The name is replaced only if its trimmed text still equals the value this window set,
        // and only with a non-empty name. Example: prior "Ada", box "Ada " gives a match and is
        // replaced; box "Bob" is kept.
        if (NameBox.Text.Trim() == (prior.Name.Length > 0 ? prior.Name : _agent!.DisplayName) && refined.Name.Length > 0)
            NameBox.Text = refined.Name;
        if (SummaryBox.Text == prior.Summary) SummaryBox.Text = refined.Summary;
        // The category changes only if the user left it on the prior value and the refined key
        // exists in the list.
        if ((CategoryBox.SelectedItem as CategoryOption)?.Key == prior.Category)
        {
            var category = categories?.FirstOrDefault(c => c.Key == refined.Category);
            if (category is not null) CategoryBox.SelectedItem = category;
        }

        // The assistant note is always replaced, since the user cannot edit it.
        AssistantNote.Text = refined.AssistantNote;
        AssistantNoteBox.Visibility = refined.AssistantNote.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // ——— 记忆 ———
        // 新清单在前，之前勾选过而新清单里没有的接在后面，勾选状态保留。
        var checkedMemory = _memory.Where(r => r.IsChecked).Select(r => r.Text)
            .ToHashSet(StringComparer.Ordinal);
        // checkedMemory is taken before Fill clears the rows. Example: checked {x, y}, refined [y,
        // z] gives [y, z, x] with x and y checked and z unchecked; unchecked old items not in the
        // new list are dropped.
        var memory = refined.MemoryItems
            .Concat(_memory.Where(r => r.IsChecked && !refined.MemoryItems.Contains(r.Text)).Select(r => r.Text))
            .ToList();
        Fill(_memory, memory.Select(m => new ToggleRow(m, string.Empty, checkedMemory.Contains(m))));
        MemoryTitle.Text = memory.Count == 0 ? "记忆（没有）" : $"记忆（{memory.Count} 条）";
        MemoryHint.Visibility = memory.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // With no new warnings, the previous warning box is left as it was.
        if (refined.Warnings.Count > 0)
        {
            WarningText.Text = string.Join("\n", refined.Warnings.Select(w => "· " + w));
            WarningBox.Visibility = Visibility.Visible;
        }

        // The refined draft becomes the base for the next publish and for the next untouched-value
        // comparison.
        _draft = refined;
    }

    /// <summary>
    /// Clearing and re-adding discards the old row objects and their checked state.
    /// </summary>
    private static void Fill(ObservableCollection<ToggleRow> target, IEnumerable<ToggleRow> rows)
    {
        target.Clear();
        foreach (var row in rows) target.Add(row);
    }

    // ——— 发布 ———

    private async void OnPublish(object sender, RoutedEventArgs e)
    {
        if (_draft is null || _agent is null || _publishing) return;

        var name = NameBox.Text.Trim();
        if (name.Length == 0) { Fail("给模板起个名字。"); NameBox.Focus(); return; }
        var instructions = InstructionsBox.Text.Trim();
        if (instructions.Length == 0) { Fail("指令不能为空：至少写一句这只 Bot 怎么干活。"); InstructionsBox.Focus(); return; }

        // The recipe gets the trimmed instructions and the texts of the checked rows only.
        var recipe = _draft.BuildRecipe(
            instructions,
            _memory.Where(r => r.IsChecked).Select(r => r.Text),
            _skills.Where(r => r.IsChecked).Select(r => r.Text),
            _routines.Where(r => r.IsChecked).Select(r => r.Text),
            _integrations.Where(r => r.IsChecked).Select(r => r.Text));

        // PERSONAL is used when no category is selected.
        var category = ((CategoryBox.SelectedItem as CategoryOption)?.Key) ?? "PERSONAL";
        var visibility = PublicRadio.IsChecked == true ? "public" : "team";
        // An existing card id is sent only when the update box is visible and checked and the
        // draft still lists an existing entry.
        var existingCardId = UpdateExisting.Visibility == Visibility.Visible
                             && UpdateExisting.IsChecked == true
                             && _draft.Existing.Count > 0
            ? _draft.Existing[0].Id
            : null;

        // The flag is set before awaiting so the reply handlers recognise this publish; if the
        // send fails, it is reset at once.
        SetPublishing(true);
        Problem.Visibility = Visibility.Collapsed;
        if (!await _model.PublishBotTemplateAsync(name, SummaryBox.Text, category,
                visibility, recipe, _agent.Id, existingCardId, _cardId))
        {
            SetPublishing(false);
            Fail("没连上中心，稍后再试。");
        }
    }

    private void OnPublished(BotPublishResult result)
    {
        if (!_publishing) return;
        Published = result;
        SetPublishing(false);
        Form.Visibility = Visibility.Collapsed;
        Status.Visibility = Visibility.Collapsed;
        DoneBox.Visibility = Visibility.Visible;
        // Version 1 shows a plain "published"; higher versions show their number.
        DoneTitle.Text = result.Version > 1 ? $"已发布第 {result.Version} 版" : "已发布";
        var audience = result.Visibility == "public"
            ? "公开：任何人拿到链接都能导入；要上市场货架还需运营审核。"
            : "团队可见：同公司的同事在市场「Bot」页就能看到并导入。";
        DoneBody.Text = audience + (result.Warnings.Count > 0
            ? "\n" + string.Join("\n", result.Warnings.Select(w => "· " + w))
            : string.Empty);
        LinkBox.Text = result.ShareUrl ?? string.Empty;
        // Without a share URL the copy button stays disabled.
        CopyLink.IsEnabled = !string.IsNullOrEmpty(result.ShareUrl);
        CancelButton.Content = "完成";
        PublishButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Draft failures are always shown in Status; publish failures only while a publish is running,
    /// so a failure from some other publish leaves this window unchanged.
    /// </summary>
    private void OnFailed(string op, string code, string message)
    {
        // 只处理本窗自己这两类；其他通道的失败别在这里盖一行字。
        if (op == "draft")
        {
            Status.Visibility = Visibility.Visible;
            Status.Text = message;
            return;
        }
        if (op != "publish" || !_publishing) return;
        SetPublishing(false);
        Fail(message);
    }

    private void SetPublishing(bool publishing)
    {
        _publishing = publishing;
        // Publish stays disabled while a publish runs and whenever no draft is loaded.
        PublishButton.IsEnabled = !publishing && _draft is not null;
        PublishButton.Content = publishing ? "正在发布…" : "发布";
    }

    private void Fail(string message)
    {
        Problem.Text = message;
        Problem.Visibility = Visibility.Visible;
    }

    private void OnCopyLink(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(LinkBox.Text)) return;
        // Clipboard.SetText can throw when another process holds the clipboard; the error is shown
        // instead of being raised.
        try
        {
            Clipboard.SetText(LinkBox.Text);
            CopyLink.Content = "已复制";
        }
        catch (Exception)
        {
            Fail("复制不了，手动选中链接复制吧。");
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// One checkable list row: Text is the value passed to BuildRecipe, Sub is a secondary line (a
    /// cron string or a note), and IsChecked raises change notification through Set.
    /// </summary>
    public sealed class ToggleRow : Observable
    {
        private bool _isChecked;

        public ToggleRow(string text, string sub, bool isChecked)
        {
            _isChecked = isChecked;
            Text = text;
            Sub = sub;
        }

        public string Text { get; }
        public string Sub { get; }
        public bool IsChecked { get => _isChecked; set => Set(ref _isChecked, value); }
    }

    /// <summary>
    /// Key is what gets compared and sent; Label is only shown in the picker.
    /// </summary>
    public sealed record CategoryOption(string Key, string Label);
}
