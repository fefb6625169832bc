/*
 * Builds the exchange panel entirely in code and keeps it in step with the main view-model. The
 * header holds segment buttons and a mark-read button, followed by a warning line. In the body
 * grid, the list, the empty text and an incident detail overlay share one cell. Model property
 * changes are routed to one of three render methods, and collection changes on the exchange view
 * rebuild the rows. The constructor syncs the model first and renders everything once; closing
 * unsubscribes both handlers and closes any open incident detail.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EllaRa.App.ViewModels;

namespace EllaRa.App.Views;

/// <summary>
/// 「记录」：Agent 之间的协作往来。可看当前 Agent 或全部，可只看异常；
/// 点一条异常看详情，能从详情直接打开这两个 Agent 的往来。数据全在 MainViewModel 里，这里只画。
/// </summary>
public sealed class ExchangeWindow : DialogPanel
{
    /// <summary>
    /// The model owns all state; this panel only reads it and calls its methods.
    /// </summary>
    private readonly MainViewModel _model;
    private readonly Button _scopeMine;
    private readonly Button _scopeAll;
    private readonly Button _incidents;
    private readonly Button _markAllRead;
    private readonly TextBlock _waiting;
    private readonly StackPanel _rows;
    private readonly TextBlock _empty;
    private readonly ScrollViewer _listScroll;
    private readonly Border _detail;
    /// <summary>
    /// Kept so that the instance subscribed is the one unsubscribed on close. It is null when the
    /// exchange view raises no collection notifications; rows then rebuild only on the HasExchange
    /// and ExchangeEmptyHint property changes.
    /// </summary>
    private readonly INotifyCollectionChanged? _view;

    public ExchangeWindow(MainViewModel model)
    {
        _model = model;
        Title = "记录";
        Width = 560;
        Height = 640;
        SetResourceReference(BackgroundProperty, "PageBackground");

        var title = new TextBlock
        {
            Text = "记录",
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryText");

        // The two scope segments set the flag to fixed values, while the incidents segment toggles
        // it. The highlight is applied later in RenderChrome.
        _scopeMine = Segment("当前 Agent", () => _model.ExchangeShowsAll = false);
        _scopeAll = Segment("全部", () => _model.ExchangeShowsAll = true);
        // IncidentsTitle is only the starting label; RenderChrome replaces the content to add the
        // unread badge.
        _incidents = Segment(_model.IncidentsTitle, () => _model.ExchangeShowsIncidents = !_model.ExchangeShowsIncidents);
        _incidents.Margin = new Thickness(12, 0, 0, 0);

        // Its visibility is decided in RenderChrome from ShowsMarkAllIncidentsRead.
        _markAllRead = new Button { Content = "全部标为已读", FontSize = 12.5, Margin = new Thickness(8, 0, 0, 0) };
        _markAllRead.SetResourceReference(StyleProperty, "FlatButton");
        _markAllRead.Click += (_, _) => _model.MarkAllListedIncidentsRead();

        var tools = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        tools.Children.Add(_scopeMine);
        tools.Children.Add(_scopeAll);
        tools.Children.Add(_incidents);
        tools.Children.Add(_markAllRead);

        // The title gets an auto-width column, and the tools fill the remaining star column,
        // aligned right.
        var header = new Grid { Margin = new Thickness(24, 20, 24, 8) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.Children.Add(title);
        Grid.SetColumn(tools, 1);
        header.Children.Add(tools);

        _waiting = new TextBlock { FontSize = 12.5, Margin = new Thickness(24, 0, 24, 8) };
        _waiting.SetResourceReference(TextBlock.ForegroundProperty, "Warning");

        var rule = new Border { Height = 1 };
        rule.SetResourceReference(Border.BackgroundProperty, "Divider");

        _rows = new StackPanel { Margin = new Thickness(12, 8, 12, 16) };
        _empty = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(40),
        };
        _empty.SetResourceReference(TextBlock.ForegroundProperty, "MutedText");
        _listScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _rows,
        };
        _detail = new Border { Visibility = Visibility.Collapsed };
        _detail.SetResourceReference(Border.BackgroundProperty, "PageBackground");

        // Three children share one grid cell. The detail border, added last, draws over the list
        // and the empty text when visible.
        var body = new Grid();
        body.Children.Add(_listScroll);
        body.Children.Add(_empty);
        body.Children.Add(_detail);

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The rows hold the header, the waiting hint and the divider, then the body takes the
        // remaining height.
        root.RowDefinitions.Add(new RowDefinition());
        root.Children.Add(header);
        Grid.SetRow(_waiting, 1);
        root.Children.Add(_waiting);
        Grid.SetRow(rule, 2);
        root.Children.Add(rule);
        Grid.SetRow(body, 3);
        root.Children.Add(body);
        Content = root;

        _view = _model.ExchangeView as INotifyCollectionChanged;
        if (_view is not null) _view.CollectionChanged += OnItemsChanged;
        _model.PropertyChanged += OnModelChanged;
        // Unsubscribing keeps the model from holding this closed panel through its event handlers.
        Closed += (_, _) =>
        {
            if (_view is not null) _view.CollectionChanged -= OnItemsChanged;
            _model.PropertyChanged -= OnModelChanged;
            // Closing the panel also clears the incident detail in the model, so a new panel's
            // first RenderDetail starts on the list.
            _model.CloseIncidentDetail();
        };

        // SyncExchange runs before the first renders, so they read the state after the sync.
        _model.SyncExchange();
        RenderChrome();
        RenderRows();
        RenderDetail();
    }

    /// <summary>
    /// Any collection change, whatever its kind, triggers a full rebuild.
    /// </summary>
    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e) => RenderRows();

    /// <summary>
    /// Each property maps to the part of the panel that shows it; other properties are ignored.
    /// </summary>
    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.ExchangeShowsAll):
            case nameof(MainViewModel.ExchangeShowsIncidents):
            case nameof(MainViewModel.UnreadIncidentBadge):
            case nameof(MainViewModel.ShowsMarkAllIncidentsRead):
            case nameof(MainViewModel.ExchangeWaitingHint):
                RenderChrome();
                break;
            case nameof(MainViewModel.HasExchange):
            case nameof(MainViewModel.ExchangeEmptyHint):
                RenderRows();
                break;
            case nameof(MainViewModel.IncidentDetail):
            case nameof(MainViewModel.CanOpenIncidentPair):
                RenderDetail();
                break;
        }
    }

    /// <summary>范围、异常开关、未读角标、等待提示。</summary>
    private void RenderChrome()
    {
        Paint(_scopeMine, !_model.ExchangeShowsAll);
        Paint(_scopeAll, _model.ExchangeShowsAll);
        Paint(_incidents, _model.ExchangeShowsIncidents);
        // The badge follows the title after a space, and only while there are unread incidents.
        _incidents.Content = _model.HasUnreadIncidents
            ? $"{_model.IncidentsTitle} {_model.UnreadIncidentBadge}"
            : _model.IncidentsTitle;
        _markAllRead.Visibility = _model.ShowsMarkAllIncidentsRead ? Visibility.Visible : Visibility.Collapsed;
        var waiting = _model.ExchangeWaitingHint;
        _waiting.Text = waiting;
        // An empty or null hint collapses the line, so the header sits directly above the divider.
        _waiting.Visibility = string.IsNullOrEmpty(waiting) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>按当前视图重画列表；没有条目时显示空状态的说明。</summary>
    private void RenderRows()
    {
        // Rows are rebuilt from scratch each time, so their order and unread styling follow the
        // view's current order and flags.
        _rows.Children.Clear();
        // The list is materialized once, so the count used for the empty state matches the rows
        // just added.
        var items = _model.ExchangeView.Cast<ExchangeItem>().ToList();
        foreach (var item in items) _rows.Children.Add(Row(item));
        _empty.Text = _model.ExchangeEmptyHint;
        // The empty hint and the scroll list are never visible together. The hint text is updated
        // even while hidden.
        _empty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _listScroll.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>一条协作：标题、状态、正文摘要、时间与发起方。异常条可点开详情。</summary>
    private UIElement Row(ExchangeItem item)
    {
        // Unread items get a semibold headline and, below, a dot on the left.
        var headline = new TextBlock
        {
            Text = item.Headline,
            FontSize = 13.5,
            FontWeight = item.IsUnread ? FontWeights.SemiBold : FontWeights.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        headline.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryText");

        // LastChildFill lets the headline, added last, take the space between the left dot and the
        // right status label, and trim with an ellipsis there.
        var top = new DockPanel { LastChildFill = true };
        if (item.IsUnread)
        {
            var dot = new Border
            {
                Width = 7, Height = 7, CornerRadius = new CornerRadius(3.5),
                Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            dot.SetResourceReference(Border.BackgroundProperty, "UnreadBadge");
            DockPanel.SetDock(dot, Dock.Left);
            top.Children.Add(dot);
        }
        // Failed wins over waiting for both the label and its color when both flags are set.
        if (item.IsFailed || item.IsWaiting)
        {
            var state = new TextBlock
            {
                Text = item.IsFailed ? "没完成" : "等回复",
                FontSize = 12,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            state.SetResourceReference(TextBlock.ForegroundProperty, item.IsFailed ? "DangerText" : "Warning");
            DockPanel.SetDock(state, Dock.Right);
            top.Children.Add(state);
        }
        top.Children.Add(headline);

        var stack = new StackPanel();
        stack.Children.Add(top);
        // A whitespace-only detail adds no line; otherwise the detail wraps and is clipped by
        // MaxHeight with a trailing ellipsis.
        if (!string.IsNullOrWhiteSpace(item.Detail))
        {
            var detail = new TextBlock
            {
                Text = item.Detail,
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = 54,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 4, 0, 0),
            };
            detail.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryText");
            stack.Children.Add(detail);
        }
        var meta = new TextBlock
        {
            Text = $"{item.Time} · {item.Origin}",
            FontSize = 11.5,
            Margin = new Thickness(0, 4, 0, 0),
        };
        meta.SetResourceReference(TextBlock.ForegroundProperty, "MutedText");
        stack.Children.Add(meta);

        // A transparent brush, unlike a null background, makes the whole border hit-testable, so
        // hover and clicks register on its empty space too.
        var row = new Border
        {
            Padding = new Thickness(12, 10, 12, 10),
            CornerRadius = new CornerRadius(8),
            Background = Brushes.Transparent,
            Child = stack,
        };
        // Only incidents get the hand cursor, hover color and click; other rows do not respond to
        // the mouse.
        if (item.IsIncident)
        {
            row.Cursor = Cursors.Hand;
            row.ToolTip = "查看详情";
            row.MouseEnter += (_, _) => row.SetResourceReference(Border.BackgroundProperty, "SidebarHover");
            row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
            row.MouseLeftButtonUp += (_, e) =>
            {
                // Handled stops the click from bubbling further once the detail is opened.
                e.Handled = true;
                _model.OpenIncidentDetail(item);
            };
        }
        return row;
    }

    /// <summary>异常详情：盖在列表上，返回即关掉。</summary>
    private void RenderDetail()
    {
        // When the model has no detail, the overlay is cleared and collapsed, revealing the list
        // underneath.
        if (_model.IncidentDetail is not { } item)
        {
            _detail.Child = null;
            _detail.Visibility = Visibility.Collapsed;
            return;
        }

        // The overlay is rebuilt from current values each time IncidentDetail or
        // CanOpenIncidentPair changes.
        var back = new Button { Content = "返回", FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Left };
        back.SetResourceReference(StyleProperty, "FlatButton");
        back.Click += (_, _) => _model.CloseIncidentDetail();

        var heading = new TextBlock
        {
            Text = item.DetailsTitle,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0),
        };
        heading.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryText");
        var pair = new TextBlock { Text = item.PairLine, FontSize = 12.5, Margin = new Thickness(0, 4, 0, 0) };
        pair.SetResourceReference(TextBlock.ForegroundProperty, "MutedText");

        var stack = new StackPanel { Margin = new Thickness(24, 16, 24, 16) };
        stack.Children.Add(back);
        stack.Children.Add(heading);
        stack.Children.Add(pair);
        stack.Children.Add(Section("请求", item.RequestText, "PrimaryText"));
        stack.Children.Add(Section("原因", item.ErrorText, "DangerText"));
        // The request and reason sections always appear; the details section appears only when it
        // has non-whitespace text.
        if (!string.IsNullOrWhiteSpace(item.DetailsBody))
            stack.Children.Add(Section("详情", item.DetailsBody, "SecondaryText"));

        // The enabled state is read when the overlay is built; a later change to
        // CanOpenIncidentPair rebuilds it through RenderDetail.
        var open = new Button
        {
            Content = "打开往来",
            Margin = new Thickness(0, 20, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            IsEnabled = _model.CanOpenIncidentPair,
        };
        open.SetResourceReference(StyleProperty, "OutlineButton");
        // 禁用时也要能看到为什么
        ToolTipService.SetShowOnDisabled(open, true);
        open.ToolTip = _model.IncidentPairTip;
        // The panel closes only when OpenIncidentPair reports success; otherwise it stays on the
        // detail.
        open.Click += (_, _) =>
        {
            if (_model.OpenIncidentPair()) Close();
        };
        stack.Children.Add(open);

        _detail.Child = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = stack,
        };
        _detail.Visibility = Visibility.Visible;
    }

    private static UIElement Section(string label, string text, string foreground)
    {
        var caption = new TextBlock { Text = label, FontSize = 12, Margin = new Thickness(0, 16, 0, 4) };
        caption.SetResourceReference(TextBlock.ForegroundProperty, "MutedText");
        // A read-only, borderless TextBox is used instead of a TextBlock, which lets the text be
        // selected and copied.
        var body = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Padding = new Thickness(0),
        };
        body.SetResourceReference(ForegroundProperty, foreground);
        var stack = new StackPanel();
        stack.Children.Add(caption);
        stack.Children.Add(body);
        return stack;
    }

    /// <summary>
    /// Segment buttons share one style; their selection colors come from Paint.
    /// </summary>
    private static Button Segment(string text, Action click)
    {
        var button = new Button { Content = text, FontSize = 12.5, Padding = new Thickness(12, 5, 12, 5) };
        button.SetResourceReference(StyleProperty, "SpSeg");
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>选中的分段用强调底色。</summary>
    private static void Paint(Button segment, bool selected)
    {
        // The selected state uses resource references, so a theme change recolors it.
        if (selected)
        {
            segment.SetResourceReference(BackgroundProperty, "AccentSoft");
            segment.SetResourceReference(ForegroundProperty, "Accent");
        }
        else
        {
            // A local Background value replaces the earlier resource reference, so deselecting
            // removes the highlight.
            segment.Background = Brushes.Transparent;
            segment.SetResourceReference(ForegroundProperty, "SecondaryText");
        }
    }
}
