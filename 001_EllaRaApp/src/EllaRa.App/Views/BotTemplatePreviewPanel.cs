/*
 * Builds a modal preview of a bot template from one BotTemplateCardRow, with a header holding a
 * back button and title, a scrollable body, and a footer holding a failure message and a publish
 * button. Navigation state is just two fields, a page key and a selected routine or skill. Render
 * reads those fields and the row's current card, then replaces the whole body with freshly built
 * controls. Row clicks call Open, the back button calls GoBack, and row property changes either
 * re-render the panel or close it once publishing has succeeded. The small static helpers build
 * the grouped rows, labels, chevrons and button templates that every page shares.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EllaRa.App.ViewModels;
using EllaRa.Core.Chat;

namespace EllaRa.App.Views;

/// <summary>
/// Navigation has two levels. A null _page is the home view, a page key picks a list view, and a
/// non-null _item shows the detail of one routine or skill. Every change to either field goes
/// through Render, which rebuilds the body instead of patching it.
/// </summary>
public sealed class BotTemplatePreviewPanel : DialogPanel
{
    /// <summary>
    /// The only data source for the panel. The constructor subscribes to its PropertyChanged and
    /// the Closed handler removes that subscription.
    /// </summary>
    private readonly BotTemplateCardRow _row;
    private readonly TextBlock _title;
    private readonly Button _back;
    private readonly Border _headerRule;
    private readonly ScrollViewer _body;
    private readonly Button _publish;
    private readonly TextBlock _status;
    /// <summary>
    /// Holds null, "context", "routines" or "integrations". Any other non-null key shows the back
    /// button and an empty title, and falls through to the home body.
    /// </summary>
    private string? _page;
    /// <summary>
    /// When this is set it takes precedence over _page for both the title and the body.
    /// </summary>
    private BotTemplatePreviewItem? _item;

    public BotTemplatePreviewPanel(BotTemplateCardRow row)
    {
        _title = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 420,
        };
        _headerRule = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Bottom };
        _body = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        _status = new TextBlock
        {
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0),
        };
        _row = row;
        Title = "模板详情";
        Width = 640;
        Height = 720;

        // SetResourceReference keeps the resource lookup live, so replacing these theme brushes
        // recolours the panel without a rebuild.
        SetResourceReference(BackgroundProperty, "PageBackground");
        _title.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryText");
        _headerRule.SetResourceReference(Border.BackgroundProperty, "Divider");

        _back = IconButton(Chevron(true, 10), "返回");
        _back.HorizontalAlignment = HorizontalAlignment.Left;
        _back.Margin = new Thickness(16, 0, 0, 0);
        // Goes back one level, as described at GoBack.
        _back.Click += (_, _) => GoBack();

        // All three children share the grid's single cell, and their alignments alone place them:
        // the title is centred, the back button sits at the left and the rule sits at the bottom.
        var header = new Grid { Height = 64 };
        header.Children.Add(_title);
        header.Children.Add(_back);
        header.Children.Add(_headerRule);

        _publish = new Button
        {
            Content = "发布",
            MinWidth = 124,
            Height = 40,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            Template = PillTemplate(),
        };
        _publish.SetResourceReference(BackgroundProperty, "SendFill");
        _publish.SetResourceReference(ForegroundProperty, "SendGlyph");
        // This handler does not change the button's state itself. Its enabled state and label are
        // set in Render, which runs on the row changes handled in OnRowChanged.
        _publish.Click += async (_, _) => await _row.PublishAsync();
        var footerRule = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Top };
        footerRule.SetResourceReference(Border.BackgroundProperty, "Divider");
        // Column 0 takes the remaining width for the status text, column 1 is sized to the publish
        // button, and the top rule spans both columns.
        var footer = new Grid { Height = 72 };
        footer.ColumnDefinitions.Add(new ColumnDefinition());
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.Children.Add(footerRule);
        Grid.SetColumnSpan(footerRule, 2);
        // This replaces the margin given in the _status initializer.
        _status.Margin = new Thickness(24, 0, 16, 0);
        footer.Children.Add(_status);
        Grid.SetColumn(_publish, 1);
        _publish.Margin = new Thickness(0, 0, 22, 0);
        _publish.VerticalAlignment = VerticalAlignment.Center;
        footer.Children.Add(_publish);

        // The header and footer rows size to their content, and the middle row gives the scrolling
        // body whatever height is left.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Children.Add(header);
        Grid.SetRow(_body, 1);
        root.Children.Add(_body);
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);
        Content = root;

        _row.PropertyChanged += OnRowChanged;
        // Detaching here means the row's event stops referencing this panel once it closes.
        Closed += (_, _) => _row.PropertyChanged -= OnRowChanged;
        // Both navigation fields are still null at this point, so the first render shows the home
        // view.
        Render();
    }

    /// <summary>
    /// The panel closes only when IsPublished is raised and is now true, so a change back to false
    /// leaves it open. Card and StatusText changes re-render, and all other properties are ignored.
    /// </summary>
    private void OnRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(BotTemplateCardRow.IsPublished)
            && _row.IsPublished)
        {
            Close();
            return;
        }

        if (e.PropertyName is nameof(BotTemplateCardRow.Card)
            or nameof(BotTemplateCardRow.StatusText))
        {
            Render();
        }
    }

    /// <summary>
    /// Jumps straight to a page and, optionally, to one item on it. The index is looked up in
    /// Routines when the page is "routines" and in Skills for any other page. A negative or
    /// out-of-range index, or a missing preview, leaves the item null. For example, page "routines"
    /// with index 2 and two routines shows the routine list. Unlike Open, this does not scroll to
    /// the top.
    /// </summary>
    internal void ShowPageForPreview(string page, int itemIndex = -1)
    {
        var preview = _row.Card.Preview;
        BotTemplatePreviewItem? item = null;
        if (itemIndex >= 0 && preview is not null)
        {
            var items = page == "routines" ? preview.Routines : preview.Skills;
            item = itemIndex < items.Count ? items[itemIndex] : null;
        }

        _page = page;
        _item = item;
        Render();
    }

    /// <summary>
    /// A detail view returns to the list it came from, because _page is kept. A skill opened from
    /// the context page therefore goes back to the context page, and a page goes back to home.
    /// </summary>
    private void GoBack()
    {
        if (_item is not null)
        {
            _item = null;
        }
        else
        {
            _page = null;
        }

        Render();
    }

    /// <summary>
    /// Called from row click handlers. The scroll position is reset after the new body is set, so
    /// the new page is shown from its top.
    /// </summary>
    private void Open(string page, BotTemplatePreviewItem? item = null)
    {
        _page = page;
        _item = item;
        Render();
        _body.ScrollToTop();
    }

    private void Render()
    {
        var card = _row.Card;
        // A card without a preview is rendered as empty, so every branch below can read counts and
        // lists without null checks.
        var preview = card.Preview ?? new BotTemplatePreview(
            string.Empty, [], [], [], [], 0);
        var home = _page is null;
        _back.Visibility = home ? Visibility.Collapsed : Visibility.Visible;
        _headerRule.Visibility = home ? Visibility.Collapsed : Visibility.Visible;
        // The title comes from the item name first, then the page label, and it is empty on the
        // home view.
        _title.Text = _item?.Name
            ?? _page switch
            {
                "context" => "上下文",
                "routines" => "例行任务",
                "integrations" => "集成",
                _ => string.Empty,
            };
        // The publish button's enabled state follows the row's command.
        _publish.IsEnabled = _row.PublishCommand.CanExecute(null);
        _publish.Content = _row.IsBusy ? "正在发布…" : "发布";
        // The status line is shown only when the row has failed. The MutedText brush is chosen
        // only while the line is collapsed.
        _status.Text = _row.IsFailed ? _row.StatusText : string.Empty;
        _status.Visibility = _row.IsFailed ? Visibility.Visible : Visibility.Collapsed;
        _status.SetResourceReference(TextBlock.ForegroundProperty,
            _row.IsFailed ? "DangerText" : "MutedText");
        // The home view uses a smaller top margin and a larger avatar, 100 against 72. Avatar adds
        // a bottom gap only for sizes below 100.
        var stack = new StackPanel { Margin = new Thickness(28, home ? 8 : 24, 28, 24) };
        stack.Children.Add(Avatar(card, home ? 100 : 72));

        // The item check comes first, so a selected item overrides whatever page is set.
        if (_item is not null)
        {
            RenderItem(stack, _item);
        }
        else if (_page == "context")
        {
            RenderContext(stack, preview, card.Summary);
        }
        else if (_page == "routines")
        {
            // An empty list becomes a single row that cannot be clicked. Otherwise each routine
            // row opens its detail and keeps "routines" as the page, so back returns to this list.
            stack.Children.Add(Group(preview.Routines.Count == 0
                ? [Row("没有例行任务")]
                : preview.Routines.Select(r => Row(r.Name, null,
                    () => Open("routines", r))).ToArray()));
        }
        else if (_page == "integrations")
        {
            // Integrations are plain names, so these rows get no open action and no chevron.
            stack.Children.Add(Group(preview.Integrations.Count == 0
                ? [Row("没有用到集成")]
                : preview.Integrations.Select(i => Row(i)).ToArray()));
            stack.Children.Add(Note("只记名字，不带你的授权。别人导入后要自己连上。"));
        }
        else
        {
            RenderHome(stack, card, preview);
        }

        _body.Content = stack;
    }

    /// <summary>
    /// The display name falls back to the card's AgentName when the card name is empty.
    /// </summary>
    private void RenderHome(StackPanel stack, BotTemplateShareCard card, BotTemplatePreview preview)
    {
        var name = Text(card.Name.Length > 0 ? card.Name : card.AgentName, 20, "PrimaryText", FontWeights.SemiBold);
        name.HorizontalAlignment = HorizontalAlignment.Center;
        name.Margin = new Thickness(0, 14, 0, 0);
        stack.Children.Add(name);

        // An UpdatedAt at or before the Unix epoch counts as unset, and CreatedAt is shown
        // instead, converted to local time as month and day.
        var updated = card.UpdatedAt > DateTimeOffset.UnixEpoch ? card.UpdatedAt : card.CreatedAt;
        var updatedText = Text($"上次更新 {updated.ToLocalTime():M月d日}", 13.5, "MutedText");
        updatedText.HorizontalAlignment = HorizontalAlignment.Center;
        updatedText.Margin = new Thickness(0, 4, 0, 0);
        stack.Children.Add(updatedText);

        // The summary block appears only when the summary holds something other than whitespace.
        if (card.Summary.Trim().Length > 0)
        {
            var summary = Text(card.Summary, 14, "SecondaryText");
            summary.TextAlignment = TextAlignment.Center;
            summary.HorizontalAlignment = HorizontalAlignment.Center;
            summary.Margin = new Thickness(8, 12, 8, 0);
            summary.LineHeight = 22;
            stack.Children.Add(summary);
        }

        // The context subtitle depends on the counts. With no skills and MemoryCount 3 it reads
        // "指令和技能、3 条记忆". With both at zero it reads "指令". The routine and integration subtitles
        // join every name and rely on the row's trimming to fit.
        var group = Group(
            Row("上下文",
                preview.Skills.Count > 0 || preview.MemoryCount > 0
                    ? "指令和技能" + (preview.MemoryCount > 0 ? $"、{preview.MemoryCount} 条记忆" : string.Empty)
                    : "指令",
                () => Open("context")),
            Row("例行任务",
                preview.Routines.Count == 0
                    ? "没有"
                    : string.Join("、", preview.Routines.Select(r => r.Name)),
                () => Open("routines")),
            Row("集成", preview.Integrations.Count == 0 ? "没有" : string.Join("、", preview.Integrations),
                () => Open("integrations")));
        group.Margin = new Thickness(0, 24, 0, 0);
        stack.Children.Add(group);
    }

    /// <summary>
    /// Builds the page as summary, collapsible instructions, skills, then memory when there is any,
    /// and ends with a privacy note.
    /// </summary>
    private void RenderContext(StackPanel stack, BotTemplatePreview preview, string summary)
    {
        // A null summary is accepted here and shown as the "no summary" text.
        var trimmed = (summary ?? string.Empty).Trim();
        stack.Children.Add(Label("简介"));
        var summaryText = Text(trimmed.Length > 0 ? trimmed : "（没有简介）", 14, "PrimaryText");
        summaryText.LineHeight = 22;
        var summaryBox = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18, 16, 18, 16),
            Child = summaryText,
        };
        summaryBox.SetResourceReference(Border.BackgroundProperty, "PanelBackground");
        stack.Children.Add(summaryBox);

        stack.Children.Add(Label("指令"));
        var instructionsText = preview.Instructions.Trim();
        var instructions = Text(instructionsText.Length > 0 ? instructionsText : "（空）", 13.5, "SecondaryText");
        instructions.LineHeight = 21;
        // The instructions start collapsed, and the toggle flips their visibility and its own
        // label. This state lives only in these controls, so any Render collapses them again.
        instructions.Visibility = Visibility.Collapsed;
        var instructionsBox = new StackPanel();
        var toggle = Text("查看完整指令", 13.5, "SecondaryText");
        toggle.Cursor = Cursors.Hand;
        toggle.MouseLeftButtonUp += (_, _) =>
        {
            var expanded = instructions.Visibility != Visibility.Visible;
            instructions.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            toggle.Text = expanded ? "收起" : "查看完整指令";
        };
        instructionsBox.Children.Add(toggle);
        instructions.Margin = new Thickness(0, 12, 0, 0);
        instructionsBox.Children.Add(instructions);
        var instructionsCard = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18, 16, 18, 16),
            Child = instructionsBox,
        };
        instructionsCard.SetResourceReference(Border.BackgroundProperty, "PanelBackground");
        stack.Children.Add(instructionsCard);

        stack.Children.Add(Label("技能"));
        stack.Children.Add(Group(preview.Skills.Count == 0
            ? [Row("没有技能")]
            : preview.Skills.Select(s => Row(s.Name, null, () => Open("context", s))).ToArray()));

        // MemoryCount can exceed the listed Memory entries. For example, a count of 12 with 5
        // entries labels the section with 12, shows five rows and adds the note "只列了前 5 条。".
        if (preview.MemoryCount > 0)
        {
            stack.Children.Add(Label($"记忆（{preview.MemoryCount} 条）"));
            stack.Children.Add(Group(preview.Memory.Select(m => Row(m, null, null, wrap: true)).ToArray()));
            if (preview.MemoryCount > preview.Memory.Count)
            {
                stack.Children.Add(Note($"只列了前 {preview.Memory.Count} 条。"));
            }
        }

        stack.Children.Add(Note("你的账号、密码、聊天记录和文件都不会带进模板。"));
    }

    /// <summary>
    /// Routines and skills share this detail view. The schedule section appears only when Cron is
    /// non-empty, which in practice separates routines from skills.
    /// </summary>
    private static void RenderItem(StackPanel stack, BotTemplatePreviewItem item)
    {
        if (item.Cron.Length > 0)
        {
            stack.Children.Add(Label("时间"));
            stack.Children.Add(Group(Row(item.Cron)));
            stack.Children.Add(Note("别人导入后，这个任务默认是暂停的，要他自己打开。"));
        }

        stack.Children.Add(Label("说明"));
        var body = Text(item.Description.Length > 0 ? item.Description : "（没有说明）", 14, "PrimaryText");
        body.LineHeight = 22;
        var box = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18, 16, 18, 16),
            Child = body,
        };
        box.SetResourceReference(Border.BackgroundProperty, "PanelBackground");
        stack.Children.Add(box);
    }

    /// <summary>
    /// A new AgentAvatarView is created on every Render, using the card's agent id and the row's
    /// avatar URL.
    /// </summary>
    private FrameworkElement Avatar(BotTemplateShareCard card, double size)
    {
        var host = new Border
        {
            Width = size,
            Height = size,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, size < 100 ? 20 : 0),
            Child = new AgentAvatarView
            {
                AgentId = card.AgentId,
                AvatarUrl = _row.AvatarUrl,
                Width = size,
                Height = size,
            },
        };
        return host;
    }

    /// <summary>
    /// Divider lines go only between consecutive rows, never before the first one. Three rows
    /// therefore produce five children: row, line, row, line, row.
    /// </summary>
    private static Border Group(params FrameworkElement[] rows)
    {
        var stack = new StackPanel();
        for (var i = 0; i < rows.Length; i++)
        {
            if (i > 0)
            {
                var line = new Border { Height = 1, Margin = new Thickness(16, 0, 16, 0) };
                line.SetResourceReference(Border.BackgroundProperty, "Divider");
                stack.Children.Add(line);
            }

            stack.Children.Add(rows[i]);
        }

        var card = new Border { CornerRadius = new CornerRadius(14), Child = stack, ClipToBounds = true };
        card.SetResourceReference(Border.BackgroundProperty, "PanelBackground");
        return card;
    }

    /// <summary>
    /// A row is 56 high without a subtitle and 66 with one. Without an open action it is returned
    /// as a plain grid with an 18 side margin. With an action, the grid's margin is cleared and
    /// RowTemplate's fixed 18 padding gives the same inset inside a clickable button.
    /// </summary>
    private static FrameworkElement Row(string title, string? subtitle = null, Action? open = null,
        bool wrap = false)
    {
        var grid = new Grid { MinHeight = subtitle is null ? 56 : 66, Margin = new Thickness(18, 0, 18, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var texts = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, wrap ? 10 : 0, 0, wrap ? 10 : 0),
        };
        var titleText = Text(title, 14.5, "PrimaryText");
        // Normal rows are a single line trimmed with an ellipsis. Wrapping rows, used for memory
        // entries, use a smaller font and can span several lines.
        if (!wrap)
        {
            titleText.TextWrapping = TextWrapping.NoWrap;
            titleText.TextTrimming = TextTrimming.CharacterEllipsis;
        }
        else
        {
            titleText.FontSize = 13.5;
            titleText.LineHeight = 20;
        }

        texts.Children.Add(titleText);
        if (subtitle is not null)
        {
            var sub = Text(subtitle, 13.5, "MutedText");
            sub.TextWrapping = TextWrapping.NoWrap;
            sub.TextTrimming = TextTrimming.CharacterEllipsis;
            sub.Margin = new Thickness(0, 2, 0, 0);
            texts.Children.Add(sub);
        }

        grid.Children.Add(texts);
        if (open is null)
        {
            return grid;
        }

        var chevron = Chevron(false, 9);
        chevron.Margin = new Thickness(12, 0, 0, 0);
        Grid.SetColumn(chevron, 1);
        grid.Children.Add(chevron);
        // The side inset now comes from the button template, so the grid's own margin is removed
        // to avoid doubling it.
        grid.Margin = new Thickness(0);
        var button = new Button
        {
            Content = grid,
            Cursor = Cursors.Hand,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Template = RowTemplate(),
            Padding = new Thickness(18, 0, 18, 0),
        };
        button.Click += (_, _) => open();
        return button;
    }

    private static TextBlock Label(string text)
    {
        var label = Text(text, 13, "MutedText");
        label.Margin = new Thickness(10, 22, 0, 8);
        return label;
    }

    private static TextBlock Note(string text)
    {
        var note = Text(text, 12.5, "MutedText");
        note.Margin = new Thickness(10, 10, 0, 0);
        return note;
    }

    /// <summary>
    /// Every text block wraps by default, and callers that need one line override this.
    /// </summary>
    private static TextBlock Text(string text, double size, string brush, FontWeight? weight = null)
    {
        var block = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap };
        block.FontWeight = weight ?? FontWeights.Normal;
        block.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return block;
    }

    /// <summary>
    /// The path is five units wide and ten high. Stretch.Uniform scales it to the requested height,
    /// pointing left for the back button and right as the affordance on rows.
    /// </summary>
    private static FrameworkElement Chevron(bool left, double height)
    {
        var path = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(left ? "M5,0 L0,5 L5,10" : "M0,0 L5,5 L0,10"),
            StrokeThickness = 1.6,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Stretch = Stretch.Uniform,
            Height = height,
            VerticalAlignment = VerticalAlignment.Center,
        };
        path.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty,
            left ? "PrimaryText" : "MutedText");
        return path;
    }

    private static Button IconButton(FrameworkElement glyph, string tip)
    {
        var button = new Button
        {
            Content = glyph,
            Width = 36,
            Height = 36,
            ToolTip = tip,
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            Template = RoundTemplate(),
        };
        return button;
    }

    /// <summary>
    /// Background is bound to the templated button, so the publish button's SendFill resource shows
    /// through. The border is named "Chrome" so the triggers can target it: 0.45 opacity when
    /// disabled and 0.8 while pressed.
    /// </summary>
    private static ControlTemplate PillTemplate()
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border), "Chrome");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(20));
        border.SetValue(Border.PaddingProperty, new Thickness(22, 0, 22, 0));
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
        {
            RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent
        });
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        template.VisualTree = border;
        var disabled = new Trigger { Property = IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(OpacityProperty, 0.45, "Chrome"));
        var pressed = new Trigger { Property = Button.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(OpacityProperty, 0.8, "Chrome"));
        template.Triggers.Add(disabled);
        template.Triggers.Add(pressed);
        return template;
    }

    /// <summary>
    /// A Transparent background, unlike a null one, keeps the whole row area hit-testable. The
    /// hover setter uses DynamicResourceExtension so SidebarHover is looked up from the current
    /// resources.
    /// </summary>
    private static ControlTemplate RowTemplate()
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border), "Chrome");
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        border.SetValue(Border.PaddingProperty, new Thickness(18, 0, 18, 0));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        border.AppendChild(content);
        template.VisualTree = border;
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SidebarHover"), "Chrome"));
        template.Triggers.Add(hover);
        return template;
    }

    /// <summary>
    /// A corner radius of 18 on the 36×36 IconButton makes the hover background a circle.
    /// </summary>
    private static ControlTemplate RoundTemplate()
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border), "Chrome");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(18));
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        template.VisualTree = border;
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SidebarHover"), "Chrome"));
        template.Triggers.Add(hover);
        return template;
    }
}
