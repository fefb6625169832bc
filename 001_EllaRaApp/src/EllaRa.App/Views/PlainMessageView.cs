/*
 * Every content property, plus the overridden FontSize and Foreground metadata, routes to Rebuild.
 * Rebuild turns the spans from MarkdownDocument.SplitMentions into one paragraph of Runs,
 * LineBreaks, semi-bold mention Hyperlinks and inline capsule chips. It then clears the
 * natural-width cache and invalidates measure, so MeasureOverride recomputes the widest plain-text
 * line and narrows the control to it. A copy handler rewrites the clipboard text and re-emits each
 * chip's raw token from its Tag. Mouse handlers show or hide the selection toolbar, forward wheel
 * scrolling to ancestors and record the right-clicked message.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using EllaRa.App.ViewModels;
using EllaRa.Core.Chat;
using EllaRa.Core.Ui;

namespace EllaRa.App.Views;

/// <summary>
/// One message body: a read-only RichTextBox with no border, no insets and no
/// scrolling. It can be selected and copied like one, and it renders
/// <see cref="Text"/>.
///
/// The document is rebuilt whenever the body, mentions, capsules, font size or
/// foreground change. It is then measured at the content's natural width, so a
/// short message gives a compact bubble while longer text still wraps.
/// </summary>
public sealed class PlainMessageView : RichTextBox
{
    /// <summary>
    /// A change both invalidates measure and rebuilds the document. Rebuild and NaturalWidth treat
    /// a null Text as empty.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(PlainMessageView),
            new FrameworkPropertyMetadata(string.Empty,
                FrameworkPropertyMetadataOptions.AffectsMeasure, OnContentChanged));

    /// <summary>
    /// Passed with the text to MarkdownDocument.SplitMentions, which yields the styled spans that
    /// Rebuild renders.
    /// </summary>
    public static readonly DependencyProperty MentionsProperty =
        DependencyProperty.Register(nameof(Mentions), typeof(IReadOnlyList<MentionName>), typeof(PlainMessageView),
            new PropertyMetadata(null, OnContentChanged));

    /// <summary>
    /// Capsule names are searched for inside each line piece of the text, and every match becomes
    /// an inline chip instead of text. Null or an empty list skips chip matching.
    /// </summary>
    public static readonly DependencyProperty CapsuleNamesProperty =
        DependencyProperty.Register(nameof(CapsuleNames), typeof(IReadOnlyList<CapsuleChip>), typeof(PlainMessageView),
            new PropertyMetadata(null, OnContentChanged));

    /// <summary>Invoked with the agent id when an @-mention is clicked, to open
    /// that agent's conversation.</summary>
    public static readonly DependencyProperty MentionCommandProperty =
        DependencyProperty.Register(nameof(MentionCommand), typeof(ICommand), typeof(PlainMessageView),
            new PropertyMetadata(null, OnContentChanged));

    /// <summary>
    /// Applied to the single paragraph that Rebuild creates, so a change here also rebuilds.
    /// </summary>
    public static readonly DependencyProperty TextAlignmentProperty =
        DependencyProperty.Register(nameof(TextAlignment), typeof(TextAlignment), typeof(PlainMessageView),
            new PropertyMetadata(TextAlignment.Left, OnContentChanged));

    /// <summary>
    /// Cache key for _natural: the text, font size and pixels-per-dip it was last computed for.
    /// Rebuild sets this to null. NaturalWidth compares it against Text ?? string.Empty, which is
    /// never null, so the next measure recomputes.
    /// </summary>
    private string? _naturalFor;
    private double _naturalFontSize;
    private double _naturalDpi;

    public IReadOnlyList<CapsuleChip>? CapsuleNames
    {
        get => (IReadOnlyList<CapsuleChip>)GetValue(CapsuleNamesProperty);
        set => SetValue(CapsuleNamesProperty, value);
    }

    static PlainMessageView()
    {
        // Rebuild on FontSize/Foreground changes, which also covers theme
        // switches and window-wide appearance size changes.
        PropertyChangedCallback rebuild = (d, _) => ((PlainMessageView)d).Rebuild();
        // The override keeps inheritance and measure invalidation alongside the rebuild callback,
        // and it defaults to the system message font size.
        FontSizeProperty.OverrideMetadata(typeof(PlainMessageView),
            new FrameworkPropertyMetadata(SystemFonts.MessageFontSize,
                FrameworkPropertyMetadataOptions.Inherits |
                FrameworkPropertyMetadataOptions.AffectsMeasure, rebuild));
        ForegroundProperty.OverrideMetadata(typeof(PlainMessageView),
            new FrameworkPropertyMetadata(SystemColors.ControlTextBrush,
                FrameworkPropertyMetadataOptions.Inherits, rebuild));
    }
    /// <summary>
    /// NaN until first computed, and also the result for text with no non-empty line, which
    /// MeasureOverride takes as "measure normally".
    /// </summary>
    private double _natural = double.NaN;

    public PlainMessageView()
    {
        IsReadOnly = true;
        IsReadOnlyCaretVisible = false;
        // Lets hyperlinks and embedded chip elements receive mouse input inside the read-only
        // RichTextBox. Mention links and chip clicks depend on it.
        IsDocumentEnabled = true;
        IsTabStop = false;
        AllowDrop = false;
        BorderThickness = new Thickness(0);
        Background = Brushes.Transparent;
        CaretBrush = Brushes.Transparent;
        Padding = new Thickness(0);
        MinWidth = 0;
        MinHeight = 0;
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        SetValue(System.Windows.Controls.SpellCheck.IsEnabledProperty, false);
        // Registered per instance. The static OnCopying receives this control as sender.
        DataObject.AddCopyingHandler(this, OnCopying);
        // Hides the toolbar as soon as the selection collapses, and again on unload.
        SelectionChanged += (_, _) => { if (Selection.IsEmpty) SelectionToolbar.HideFor(this); };
        Unloaded += (_, _) => SelectionToolbar.HideFor(this);
        // Builds an initial document so the control has content before any property is set.
        Rebuild();
    }

    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        // Base handling runs first, so the selection reflects the finished click or drag before
        // the queued toolbar call runs.
        base.OnPreviewMouseLeftButtonUp(e);
        // Show the toolbar after the gesture settles.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            () => SelectionToolbar.ShowFor(this));
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public IReadOnlyList<MentionName>? Mentions
    {
        get => (IReadOnlyList<MentionName>)GetValue(MentionsProperty);
        set => SetValue(MentionsProperty, value);
    }

    public ICommand? MentionCommand
    {
        get => (ICommand)GetValue(MentionCommandProperty);
        set => SetValue(MentionCommandProperty, value);
    }

    public TextAlignment TextAlignment
    {
        get => (TextAlignment)GetValue(TextAlignmentProperty);
        set => SetValue(TextAlignmentProperty, value);
    }

    // Scrolling is disabled here, so the wheel is swallowed and re-raised as a
    // bubbling MouseWheel from this element for the conversation's scroller.
    protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
    {
        e.Handled = true;
        // The copy keeps device, timestamp and delta. Its Source is this control.
        var forwarded = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            { RoutedEvent = MouseWheelEvent, Source = this };
        RaiseEvent(forwarded);
    }

    // Remembers which message, and any selected text, the right-click menu
    // opened on.
    protected override void OnContextMenuOpening(ContextMenuEventArgs e)
    {
        base.OnContextMenuOpening(e);
        // The message id is null when DataContext is not a MessageItem. The text is null when
        // nothing is selected.
        MessageSelection.Current.Remember(
            (DataContext as MessageItem)?.MessageId,
            Selection.IsEmpty ? null : Selection.Text);
    }

    /// <summary>
    /// Shared property-changed callback for all content properties.
    /// </summary>
    private static void OnContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((PlainMessageView)d).Rebuild();

    // When the content is narrower than the space on offer, it is measured at
    // its natural width so the bubble shrinks to fit.
    protected override Size MeasureOverride(Size constraint)
    {
        var noWrap = NaturalWidth();
        // With 600 available and a natural width of 223, the base measure runs at 223 and the
        // result is 223 wide with the height that width needs. With a natural width of 700, an
        // unbounded width or NaN, the base measure runs unchanged and the text wraps.
        if (double.IsInfinity(constraint.Width) || double.IsNaN(noWrap) || noWrap >= constraint.Width)
            return base.MeasureOverride(constraint);

        var measured = base.MeasureOverride(new Size(noWrap, constraint.Height));
        return new Size(noWrap, measured.Height);
    }

    // Cached per text, font size and DPI.
    private double NaturalWidth()
    {
        var text = Text ?? string.Empty;
        // Pixels-per-dip feeds FormattedText so widths match rendering, and a DPI change forces a
        // recompute.
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        if (string.Equals(text, _naturalFor, StringComparison.Ordinal) &&
            FontSize == _naturalFontSize && dpi == _naturalDpi)
            return _natural;
        _natural = ComputeNaturalWidth(text, dpi);
        _naturalFor = text;
        _naturalFontSize = FontSize;
        _naturalDpi = dpi;
        return _natural;
    }

    private double ComputeNaturalWidth(string text, double dpi)
    {
        var max = 0.0;
        var typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
        // Splitting on '\n' and trimming '\r' mirrors AddSpan, so each line is measured on its own
        // and blank lines are skipped. Widths come from the raw Text, not from the built document.
        foreach (var line in text.Split('\n'))
        {
            var trimmed = line.TrimEnd('\r');
            if (trimmed.Length == 0) continue;
            var ft = new FormattedText(trimmed, CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, typeface, FontSize,
                Foreground ?? Brushes.Black, dpi);
            max = Math.Max(max, ft.WidthIncludingTrailingWhitespace);
        }
        // NaN when every line is empty. Otherwise, for example, a widest line of 200.3 at size 14
        // gives ceiling(200.3 + 14 + 8) = 223.
        if (max <= 0) return double.NaN;
        // One trailing em plus a little slack covers the caret and subpixel
        // rounding.
        return Math.Ceiling(max + FontSize + 8);
    }

    private void Rebuild()
    {
        // A fresh document copies the control's font and foreground. BlockLineHeight makes every
        // line exactly LineBox() tall, including lines that hold chips.
        var doc = new FlowDocument
        {
            PagePadding = new Thickness(0),
            FontFamily = FontFamily,
            FontSize = FontSize,
            Foreground = Foreground,
            LineHeight = LineBox(),
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
        };
        var para = new Paragraph { Margin = new Thickness(0), TextAlignment = TextAlignment };
        // AddSpan breaks each span into lines and chips, and all of them go into this one
        // paragraph.
        foreach (var span in MarkdownDocument.SplitMentions(Text ?? string.Empty, Mentions))
            AddSpan(para.Inlines, span);
        doc.Blocks.Add(para);
        Document = doc;
        // Clearing the cache key and invalidating measure makes the next layout pass recompute the
        // natural width.
        _naturalFor = null;
        InvalidateMeasure();
    }

    // The line height comes from the shared ReadingLineHeight resource when
    // there is one, and otherwise is 1.75 times the font size.
    private double LineBox()
    {
        // Only an application-level double above zero is used. Without one, font size 14 gives
        // 24.5.
        if (Application.Current?.TryFindResource("ReadingLineHeight") is double l && l > 0) return l;
        return Math.Max(FontSize * 1.75, FontSize);
    }

    private bool TryAddCapsules(InlineCollection target, string piece)
    {
        var caps = CapsuleNames;
        // A piece with no '@' is never scanned. Returning false makes AddSpan render it through
        // MakeInline.
        if (caps == null || caps.Count == 0 || piece.IndexOf('@') < 0) return false;
        bool any = false;
        string rest = piece;
        // Trace: with capsules "@a" and "@ab" and the piece "hi @ab x", both match at 3 and the
        // longer "@ab" wins. That adds Run "hi " and a chip tagged "@ab". The rest " x" then
        // matches nothing, the loop breaks and " x" is added as a Run.
        while (rest.Length > 0)
        {
            // The earliest match wins; among ties, the longest name.
            int bestIndex = -1;
            CapsuleChip? best = null;
            foreach (var c in caps)
            {
                // Matching ignores case, so raw keeps the casing found in the text, not the
                // capsule's.
                int idx = rest.IndexOf(c.Name, StringComparison.OrdinalIgnoreCase);
                // best is set whenever bestIndex is non-negative, so the tie comparison only runs
                // after a first match.
                if (idx >= 0 && (bestIndex < 0 || idx < bestIndex ||
                                 (idx == bestIndex && c.Name.Length > best!.Name.Length)))
                { bestIndex = idx; best = c; }
            }
            // No match ends the loop. If nothing matched at all, nothing was added and the method
            // returns false.
            if (best is null) break;
            if (bestIndex > 0)
                target.Add(new Run(rest[..bestIndex]));
            string raw = rest.Substring(bestIndex, best.Name.Length);
            // A blank DisplayName falls back to the matched text without its leading '@'.
            string display = string.IsNullOrWhiteSpace(best.DisplayName)
                ? raw.TrimStart('@')
                : best.DisplayName;
            var stack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(MentionIcons.Create(this, best.Kind, best.Key, display, best.Icon, 16));
            stack.Children.Add(new TextBlock
            {
                Text = display,
                Margin = new Thickness(4, 0, 0, 0),
                FontWeight = FontWeights.SemiBold,
                FontSize = FontSize,
                Foreground = Foreground,
                MaxWidth = 220,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                VerticalAlignment = VerticalAlignment.Center
            });
            var chip = new System.Windows.Controls.Border
            {
                Child = stack,
                Margin = new Thickness(0, 0, 1, -1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(3, 1, 3, 1),
                Background = Brushes.Transparent,
            };
            // The hover brush comes from resources and falls back to transparent.
            chip.MouseEnter += (_, _) => chip.Background = TryFindResource("MentionBubbleChipHover") as Brush ?? Brushes.Transparent;
            chip.MouseLeave += (_, _) => chip.Background = Brushes.Transparent;
            // A chip is clickable only when its capsule is an agent with a key other than
            // GroupChat.Everyone and MentionCommand is set at build time. A later MentionCommand
            // change rebuilds, which keeps this in step.
            if (best.Kind == MentionKind.Agent && best.Key is { } agentId &&
                !string.Equals(agentId, GroupChat.Everyone.Id, StringComparison.OrdinalIgnoreCase) &&
                MentionCommand is not null)
            {
                chip.Cursor = Cursors.Hand;
                chip.ToolTip = "打开这个助手的会话";
                chip.MouseLeftButtonUp += (_, args) =>
                {
                    // CanExecute is checked at click time, and the event is marked handled only
                    // when the command runs.
                    if (MentionCommand is { } command && command.CanExecute(agentId)) { command.Execute(agentId); args.Handled = true; }
                };
            }
            // The raw token rides in Tag so copying can re-emit it.
            var container = new InlineUIContainer(chip) { BaselineAlignment = BaselineAlignment.TextBottom, Tag = raw };
            target.Add(container);
            any = true;
            // Continues the scan after the matched name.
            rest = rest[(bestIndex + best.Name.Length)..];
        }
        if (!any) return false;
        if (rest.Length > 0) target.Add(new Run(rest));
        return true;
    }

    private void AddSpan(InlineCollection target, MarkdownSpan span)
    {
        // Example: "a\n\nb" gives Run "a", two LineBreaks, then Run "b". A blank piece adds only
        // its break, and no break follows the last piece.
        var pieces = span.Text.Split('\n');
        for (int i = 0; i < pieces.Length; i++)
        {
            var piece = pieces[i].TrimEnd('\r');
            // Chips take precedence. A piece containing a capsule name gets plain Runs and chips,
            // so the span's bold style and mention id are not applied to it.
            if (piece.Length > 0 && !TryAddCapsules(target, piece))
                target.Add(MakeInline(piece, span));
            if (i < pieces.Length - 1)
                target.Add(new LineBreak());
        }
    }

    // Bold spans render semi-bold. A bold span that carries a mention id
    // becomes a link to that agent's conversation, but only while a
    // MentionCommand is set. Everything else stays a plain Run.
    private Inline MakeInline(string piece, MarkdownSpan span)
    {
        var run = new Run(piece);
        if (!span.Style.HasFlag(MarkdownStyle.Bold))
            return run;
        run.FontWeight = FontWeights.SemiBold;
        // Links are built only if MentionCommand is set when Rebuild runs.
        if (span.MentionId is not { } agentId || MentionCommand is null)
            return run;
        var link = new Hyperlink(run)
        {
            TextDecorations = null,
            Cursor = Cursors.Hand,
            ToolTip = "打开这个助手的会话",
        };
        // The link takes the control's Foreground instead of the Hyperlink default brush, and
        // follows later changes.
        link.SetBinding(Run.ForegroundProperty, new Binding(nameof(Foreground)) { Source = this });
        link.Click += (_, _) =>
        {
            if (MentionCommand is { } command && command.CanExecute(agentId))
                command.Execute(agentId);
        };
        return link;
    }

    private static void OnCopying(object sender, DataObjectCopyingEventArgs e)
    {
        // Drag copies and payloads that are not a DataObject are left untouched.
        if (e.IsDragDrop || e.DataObject is not DataObject data) return;
        string? copied = null;
        // Chip-aware extraction is tried first. Otherwise the text already in the data object is
        // used, with Unicode preferred over plain text.
        if (sender is RichTextBox rtb && !rtb.Selection.IsEmpty)
            copied = ExtractSelectionWithMentionTags(rtb.Selection);
        copied ??= data.GetDataPresent(DataFormats.UnicodeText)
            ? data.GetData(DataFormats.UnicodeText) as string
            : data.GetData(DataFormats.Text) as string;
        if (copied is null) return;
        var stripped = InlineCode.Strip(copied);
        // Both text formats get the same stripped string, so any paste target receives the same
        // text.
        data.SetData(DataFormats.UnicodeText, stripped);
        data.SetData(DataFormats.Text, stripped);
    }

    /// <summary>Walks the selection and writes out the raw `@token` from each
    /// chip container's Tag, so text copied out of the app keeps its mentions.
    /// Containers without a string Tag add nothing. Returns null when the
    /// selection crosses no chip, and the caller then uses the clipboard's
    /// text.</summary>
    private static string? ExtractSelectionWithMentionTags(TextSelection selection)
    {
        bool foundChip = false;
        var sb = new System.Text.StringBuilder();
        var pos = selection.Start;
        var end = selection.End;
        // Walks the selection by context positions until it reaches its end.
        while (pos is not null && pos.CompareTo(end) < 0)
        {
            var ctx = pos.GetPointerContext(LogicalDirection.Forward);
            if (ctx == TextPointerContext.Text)
            {
                var text = pos.GetTextInRun(LogicalDirection.Forward);
                var next = pos.GetNextContextPosition(LogicalDirection.Forward);
                // When a run crosses the selection end, only the part up to the end is appended,
                // clamped to the run length, and the walk stops.
                if (next is not null && next.CompareTo(end) > 0)
                {
                    var take = Math.Clamp(pos.GetOffsetToPosition(end), 0, text.Length);
                    sb.Append(text.AsSpan(0, take));
                    break;
                }
                sb.Append(text);
                pos = next;
            }
            else
            {
                // A chip is an embedded element whose parent InlineUIContainer has a string Tag.
                if (ctx == TextPointerContext.EmbeddedElement && pos.Parent is InlineUIContainer { Tag: string raw })
                {
                    sb.Append(raw);
                    foundChip = true;
                }
                else if (ctx == TextPointerContext.ElementStart &&
                         pos.GetAdjacentElement(LogicalDirection.Forward) is LineBreak)
                    sb.Append(Environment.NewLine);
                else if (ctx == TextPointerContext.ElementEnd &&
                         pos.Parent is Paragraph &&
                         pos.GetNextContextPosition(LogicalDirection.Forward) is { } next &&
                         next.CompareTo(end) < 0)
                    sb.Append(Environment.NewLine);
                // A LineBreak start, or a paragraph end that comes before the selection end,
                // appends Environment.NewLine. Every other element boundary adds nothing and is
                // stepped over.
                pos = pos.GetNextContextPosition(LogicalDirection.Forward);
            }
        }
        // Null when no chip was crossed, so OnCopying uses the clipboard's own text.
        return foundChip ? sb.ToString() : null;
    }
}
