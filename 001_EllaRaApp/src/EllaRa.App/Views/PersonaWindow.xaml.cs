/*
 * Edits one agent's identity (name, title, description, tags) and its avatar in a dialog. The
 * constructor copies the agent's current values into the text boxes. Save trims the name, sends
 * all four fields through the model and closes only on success. Closing compares the original
 * values with the current text and asks before discarding. Avatar pick and reset each hand back a
 * task that RunAvatarSync awaits while the avatar controls are locked, then it redraws the avatar
 * and shows any new model warning.
 */
using EllaRa.App.ViewModels;
using EllaRa.Core.Protocol;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EllaRa.App.Views;

/// <summary>
/// 编辑 Agent 身份：名字按 1:1 回显（你起的，你写的，不加工）。
/// </summary>
public partial class PersonaWindow : DialogPanel
{
    private readonly MainViewModel _model;
    private readonly AgentSummary _agent;
    /// <summary>
    /// Set only after a successful save, so the closing check lets the window go without asking
    /// about unsaved edits.
    /// </summary>
    private bool _settled;
    private const string AvatarNote = "头像会保存到服务器，你的电脑、手机等其它设备约一分钟内同步。";

    public PersonaWindow(MainViewModel model, AgentSummary agent)
    {
        InitializeComponent();
        _model = model;
        _agent = agent;
        DataContext = model;

        Heading.Text = $"「{agent.DisplayName}」的身份";
        PersonaName.Text = agent.Name;
        PersonaTitle.Text = agent.Title;
        PersonaDescription.Text = agent.Description;
        PersonaTags.Text = agent.TagLine;
        ApplyAvatar();
        KeysHint.Text = PersonaKeys.Hint;

        // The share entry appears only when both the model supports template sharing and this
        // agent allows it.
        ShareTemplate.Visibility = model.SupportsBotTemplateShare && agent.CanShareAsTemplate
            ? Visibility.Visible : Visibility.Collapsed;

        Closing += OnClosing;
        Loaded += (_, _) => { PersonaName.Focus(); PersonaName.SelectAll(); };
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    // 单行框回车就保存；描述（多行）里回车换行、Ctrl+Enter 保存；Shift+Enter 留给输入框自己。
    private void OnPersonaKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || e.OriginalSource is not TextBox box) return;
        var modifiers = Keyboard.Modifiers;
        if (!PersonaKeys.SavesOnEnter(box.AcceptsReturn,
                modifiers.HasFlag(ModifierKeys.Shift), modifiers.HasFlag(ModifierKeys.Control)))
            return;
        e.Handled = true;
        // Going through the Save button's state means Enter does nothing while a save is in
        // flight, because OnSave disables Save until the server answers.
        if (Save.IsEnabled) OnSave(Save, e);
    }

    private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // The agent's original fields are compared with the raw box text, so added spaces alone
        // count as a change. Cancel and OnShareTemplate's Close also pass through this check.
        if (_settled || !AgentPersona.DraftChanged(
            (_agent.Name, _agent.Title, _agent.Description, _agent.TagLine),
            (PersonaName.Text, PersonaTitle.Text, PersonaDescription.Text, PersonaTags.Text)))
            return;

        if (!MessageDialog.Confirm(OwnerWindow, "放弃未保存的修改？",
            "关掉之后，这次改的名称、头衔、描述和标签都不会保存。", "放弃修改", "继续编辑", danger: true))
            e.Cancel = true;
    }

    private void ApplyAvatar()
    {
        AvatarDisc.Fill = (System.Windows.Media.Brush)new AgentColorConverter().Convert(
            _agent.Id, typeof(System.Windows.Media.Brush), null, System.Globalization.CultureInfo.CurrentCulture);
        AvatarInitial.Text = (string)new InitialConverter().Convert(
            _agent.DisplayName, typeof(string), null, System.Globalization.CultureInfo.CurrentCulture);
        AvatarImage.AgentId = _agent.Id;
        AvatarImage.AvatarUrl = _agent.AvatarUrl;
        ResetAvatarLink.Visibility = _model.HasCustomAvatarFor(_agent.Id)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnPickAvatar(object sender, RoutedEventArgs e)
    {
        // The warning is captured first, so only a warning produced by this pick is shown and an
        // older one is ignored.
        var beforeReason = _model.Warning;
        var sync = _model.PickAvatarForPersona(_agent.Id);
        if (sync is null)
        {
            // 没选文件（取消选择）时 Warning 不变，静默回到原样；格式不对时 Warning 已经说过原因。
            if (_model.Warning != beforeReason && !string.IsNullOrEmpty(_model.Warning))
                Fail(_model.Warning);
            return;
        }
        await RunAvatarSync(sync);
    }

    private async void OnResetAvatar(object sender, RoutedEventArgs e)
        => await RunAvatarSync(_model.ResetAvatarForPersona(_agent.Id));

    // 等上传有了结果，并把结果写回窗口。
    private async Task RunAvatarSync(Task sync)
    {
        SetAvatarBusy(true);
        var beforeReason = _model.Warning;
        // The finally block unlocks the controls and redraws the avatar even if the sync throws.
        // Redrawing also re-evaluates whether the reset link should show.
        try { await sync; }
        finally
        {
            SetAvatarBusy(false);
            ApplyAvatar();
        }

        // When no new warning appears, the status line keeps the note that SetAvatarBusy(false)
        // restored.
        if (_model.Warning != beforeReason && !string.IsNullOrEmpty(_model.Warning))
            AvatarStatus.Text = _model.Warning;
    }

    private void SetAvatarBusy(bool busy)
    {
        AvatarButton.IsEnabled = !busy;
        PickAvatarLink.IsEnabled = !busy;
        ResetAvatarLink.IsEnabled = !busy;
        AvatarStatus.Text = busy ? "正在保存头像…" : AvatarNote;
    }

    // 模板能力全新且可选，一定保留传统路径，绝不让入口消失。先试交给助手起草，
    // 缺协议能力时回退到现有 BotShareWindow。
    private async void OnShareTemplate(object sender, RoutedEventArgs e)
    {
        var usedAssistant = _model.SupportsBotTemplateAssistantDraft;
        if (usedAssistant)
        {
            // A false result from the assistant request falls through to the BotShareWindow path
            // below.
            usedAssistant = await _model.RequestBotTemplateDraftByAssistantAsync(_agent.Id, null);
        }
        if (usedAssistant)
        {
            Close();
            return;
        }
        if (await BotShareWindow.ShowAsync(this, _model, _agent) is not null)
            _model.RefreshBotTemplatesAsync();
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        // Only the name is trimmed. Title, description and tags are sent exactly as typed.
        var name = PersonaName.Text.Trim();
        if (name.Length == 0)
        {
            Fail("名称不能为空。它会显示在侧边栏、对话标题，以及别的 Agent 看到的协作目录里。");
            PersonaName.Focus();
            return;
        }

        Save.IsEnabled = false;
        var ok = await _model.SavePersonaAsync(_agent.Id, name, PersonaTitle.Text,
            PersonaDescription.Text, PersonaTags.Text);
        // Save is re-enabled whatever the outcome, so the user can retry after a failure.
        Save.IsEnabled = true;

        // On failure the window stays open with the edits intact, and _settled stays false.
        if (!ok) { Fail("没连上服务器，这次修改没发出去。"); return; }
        _settled = true;
        Close();
    }

    private void Fail(string reason)
    {
        Problem.Text = reason;
        Problem.Visibility = Visibility.Visible;
    }
}
