/*
 * Shows an overlay card asking the user to pick a main bot. Attach supplies the view model and the
 * callback that creates a bot. Open builds one button per entry in MainBotChoices and shows the
 * card. Choosing, creating or skipping goes through the model, and Close hides the card and clears
 * the buttons. The _busy flag lets only one of ChooseAsync, CreateAsync and SkipAsync proceed at a
 * time. IsOpen stays true while the card is hidden during creation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EllaRa.App.ViewModels;
using EllaRa.Core.Ui;

namespace EllaRa.App.Views;

/// <summary>
/// 主 Bot 宣讲：盖在主窗口上的一张卡，小云朵打招呼，列出现有助手让用户挑一个当主 Bot，
/// 也可以先新建一个，或者「以后再说」（只下发「已宣讲」标记）。
/// 主窗口在 <see cref="MainViewModel.MainBotIntroRequested"/> 时 <see cref="Open"/>。
/// </summary>
public sealed class MainBotIntro : UserControl
{
    private readonly DouCloudMascotView _mascot = new() { Width = 96, Height = 96, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly StackPanel _choices = new();
    private readonly TextBlock _error = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
    private readonly Button _create = new() { Content = "新建一个助手", Margin = new Thickness(0, 12, 0, 0) };
    private readonly Button _skip = new() { Content = "以后再说", Margin = new Thickness(0, 6, 0, 0) };
    /// <summary>
    /// Null until Attach is called; until then Open, ChooseAsync and SkipAsync do nothing.
    /// </summary>
    private MainViewModel? _model;
    private Func<Task<string?>>? _createBot;
    /// <summary>
    /// Set while an awaited operation runs, so further clicks or Esc return early instead of
    /// starting a second request.
    /// </summary>
    private bool _busy;

    public MainBotIntro()
    {
        // Starts hidden, and is focusable so it can take focus when opened and receive Esc.
        Visibility = Visibility.Collapsed;
        Focusable = true;

        var scrim = new Border();
        scrim.SetResourceReference(Border.BackgroundProperty, "DialogScrim");

        var headline = new TextBlock
        {
            Text = "选一个主 Bot",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0),
        };
        headline.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryText");
        var detail = new TextBlock
        {
            Text = "主 Bot 是你最常找的那个助手：启动时先打开它，日报也由它来发。以后可以在会话的右键菜单里改。",
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 6, 0, 14),
        };
        detail.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryText");
        _error.SetResourceReference(TextBlock.ForegroundProperty, "DangerText");

        _create.SetResourceReference(StyleProperty, "OutlineButton");
        _skip.SetResourceReference(StyleProperty, "GhostButton");
        _create.Click += async (_, _) => await CreateAsync();
        _skip.Click += async (_, _) => await SkipAsync();

        var list = new ScrollViewer
        {
            Content = _choices,
            MaxHeight = 260,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };

        var body = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        body.Children.Add(_mascot);
        body.Children.Add(headline);
        body.Children.Add(detail);
        body.Children.Add(list);
        body.Children.Add(_error);
        body.Children.Add(_create);
        body.Children.Add(_skip);

        var card = new Border
        {
            Width = 400,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(1),
            Child = body,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 28, ShadowDepth = 6, Direction = 270, Opacity = 0.18, Color = Colors.Black,
            },
        };
        card.SetResourceReference(Border.BackgroundProperty, "PanelBackground");
        card.SetResourceReference(Border.BorderBrushProperty, "Divider");
        // Keeps the card clickable even where it overlaps an area the window chrome treats as its
        // caption.
        System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(card, true);

        var root = new Grid();
        root.Children.Add(scrim);
        root.Children.Add(card);
        Content = root;

        // Esc 等于「以后再说」。
        PreviewKeyDown += async (_, e) =>
        {
            // Esc is ignored unless the card is open.
            if (e.Key != Key.Escape || !IsOpen) return;
            e.Handled = true;
            await SkipAsync();
        };
    }

    /// <summary>宣讲卡是否正摆在窗口上（新建助手的那一段也算开着）。</summary>
    public bool IsOpen { get; private set; }

    /// <summary>接上视图模型；<paramref name="createBot"/> 打开新建助手的面板，返回新助手的 id（取消时 null）。</summary>
    public void Attach(MainViewModel model, Func<Task<string?>> createBot)
    {
        _model = model;
        _createBot = createBot;
    }

    /// <summary>摆出宣讲卡，候选项按当时的助手列表现排。</summary>
    public void Open()
    {
        // Calling Open while already open does nothing. Opening resets _busy and clears any
        // earlier error.
        if (IsOpen || _model is null) return;
        IsOpen = true;
        _busy = false;
        ShowError(null);
        Render();
        Visibility = Visibility.Visible;
        _mascot.State = DouCloudState.ReadyWink;
        // Focus is deferred to input priority so it runs after the control has become visible; a
        // collapsed element cannot take focus.
        Dispatcher.BeginInvoke(() => Focus(), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void Close()
    {
        IsOpen = false;
        _busy = false;
        Visibility = Visibility.Collapsed;
        _choices.Children.Clear();
    }

    private void Render()
    {
        _choices.Children.Clear();
        // With no model attached the list is empty, and the create button then reads as the first
        // step.
        var choices = _model?.MainBotChoices ?? [];
        foreach (var choice in choices)
        {
            var name = new TextBlock { Text = choice.Name, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            name.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryText");
            var row = new DockPanel { LastChildFill = true };
            // The hidden note is docked right and added before the name, so with LastChildFill the
            // name takes the remaining width and is trimmed with an ellipsis.
            if (choice.IsHidden)
            {
                var hidden = new TextBlock { Text = "已隐藏，选中后恢复显示", FontSize = 11.5, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                hidden.SetResourceReference(TextBlock.ForegroundProperty, "MutedText");
                DockPanel.SetDock(hidden, Dock.Right);
                row.Children.Add(hidden);
            }
            row.Children.Add(name);
            var button = new Button
            {
                Content = row,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 0, 6),
                Padding = new Thickness(12, 8, 12, 8),
            };
            button.SetResourceReference(StyleProperty, "BorderedButton");
            // Copies the id into a local so each button's handler keeps its own value.
            var agentId = choice.AgentId;
            button.Click += async (_, _) => await ChooseAsync(agentId);
            _choices.Children.Add(button);
        }
        _create.Content = choices.Count == 0 ? "先新建一个助手" : "新建一个助手";
    }

    private async Task ChooseAsync(string agentId)
    {
        if (_busy || _model is null) return;
        _busy = true;
        try
        {
            await _model.ChooseMainBotAsync(agentId);
            // The card closes only after the model call succeeds. On failure it stays open, _busy
            // is cleared and the error is shown. Cancellation is not caught and propagates.
            Close();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _busy = false;
            ShowError("没设成，检查一下连接状态再试。");
        }
    }

    /// <summary>新建期间先让开，建好就直接设为主 Bot；取消了就回到宣讲卡。</summary>
    private async Task CreateAsync()
    {
        if (_busy || _createBot is null) return;
        _busy = true;
        // The card is hidden while the create panel is in use, but IsOpen stays true.
        Visibility = Visibility.Collapsed;
        string? created;
        try
        {
            created = await _createBot();
        }
        finally
        {
            // The finally block clears _busy even if createBot throws; the exception then
            // propagates out of the click handler.
            _busy = false;
        }
        // If the card was closed while creation ran, it is not shown again.
        if (!IsOpen) return;
        if (!string.IsNullOrEmpty(created))
        {
            // A new id goes straight to ChooseAsync; if that succeeds it has already closed the
            // card.
            await ChooseAsync(created);
            if (!IsOpen) return;
        }
        // After a cancel or a failed choice, the list is rebuilt so it reflects the current
        // assistants, and the card is shown again.
        Render();
        Visibility = Visibility.Visible;
    }

    private async Task SkipAsync()
    {
        if (_busy || _model is null) return;
        _busy = true;
        try
        {
            await _model.SkipMainBotIntroAsync();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // 标记没送出去也照样关：下次启动策略会再问。
        }
        Close();
    }

    private void ShowError(string? text)
    {
        _error.Text = text ?? string.Empty;
        // A null or empty text hides the error line.
        _error.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }
}
