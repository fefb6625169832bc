/*
 * Renders a Markdown string as a read-only, selectable flow document and sizes it to fit short
 * prose. Changes to the content properties go through ScheduleRebuild. It waits while the user
 * holds a selection, and it coalesces updates while ShowCaret is on. Rebuild then parses through
 * the shared incremental cache, keeps the already-built document blocks for a stable prefix of
 * source blocks, and rebuilds only the tail. BuildBlock, BuildList and Fill turn the parsed blocks
 * and spans into WPF elements, and a blinking caret block is added at the end. MeasureOverride
 * shrinks the control to an estimated natural width when the content is plain prose. Wheel input
 * is passed on to the parent, and copied text has its inline-code markers removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using EllaRa.App.Services;
using EllaRa.Core.Chat;
using EllaRa.Core.Ui;

namespace EllaRa.App.Views;

public sealed class MarkdownView : System.Windows.Controls.RichTextBox
{
    /// <summary>
    /// A comma-separated family list, so WPF falls back to the next font when the first is not
    /// installed.
    /// </summary>
    private const string MonoFontFamily = "Cascadia Mono, Consolas, Courier New";
    /// <summary>
    /// Equals the hanging indent BuildList gives ordered items (22 marker width + 6 gap), so the
    /// width estimate leaves room for a list marker.
    /// </summary>
    private const double ListContentIndent = 28;

    /// <summary>
    /// Every content property change goes through OnContentChanged, which schedules a rebuild
    /// rather than rebuilding at once.
    /// </summary>
    public static readonly System.Windows.DependencyProperty MarkdownProperty = System.Windows.DependencyProperty.Register(
        nameof(Markdown), typeof(string), typeof(MarkdownView), new System.Windows.PropertyMetadata(string.Empty, OnContentChanged));

    public static readonly System.Windows.DependencyProperty ShowCaretProperty = System.Windows.DependencyProperty.Register(
        nameof(ShowCaret), typeof(bool), typeof(MarkdownView), new System.Windows.PropertyMetadata(false, OnContentChanged));

    public static readonly System.Windows.DependencyProperty MentionsProperty = System.Windows.DependencyProperty.Register(
        nameof(Mentions), typeof(IReadOnlyList<EllaRa.Core.Chat.MentionName>), typeof(MarkdownView),
        new System.Windows.PropertyMetadata(null, OnContentChanged));

    /// <summary>
    /// Identifies the message being shown. Changing it discards the reused prefix, because blocks
    /// kept from another message would not match.
    /// </summary>
    public static readonly System.Windows.DependencyProperty CacheKeyProperty = System.Windows.DependencyProperty.Register(
        nameof(CacheKey), typeof(string), typeof(MarkdownView), new System.Windows.PropertyMetadata(null, OnCacheKeyChanged));

    public static readonly System.Windows.DependencyProperty MentionCommandProperty = System.Windows.DependencyProperty.Register(
        nameof(MentionCommand), typeof(ICommand), typeof(MarkdownView), new System.Windows.PropertyMetadata(null));

    /// <summary>
    /// Links for workspace paths are only created when this command is set at build time, so a
    /// change forces a full rebuild right away.
    /// </summary>
    public static readonly System.Windows.DependencyProperty FilePathCommandProperty = System.Windows.DependencyProperty.Register(
        nameof(FilePathCommand), typeof(System.Windows.Input.ICommand), typeof(MarkdownView),
        new System.Windows.PropertyMetadata(null, (d, _) => { var v = (MarkdownView)d; v._forceFull = true; v.Rebuild(); }));

    /// <summary>
    /// Sentinel object put in the Tag of each table's ScrollViewer. FindTableScroller matches it by
    /// identity, so no other ScrollViewer is taken for a table scroller.
    /// </summary>
    private static readonly object TableScrollerTag = new();

    /// <summary>
    /// Set when a rebuild was asked for while the user held a selection. ReleaseHeldRebuild later
    /// performs it.
    /// </summary>
    private bool _rebuildHeld;
    /// <summary>
    /// Debounce timer used only while ShowCaret is on. It is created lazily on the first streaming
    /// update.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _streamRebuild;

    /// <summary>
    /// Process-wide call counters, incremented by MeasureOverride, ComputeNaturalWidth, Rebuild and
    /// the incremental branch of Rebuild. Nothing in this class reads them.
    /// </summary>
    public static int MeasureCalls;
    public static int NaturalCalls;
    public static int RebuildCalls;
    public static int IncrementalRebuildCalls;

    /// <summary>
    /// The last document Rebuild produced. Reuse is only tried while it is still the control's
    /// Document.
    /// </summary>
    private FlowDocument? _built;
    /// <summary>
    /// Number of blocks at the start of _built that belong to the stable source prefix. An
    /// incremental rebuild removes every block after this count.
    /// </summary>
    private int _keptWpf;
    /// <summary>
    /// The caret element and, when it needed its own paragraph, that paragraph. RemoveCaret uses
    /// them to take the caret out before blocks are reused.
    /// </summary>
    private InlineUIContainer? _caret;
    private Paragraph? _caretParagraph;
    /// <summary>
    /// Layout inputs captured when _built was made. If FontSize, Foreground (compared by reference)
    /// or FontFamily differ, the next rebuild starts from scratch.
    /// </summary>
    private double _builtFontSize;
    private Brush? _builtForeground;
    private FontFamily? _builtFamily;

    public System.Windows.Input.ICommand FilePathCommand
    {
        get => (System.Windows.Input.ICommand)GetValue(FilePathCommandProperty);
        set => SetValue(FilePathCommandProperty, value);
    }

    static MarkdownView()
    {
        // Font size inherits from the parent. A change calls Rebuild directly with _forceFull set,
        // bypassing the selection hold and the streaming debounce.
        System.Windows.Controls.Control.FontSizeProperty.OverrideMetadata(typeof(MarkdownView),
            new System.Windows.FrameworkPropertyMetadata(
                System.Windows.SystemFonts.MessageFontSize,
                System.Windows.FrameworkPropertyMetadataOptions.Inherits,
                (d, _) => { var v = (MarkdownView)d; v._forceFull = true; v.Rebuild(); }));
        // 正文颜色跟随应用主题，并向子元素继承。
        System.Windows.Controls.Control.ForegroundProperty.OverrideMetadata(typeof(MarkdownView),
            new System.Windows.FrameworkPropertyMetadata(
                System.Windows.SystemColors.ControlTextBrush,
                System.Windows.FrameworkPropertyMetadataOptions.Inherits,
                (d, e) => ((MarkdownView)d).OnForegroundChanged(e)));
    }

    /// <summary>
    /// Cached result of NaturalWidth. NaN means "no natural width", and MeasureOverride then
    /// measures normally.
    /// </summary>
    private double _natural = double.NaN;
    /// <summary>
    /// The parsed source blocks whose built output is kept in _built. Rebuild compares them by
    /// reference against the new parse.
    /// </summary>
    private readonly List<EllaRa.Core.Chat.MarkdownBlock> _keptSource = new();

    /// <summary>
    /// Starts true so the first Rebuild builds a new document. Every path that changes layout
    /// inputs sets it again.
    /// </summary>
    private bool _forceFull = true;

    public string Markdown
    {
        get => (string)GetValue(MarkdownProperty);
        set => SetValue(MarkdownProperty, value);
    }

    public bool ShowCaret
    {
        get => (bool)GetValue(ShowCaretProperty);
        set => SetValue(ShowCaretProperty, value);
    }

    public IReadOnlyList<EllaRa.Core.Chat.MentionName> Mentions
    {
        get => (IReadOnlyList<EllaRa.Core.Chat.MentionName>)GetValue(MentionsProperty);
        set => SetValue(MentionsProperty, value);
    }

    public string CacheKey
    {
        get => (string)GetValue(CacheKeyProperty);
        set => SetValue(CacheKeyProperty, value);
    }

    public ICommand MentionCommand
    {
        get => (ICommand)GetValue(MentionCommandProperty);
        set => SetValue(MentionCommandProperty, value);
    }

    public MarkdownView()
    {
        // Read-only but document-enabled, so hyperlinks and the copy buttons inside the document
        // still take clicks while the text cannot be edited.
        IsReadOnly = true;
        IsDocumentEnabled = true;
        IsTabStop = false;
        BorderThickness = new System.Windows.Thickness(0);
        Background = Brushes.Transparent;
        Padding = new System.Windows.Thickness(0);
        MinWidth = 0;
        MinHeight = 0;
        // Scroll bars are off so the box grows to its content height and never scrolls itself.
        // Wheel input is passed outward in OnPreviewMouseWheel.
        VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled;
        HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled;
        SetValue(SpellCheck.IsEnabledProperty, false);
        // Lets OnCopying rewrite the clipboard text before a copy from this box completes.
        DataObject.AddCopyingHandler(this, OnCopying);
        SelectionChanged += (_, _) =>
        {
            if (Selection.IsEmpty)
            {
                SelectionToolbar.HideFor(this);
            }
        };
        Unloaded += (_, _) => SelectionToolbar.HideFor(this);

        // Builds an initial empty document straight away. With the default empty Markdown there is
        // no text to parse yet.
        Rebuild();
    }

    /// <summary>
    /// After a left-button release, shows the selection toolbar once the selection has settled. If
    /// the toolbar did not open, any rebuild held back during the drag runs now.
    /// </summary>
    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonUp(e);
        // Posted at Input priority so it runs after the RichTextBox has finished its own mouse-up
        // handling and the selection is final.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
        {
            SelectionToolbar.ShowFor(this);
            if (!SelectionToolbar.IsOpenFor(this))
            {
                ReleaseHeldRebuild();
            }
        }));
    }

    // 选区稳定：有选区时重建要等松手、工具条收起后才做。
    private bool HoldsSelection => SelectionToolbar.IsOpenFor(this) || IsMouseCaptured && !Selection.IsEmpty;

    /// <summary>
    /// Public so the toolbar side can release a held rebuild when it closes. It only acts when a
    /// rebuild was actually held.
    /// </summary>
    public void ReleaseHeldRebuild()
    {
        if (_rebuildHeld)
        {
            _rebuildHeld = false;
            ScheduleRebuild();
        }
    }

    /// <summary>
    /// Shift plus the wheel over a table scrolls that table sideways. Any other wheel input is
    /// marked handled and raised again as a bubbling MouseWheel from this control, so an enclosing
    /// scroller scrolls instead of the RichTextBox.
    /// </summary>
    protected override void OnPreviewMouseWheel(System.Windows.Input.MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            var scroller = FindTableScroller(e.OriginalSource as System.Windows.DependencyObject);
            if (scroller != null)
            {
                e.Handled = true;
                // With Delta 120 (one notch forward), the offset drops by 120 and the table moves
                // left. With -120 it moves right.
                scroller.ScrollToHorizontalOffset(scroller.HorizontalOffset - e.Delta);
                return;
            }
        }

        // Marking the preview handled also stops the matching MouseWheel of the same input. The
        // synthesized event below takes its place.
        e.Handled = true;
        var synthesized = new System.Windows.Input.MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = UIElement.MouseWheelEvent,
            Source = this,
        };
        // 先交给本节点的冒泡监听（自己绑的 MouseWheel 处理器），再往上冒泡。
        // 直接 OnMouseWheel 会绕过已注册的处理器而不是经过它们。
        RaiseEvent(synthesized);
    }

    /// <summary>
    /// Walks up from the element under the mouse until it reaches this control. It returns the
    /// first ScrollViewer tagged as a table scroller, or null if none is found.
    /// </summary>
    private System.Windows.Controls.ScrollViewer? FindTableScroller(System.Windows.DependencyObject? node)
    {
        while (node != null && !ReferenceEquals(node, this))
        {
            if (node is System.Windows.Controls.ScrollViewer viewer && viewer.Tag == TableScrollerTag)
            {
                return viewer;
            }
            // Runs and other flow content are not Visuals and have no visual parent, so the walk
            // switches to the logical tree for them.
            node = node is System.Windows.Media.Visual || node is System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(node)
                : System.Windows.LogicalTreeHelper.GetParent(node);
        }
        return null;
    }

    /// <summary>
    /// Records which message the menu is for and the selected text. It records null when nothing is
    /// selected.
    /// </summary>
    protected override void OnContextMenuOpening(ContextMenuEventArgs e)
    {
        base.OnContextMenuOpening(e);
        // WPF 鼠标事件先派发、菜单后弹出，所以这里才是“被操作的那则消息”。
        EllaRa.Core.Ui.MessageSelection.Current.Remember(
            (DataContext as EllaRa.App.ViewModels.MessageItem)?.MessageId,
            Selection.IsEmpty ? null : Selection.Text);
    }

    /// <summary>
    /// Theme foreground changes repaint the current document and then force a full rebuild. The
    /// rebuild waits until the control is loaded.
    /// </summary>
    private void OnForegroundChanged(DependencyPropertyChangedEventArgs e)
    {
        // 先把新颜色点进既有文档，再整段重建，让已建好的节点也换上新颜色。
        if (ReferenceEquals(e.OldValue, e.NewValue))
        {
            return;
        }
        if (Document is { } document && e.NewValue is Brush newValue)
        {
            document.Foreground = newValue;
        }
        _forceFull = true;
        if (IsLoaded)
        {
            ScheduleRebuild();
        }
    }

    /// <summary>
    /// Showing a different message hides the selection toolbar and throws away any reusable prefix.
    /// </summary>
    private static void OnCacheKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var view = (MarkdownView)d;
        SelectionToolbar.HideFor(view);
        view._forceFull = true;
        view.ScheduleRebuild();
    }

    private static void OnContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((MarkdownView)d).ScheduleRebuild();
    }

    /// <summary>
    /// Central entry for content-driven rebuilds. It defers while a selection is held. Without a
    /// caret it rebuilds at once. With a caret, the first change rebuilds immediately and later
    /// changes restart a 150 ms wait.
    /// </summary>
    private void ScheduleRebuild()
    {
        if (HoldsSelection)
        {
            _rebuildHeld = true;
            return;
        }
        // 流式输出时内容几乎每个 token 都变一次，每次都整段重建的代价随文档增长。
        // 流式期间先立即重建一次，之后的改动合并起来，静止 150 ms 后再重建一次。
        if (!ShowCaret)
        {
            _streamRebuild?.Stop();
            Rebuild();
            return;
        }
        // The timer is created once per control and reused. Its Tick stops it, so each burst of
        // changes ends with a single trailing rebuild.
        if (_streamRebuild == null)
        {
            _streamRebuild = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Render, Dispatcher)
            { Interval = TimeSpan.FromMilliseconds(150) };
            _streamRebuild.Tick += (_, _) =>
            {
                _streamRebuild.Stop();
                // A selection made during the wait still blocks the trailing rebuild. It is
                // deferred until the selection is released.
                if (HoldsSelection)
                {
                    _rebuildHeld = true;
                    return;
                }
                Rebuild();
            };
        }
        // Example: changes at 0, 50 and 120 ms rebuild at 0 ms and then once more at 270 ms, 150
        // ms after the last change.
        if (!_streamRebuild.IsEnabled)
        {
            Rebuild();
            _streamRebuild.Start();
        }
        else
        {
            _streamRebuild.Stop();
            _streamRebuild.Start();
        }
    }

    /// <summary>
    /// When the estimated natural width is finite and narrower than the space offered, measures at
    /// that width and reports it, so a short message takes only the width it needs.
    /// </summary>
    protected override System.Windows.Size MeasureOverride(System.Windows.Size constraint)
    {
        MarkdownView.MeasureCalls++;
        var width = NaturalWidth();
        // An unbounded constraint, a NaN estimate (structured content) or an estimate at least as
        // wide as the constraint falls back to normal measuring.
        if (double.IsInfinity(constraint.Width) || double.IsNaN(width) || width >= constraint.Width)
        {
            return base.MeasureOverride(constraint);
        }
        // Example: an estimate of 240 against a 600-wide constraint measures at 240 and returns
        // width 240 with the height the narrower layout needs.
        var narrow = base.MeasureOverride(new System.Windows.Size(width, constraint.Height));
        return new System.Windows.Size(width, narrow.Height);
    }

    /// <summary>
    /// Returns the cached estimate when the same string instance, font size, caret flag and DPI
    /// were measured last time. Otherwise it recomputes and stores the new inputs.
    /// </summary>
    private double NaturalWidth()
    {
        var text = Markdown ?? string.Empty;
        // 同一内容、同样字号和 DPI 被重复量度时，直接用上次的结果。
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // The text is compared by reference, so an equal but newly allocated string is measured
        // again.
        if (ReferenceEquals(text, _naturalFor) && FontSize == _naturalFontSize && ShowCaret == _naturalCaret && dpi == _naturalDpi)
        {
            return _natural;
        }
        _natural = ComputeNaturalWidth(text, dpi);
        _naturalFor = text;
        _naturalFontSize = FontSize;
        _naturalCaret = ShowCaret;
        _naturalDpi = dpi;
        return _natural;
    }

    /// <summary>
    /// Inputs of the last natural-width computation, compared by NaturalWidth before _natural is
    /// reused.
    /// </summary>
    private string? _naturalFor;
    private double _naturalFontSize;
    private bool _naturalCaret;
    private double _naturalDpi;

    // 只估“这段内容本来要占多宽”：纯散文（没有代码块/表格/标题/图片）才测量。
    // 结构型内容出不去就 NaN（表示“退回默认量度”）。
    private double ComputeNaturalWidth(string text, double dpi)
    {
        // Each source line is measured as written, markup characters included, and the widest one
        // plus a margin is the estimate.
        MarkdownView.NaturalCalls++;
        var widest = 0.0;
        var typeface = new System.Windows.Media.Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            // Only checks the first column, so an indented fence or table row is measured like
            // prose.
            if (line.StartsWith("```", StringComparison.Ordinal) || line.StartsWith('|') || line.StartsWith('#')
                || line.StartsWith("![", StringComparison.Ordinal))
            {
                return double.NaN;
            }
            if (line.Length == 0)
            {
                continue;
            }
            // 列表项把左缩进算进最长行（悬挂缩进 + 序号标记）。
            var measured = new System.Windows.Media.FormattedText(line, System.Globalization.CultureInfo.CurrentUICulture,
                System.Windows.FlowDirection.LeftToRight, typeface, FontSize, Foreground ?? Brushes.Black, dpi);
            // Example: "1. item" measuring 100 is counted as 128 because of the 28 list indent.
            var indent = LooksLikeListItem(line) ? MarkdownView.ListContentIndent : 0;
            widest = Math.Max(widest, measured.WidthIncludingTrailingWhitespace + indent);
        }
        // Text with no non-empty line, such as empty Markdown, has nothing to measure and gets
        // NaN.
        if (widest <= 0)
        {
            return double.NaN;
        }
        // 行内助手胶囊（填充 + 记名边）会加宽那一行；给一点余量，免得刚够的那行排到下一行去。
        var cushion = widest * 0.08 + FontSize * 1.5 + (ShowCaret ? 12 : 0);
        return Math.Ceiling(widest + cushion);

        // Counts a line as a list item if, after leading spaces, it starts with "- " or "* ", or
        // with one or more ASCII digits, then "." or ")", then a space.
        static bool LooksLikeListItem(string line)
        {
            var trimmed = line.TrimStart();
            if (trimmed.StartsWith("- ", StringComparison.Ordinal) || trimmed.StartsWith("* ", StringComparison.Ordinal))
            {
                return true;
            }
            var digits = 0;
            while (digits < trimmed.Length && char.IsAsciiDigit(trimmed[digits]))
            {
                digits++;
            }
            // Example: "12. x" has two digits, '.' at index 2 and a space at index 3, so it is a
            // list item. "3." alone fails the length check and is not.
            if (digits > 0 && digits + 1 < trimmed.Length && (trimmed[digits] == '.' || trimmed[digits] == ')'))
            {
                return trimmed[digits + 1] == ' ';
            }
            return false;
        }
    }

    /// <summary>
    /// Looks up a brush in the application resources. It returns the fallback when there is no
    /// application or the resource is missing or not a brush.
    /// </summary>
    private static System.Windows.Media.Brush Themed(string key, System.Windows.Media.Brush fallback)
    {
        return System.Windows.Application.Current?.TryFindResource(key) as System.Windows.Media.Brush ?? fallback;
    }

    /// <summary>
    /// Makes a frozen copy of a themed solid color with the given opacity, so the shared resource
    /// brush is left unchanged. A non-solid or missing resource returns the fallback as it is.
    /// </summary>
    private static System.Windows.Media.Brush Faded(string key, double opacity, System.Windows.Media.Brush fallback)
    {
        if (System.Windows.Application.Current?.TryFindResource(key) is System.Windows.Media.SolidColorBrush solid)
        {
            var copy = new System.Windows.Media.SolidColorBrush(solid.Color) { Opacity = opacity };
            copy.Freeze();
            return copy;
        }
        return fallback;
    }

    private static bool IsListKind(MarkdownBlockKind kind)
    {
        return kind is MarkdownBlockKind.BulletItem or MarkdownBlockKind.OrderedItem;
    }

    /// <summary>
    /// Parses through the shared cache, keeps the built blocks for an unchanged stable prefix when
    /// it can, builds the rest, re-adds the caret, and records what may be kept next time.
    /// </summary>
    private void Rebuild()
    {
        RebuildCalls++;
        var parsed = MarkdownIncrementalCache.Shared.Parse(CacheKey, Markdown, Mentions);
        var blocks = parsed.Blocks;

        // 前缀的源块和上次一样、排版参数也没变时，保留已建好的文档节点，只重建后面的部分。
        var reused = 0;
        // Reuse needs all of the following: no forced rebuild, the last built document still
        // shown, unchanged font size, foreground and family, and a non-empty kept prefix no longer
        // than the new parse.
        if (!_forceFull && _built != null && ReferenceEquals(Document, _built) && FontSize == _builtFontSize
            && ReferenceEquals(Foreground, _builtForeground) && Equals(FontFamily, _builtFamily)
            && _keptSource.Count > 0 && _keptSource.Count <= blocks.Count)
        {
            reused = _keptSource.Count;
            for (var i = 0; i < reused; i++)
            {
                // Blocks are compared by reference. The cache handing back the same block object
                // is taken to mean the block is unchanged, and any difference drops back to a full
                // build.
                if (!ReferenceEquals(_keptSource[i], blocks[i]))
                {
                    reused = 0;
                    break;
                }
            }
        }

        FlowDocument document;
        if (reused > 0)
        {
            IncrementalRebuildCalls++;
            document = _built!;
            // The caret may sit inside a kept paragraph, so it is removed before the tail goes.
            // Otherwise a stale caret would remain in reused content.
            RemoveCaret(document);
            while (document.Blocks.Count > _keptWpf && document.Blocks.LastBlock is { } last)
            {
                document.Blocks.Remove(last);
            }
        }
        else
        {
            // Line height is 1.625 times the font size, for example 22.75 at size 14.
            document = new FlowDocument
            {
                PagePadding = new Thickness(0),
                FontFamily = FontFamily,
                FontSize = FontSize,
                Foreground = Foreground,
                LineHeight = FontSize * 1.625,
            };
            _caret = null;
            _caretParagraph = null;
            _keptSource.Clear();
            _keptWpf = 0;
        }

        // 末尾的列表还可能继续长，不算进稳定前缀。
        var stable = parsed.StableCount;
        while (stable > 0 && IsListKind(blocks[stable - 1].Kind))
        {
            stable--;
        }
        // Never less than the reused count, so blocks already kept stay in the kept prefix.
        stable = Math.Max(stable, reused);

        // stableWpf becomes the number of document blocks before the stable boundary. Trimming
        // lists keeps a list run from crossing that boundary, so the check at the top of each pass
        // meets it.
        var stableWpf = reused > 0 ? _keptWpf : 0;
        for (var index = reused; index < blocks.Count; index++)
        {
            if (index == stable)
            {
                stableWpf = document.Blocks.Count;
            }
            if (IsListKind(blocks[index].Kind))
            {
                var kind = blocks[index].Kind;
                var items = new List<MarkdownBlock>();
                // Gathers consecutive items of the same list kind into one list. The index-- after
                // the loop undoes the extra step so the outer loop's increment lands on the next
                // block.
                for (; index < blocks.Count && blocks[index].Kind == kind; index++)
                {
                    items.Add(blocks[index]);
                }
                index--;
                document.Blocks.Add(BuildList(items, kind));
            }
            else
            {
                document.Blocks.Add(BuildBlock(blocks[index]));
            }
        }
        // When every block is stable, the loop never reaches that index, so the boundary is the
        // full block count.
        if (stable == blocks.Count)
        {
            stableWpf = document.Blocks.Count;
        }

        // Zeroes the top margin of the first block so the message does not start with the gap
        // meant to separate a heading from the text above it.
        TrimLeadingSpace(document);
        if (ShowCaret)
        {
            AppendCaret(document);
        }

        _keptSource.Clear();
        for (var i = 0; i < stable; i++)
        {
            _keptSource.Add(blocks[i]);
        }
        _keptWpf = stableWpf;
        _built = document;
        _builtFontSize = FontSize;
        _builtForeground = Foreground;
        _builtFamily = FontFamily;
        _forceFull = false;
        // The document is only assigned when a new one was built. An incremental rebuild edits the
        // one already shown.
        if (!ReferenceEquals(Document, document))
        {
            Document = document;
        }
    }

    /// <summary>
    /// The caret is either its own paragraph, which is removed from the document, or an inline at
    /// the end of the last paragraph, which is removed from that paragraph.
    /// </summary>
    private void RemoveCaret(FlowDocument document)
    {
        if (_caretParagraph != null)
        {
            document.Blocks.Remove(_caretParagraph);
        }
        else if (_caret?.Parent is Paragraph paragraph)
        {
            paragraph.Inlines.Remove(_caret);
        }
        _caret = null;
        _caretParagraph = null;
    }

    private static void TrimLeadingSpace(FlowDocument document)
    {
        var first = document.Blocks.FirstBlock;
        if (first == null || first.Margin.Top <= 0)
        {
            return;
        }
        var margin = first.Margin;
        first.Margin = new Thickness(margin.Left, 0, margin.Right, margin.Bottom);
    }

    /// <summary>
    /// Chooses the builder by block kind. List items are grouped earlier in Rebuild and never come
    /// here, and any kind without its own case is built as a paragraph.
    /// </summary>
    private Block BuildBlock(MarkdownBlock block)
    {
        return block.Kind switch
        {
            MarkdownBlockKind.Heading => BuildHeading(block),
            MarkdownBlockKind.Code => BuildCode(block),
            MarkdownBlockKind.Quote => BuildQuote(block),
            MarkdownBlockKind.Rule => BuildRule(),
            MarkdownBlockKind.Table => BuildTable(block),
            _ => BuildParagraph(block),
        };
    }

    /// <summary>
    /// Plain paragraph with 20 below and no space above, so consecutive paragraphs are separated
    /// only by the bottom margin.
    /// </summary>
    private Paragraph BuildParagraph(MarkdownBlock block)
    {
        var paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 20) };
        Fill(paragraph.Inlines, block.Spans);
        return paragraph;
    }

    private Paragraph BuildHeading(MarkdownBlock block)
    {
        var paragraph = new Paragraph
        {
            Margin = new Thickness(0, ReadingLayout.HeadingSpaceAbove(block.Level), 0, ReadingLayout.HeadingSpaceBelow(block.Level)),
            FontSize = ReadingLayout.HeadingFontSize(block.Level, FontSize),
            FontWeight = FontWeights.SemiBold,
        };
        Fill(paragraph.Inlines, block.Spans);
        return paragraph;
    }

    /// <summary>
    /// A code block is a bordered section with a header row (language, a streaming notice while the
    /// fence is open, a spacer and a copy button) followed by the code in monospace.
    /// </summary>
    private Block BuildCode(MarkdownBlock block)
    {
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The star column is an empty spacer that pushes the copy button to the right edge.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Example: at font size 14 the header text is 10.5 and the code is 12.5 with a line height
        // of 21.
        var smallSize = FontSize - 3.5;
        header.Children.Add(new TextBlock
        {
            Text = block.Language.Length > 0 ? block.Language : "代码",
            FontSize = smallSize,
            FontWeight = FontWeights.Medium,
            Foreground = Themed("MutedText", Foreground),
            VerticalAlignment = VerticalAlignment.Center,
        });

        if (!block.Closed)
        {
            var streaming = new TextBlock
            {
                Text = "输出中…",
                FontSize = smallSize,
                Margin = new Thickness(10, 0, 0, 0),
                Foreground = Themed("SecondaryText", Foreground),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(streaming, 1);
            header.Children.Add(streaming);
        }

        var copy = new System.Windows.Controls.Button
        {
            Content = "复制",
            FontSize = smallSize,
            Padding = new Thickness(9, 2, 9, 2),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "复制这段代码",
        };
        if (System.Windows.Application.Current?.TryFindResource("GhostButton") is Style ghost)
        {
            copy.Style = ghost;
        }
        // The block's text is captured now, so the button copies the text of this build even if
        // the view is rebuilt later.
        var text = block.Text;
        copy.Click += (_, _) => CopyWithFeedback(copy, text);
        Grid.SetColumn(copy, 3);
        header.Children.Add(copy);

        var headerBorder = new Border
        {
            Background = Themed("SidebarHover", Brushes.Gainsboro),
            BorderBrush = Themed("Divider", Brushes.Gainsboro),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(12, 4, 6, 4),
            Child = header,
        };

        // An empty code block gets a single space so its paragraph still has one line of height.
        var code = new Paragraph(new Run(block.Text.Length == 0 ? " " : block.Text))
        {
            FontFamily = new FontFamily(MonoFontFamily),
            FontSize = FontSize - 1.5,
            LineHeight = FontSize * 1.5,
            Margin = new Thickness(0),
            Padding = new Thickness(13, 10, 13, 10),
            Foreground = Themed("CodeText", Foreground),
        };

        var section = new Section
        {
            Background = Themed("CodeBackground", Brushes.WhiteSmoke),
            BorderBrush = Themed("Divider", Brushes.Gainsboro),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(0),
            Margin = new Thickness(0, 2, 0, 11),
        };
        section.Blocks.Add(new BlockUIContainer(headerBorder) { Margin = new Thickness(0) });
        section.Blocks.Add(code);
        return section;
    }

    /// <summary>
    /// Copies and then shows a success label that reverts after CopyFeedback.Hold. Nothing changes
    /// when the clipboard stays unavailable.
    /// </summary>
    private void CopyWithFeedback(System.Windows.Controls.Button copy, string text)
    {
        if (!CopyToClipboard(CopyFeedback.ClipboardText(text)))
        {
            return;
        }
        // The feedback state lives in the button's Tag and is reused on later clicks of the same
        // button.
        if (copy.Tag is not CopyFeedback.State state)
        {
            state = new CopyFeedback.State();
            copy.Tag = state;
        }
        state.Copied(DateTimeOffset.Now);
        copy.Content = "已复制 ✓";
        copy.Foreground = Themed("SuccessDot", Brushes.SeaGreen);

        var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal, Dispatcher)
        {
            Interval = CopyFeedback.Hold,
        };
        // Each click starts its own timer. The shared state decides in TryRevert whether this
        // timer may restore the label.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (state.TryRevert(DateTimeOffset.Now))
            {
                copy.Content = "复制";
                // Clearing the local value lets the button take its foreground from style and
                // inheritance again.
                copy.ClearValue(System.Windows.Controls.Control.ForegroundProperty);
            }
        };
        timer.Start();
    }

    // 剪贴板可能正被别的进程占着，稍等后重试几次。
    private static bool CopyToClipboard(string text)
    {
        // Up to five attempts with an 80 ms pause after each failure, about 400 ms at most. The
        // second argument of SetDataObject keeps the data on the clipboard after the application
        // exits.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                System.Windows.Clipboard.SetDataObject(text, true);
                return true;
            }
            catch (Exception ex) when (ex is COMException || ex is OutOfMemoryException)
            {
                Thread.Sleep(80);
            }
        }
        return false;
    }

    /// <summary>
    /// A quote is a section with a 3-wide left bar in the muted color at 0.55 opacity, and its text
    /// uses the secondary color.
    /// </summary>
    private Block BuildQuote(MarkdownBlock block)
    {
        var paragraph = new Paragraph { Margin = new Thickness(0) };
        Fill(paragraph.Inlines, block.Spans);
        return new Section(paragraph)
        {
            BorderBrush = Faded("MutedText", 0.55, Brushes.Gray),
            BorderThickness = new Thickness(3, 0, 0, 0),
            Padding = new Thickness(12, 2, 0, 2),
            Margin = new Thickness(0, 2, 0, 11),
            Foreground = Themed("SecondaryText", Foreground),
        };
    }

    private Block BuildRule()
    {
        var line = new Border
        {
            Height = 1,
            Background = Themed("Divider", Brushes.Gainsboro),
            Margin = new Thickness(0, 4, 0, 4),
        };
        // The 1-high line is placed in the document through a BlockUIContainer, with 4 above and
        // below inside and 10 more below outside.
        return new BlockUIContainer(line) { Margin = new Thickness(0, 0, 0, 10) };
    }

    /// <summary>
    /// Builds one list section with a paragraph per item. A fixed-width marker sits in a hanging
    /// indent so wrapped lines align with the item text.
    /// </summary>
    private Block BuildList(IReadOnlyList<MarkdownBlock> items, MarkdownBlockKind kind)
    {
        var bullet = kind == MarkdownBlockKind.BulletItem;
        var markerWidth = bullet ? 12.0 : 22.0;
        // Bullets get 12 + 6 = 18 and ordered items 22 + 6 = 28. The 28 matches ListContentIndent.
        var indent = markerWidth + 6;
        var section = new Section { Margin = new Thickness(0, 2, 0, 14) };
        var markerBrush = bullet ? Themed("Accent", Foreground) : Themed("SecondaryText", Foreground);
        for (var i = 0; i < items.Count; i++)
        {
            var bottom = i == items.Count - 1 ? 0 : 6;
            var paragraph = new Paragraph
            {
                Margin = new Thickness(indent, 0, 0, bottom),
                TextIndent = -indent,
            };
            var marker = new TextBlock
            {
                Text = bullet ? "•" : ReadingLayout.OrderedMarker(i),
                Width = markerWidth,
                Margin = new Thickness(0, 0, 6, 0),
                TextAlignment = bullet ? TextAlignment.Left : TextAlignment.Right,
                FontWeight = FontWeights.Medium,
                FontSize = FontSize,
                Foreground = markerBrush,
            };
            paragraph.Inlines.Add(new InlineUIContainer(marker) { BaselineAlignment = BaselineAlignment.Baseline });
            Fill(paragraph.Inlines, items[i].Spans);
            section.Blocks.Add(paragraph);
        }
        return section;
    }

    /// <summary>
    /// Measures every cell with the same typefaces Fill will use, lets TableLayout choose fixed
    /// column widths, and lays the cells out in a grid. The grid is framed with rounded corners and
    /// placed in a horizontal scroller.
    /// </summary>
    private Block BuildTable(MarkdownBlock block)
    {
        // Rows may have different cell counts. The widest row sets the column count, and a table
        // with no rows has zero columns.
        var columns = block.Rows.Count == 0 ? 0 : block.Rows.Max(row => row.Cells.Count);
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        var measured = new List<IReadOnlyList<double>>(block.Rows.Count);
        foreach (var row in block.Rows)
        {
            var widths = new double[row.Cells.Count];
            for (var i = 0; i < row.Cells.Count; i++)
            {
                widths[i] = MeasureCell(row.Cells[i], row.IsHeader, dpi);
            }
            measured.Add(widths);
        }
        var columnWidths = TableLayout.ColumnWidths(measured, columns);

        var grid = new Grid { SnapsToDevicePixels = true };
        foreach (var width in columnWidths)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
        }

        var divider = Themed("Divider", Brushes.Gainsboro);
        var headerBackground = Themed("CodeBackground", Brushes.WhiteSmoke);
        var cellPadding = new Thickness(10, 8, 10, 8);
        for (var rowIndex = 0; rowIndex < block.Rows.Count; rowIndex++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var row = block.Rows[rowIndex];
            var lastRow = rowIndex == block.Rows.Count - 1;
            for (var column = 0; column < columns; column++)
            {
                var cell = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = FontSize,
                    Foreground = Foreground,
                    Padding = cellPadding,
                    VerticalAlignment = VerticalAlignment.Top,
                };
                if (row.IsHeader)
                {
                    cell.FontWeight = FontWeights.SemiBold;
                }
                // Rows shorter than the column count still get empty bordered cells, so the row
                // lines run the full width.
                if (column < row.Cells.Count)
                {
                    Fill(cell.Inlines, row.Cells[column]);
                }
                var cellBorder = new Border
                {
                    Background = row.IsHeader ? headerBackground : Brushes.Transparent,
                    BorderBrush = divider,
                    BorderThickness = new Thickness(0, 0, 0, lastRow ? 0 : 1),
                    Child = cell,
                };
                Grid.SetRow(cellBorder, rowIndex);
                Grid.SetColumn(cellBorder, column);
                grid.Children.Add(cellBorder);
            }
        }
        // Clips the grid to the frame's 10-radius corners whenever its size changes, so cell
        // backgrounds do not paint past the rounded border.
        grid.SizeChanged += (sender, e) =>
            ((Grid)sender).Clip = new RectangleGeometry(new Rect(e.NewSize), 10, 10);

        var frame = new Border
        {
            BorderBrush = divider,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            SnapsToDevicePixels = true,
            Child = grid,
        };

        // 表格自带横向滚动器；按住 Shift 滚轮时由 OnPreviewMouseWheel 找到它。
        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            PanningMode = PanningMode.HorizontalOnly,
            Focusable = false,
            Padding = new Thickness(0),
            Tag = TableScrollerTag,
            Content = frame,
        };
        return new BlockUIContainer(scroller) { Margin = new Thickness(0, 2, 0, 12) };
    }

    /// <summary>
    /// Sums the natural widths of a cell's spans. Empty spans are skipped, and header, bold and
    /// mention text is measured semibold, matching how the cells are drawn.
    /// </summary>
    private double MeasureCell(IReadOnlyList<MarkdownSpan> spans, bool header, double dpi)
    {
        var width = 0.0;
        foreach (var span in spans)
        {
            if (span.Text.Length == 0)
            {
                continue;
            }
            var code = span.Style.HasFlag(MarkdownStyle.Code);
            var bold = header || span.Style.HasFlag(MarkdownStyle.Bold) || span.Style.HasFlag(MarkdownStyle.Mention);
            var typeface = new Typeface(
                code ? new FontFamily(MonoFontFamily) : FontFamily,
                span.Style.HasFlag(MarkdownStyle.Italic) ? FontStyles.Italic : FontStyles.Normal,
                bold ? FontWeights.SemiBold : FontWeights.Normal,
                FontStretches.Normal);
            // Code text is measured in its wrapped form and at the inline-code size, because that
            // is how Fill renders it.
            var formatted = new FormattedText(code ? InlineCode.Atomic(span.Text) : span.Text,
                System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface,
                code ? InlineCode.FontSize(FontSize) : FontSize, Brushes.Black, dpi);
            width += formatted.WidthIncludingTrailingWhitespace;
        }
        return width;
    }

    /// <summary>
    /// Turns styled spans into inlines: plain runs, workspace-path links for inline code, mention
    /// links, and web links for spans with an Href.
    /// </summary>
    private void Fill(InlineCollection target, IReadOnlyList<MarkdownSpan> spans)
    {
        foreach (var span in spans)
        {
            var code = span.Style.HasFlag(MarkdownStyle.Code);
            // Inline code text is wrapped by InlineCode.Atomic. OnCopying removes those markers
            // again from copied text.
            var run = new Run(code ? InlineCode.Atomic(span.Text) : span.Text);
            if (span.Style.HasFlag(MarkdownStyle.Bold))
            {
                run.FontWeight = FontWeights.SemiBold;
            }
            if (span.Style.HasFlag(MarkdownStyle.Italic))
            {
                run.FontStyle = FontStyles.Italic;
            }
            if (span.Style.HasFlag(MarkdownStyle.Strike))
            {
                run.TextDecorations = TextDecorations.Strikethrough;
            }

            if (code)
            {
                run.FontFamily = new FontFamily(MonoFontFamily);
                run.FontSize = InlineCode.FontSize(FontSize);
                run.Foreground = Themed("SecondaryText", Foreground);
                // 行内代码若是工作空间里的路径，点一下就在工作空间预览。
                if (FilePathCommand != null && span.Href == null)
                {
                    // Only code spans without their own link are checked, and the link only
                    // appears when WorkspacePath gives a path for the text.
                    var path = GrokParity.WorkspacePath(span.Text);
                    if (path != null)
                    {
                        // The command gets the original span text, not the resolved path. The
                        // command is read at click time, so a later binding change still applies.
                        var raw = span.Text;
                        var fileLink = new Hyperlink(run)
                        {
                            Foreground = Themed("Accent", Brushes.SteelBlue),
                            TextDecorations = TextDecorations.Underline,
                            Cursor = System.Windows.Input.Cursors.Hand,
                            ToolTip = "在工作空间预览 " + path,
                        };
                        fileLink.Click += (_, _) =>
                        {
                            var command = FilePathCommand;
                            if (command != null && command.CanExecute(raw))
                            {
                                command.Execute(raw);
                            }
                        };
                        target.Add(fileLink);
                        // A linked path skips the mention and Href handling below. A code span
                        // that is not linked still goes through it.
                        continue;
                    }
                }
            }

            if (span.Style.HasFlag(MarkdownStyle.Mention))
            {
                run.FontWeight = FontWeights.SemiBold;
                run.Foreground = Themed("Accent", Foreground);
                var mentionId = span.MentionId;
                // A mention becomes clickable only when it has an id and a MentionCommand is set.
                // Otherwise it stays styled text.
                if (mentionId != null && MentionCommand != null)
                {
                    var mentionLink = new Hyperlink(run)
                    {
                        Foreground = Themed("Accent", Brushes.SteelBlue),
                        TextDecorations = null,
                        Cursor = System.Windows.Input.Cursors.Hand,
                        ToolTip = "打开这个助手的会话",
                    };
                    mentionLink.Click += (_, _) =>
                    {
                        var command = MentionCommand;
                        if (command != null && command.CanExecute(mentionId))
                        {
                            command.Execute(mentionId);
                        }
                    };
                    target.Add(mentionLink);
                }
                else
                {
                    target.Add(run);
                }
            }
            else if (span.Href == null)
            {
                target.Add(run);
            }
            else
            {
                var link = new Hyperlink(run)
                {
                    Foreground = Themed("Accent", Brushes.SteelBlue),
                    TextDecorations = TextDecorations.Underline,
                };
                // Only an absolute URI that parses gets a navigation target. Anything else is
                // still drawn as a link but opens nothing.
                if (Uri.TryCreate(span.Href, UriKind.Absolute, out var uri))
                {
                    link.NavigateUri = uri;
                    link.RequestNavigate += OnNavigate;
                }
                target.Add(link);
            }
        }
    }

    // 复制出去的文本去掉行内代码的内部标记。
    private static void OnCopying(object sender, DataObjectCopyingEventArgs e)
    {
        // Only clipboard copies are rewritten, not drag-and-drop. Unicode text is preferred over
        // the ANSI text format.
        if (e.IsDragDrop || e.DataObject is not DataObject data)
        {
            return;
        }
        var text = data.GetDataPresent(System.Windows.DataFormats.UnicodeText)
            ? data.GetData(System.Windows.DataFormats.UnicodeText) as string
            : data.GetData(System.Windows.DataFormats.Text) as string;
        if (text == null)
        {
            return;
        }
        var stripped = InlineCode.Strip(text);
        // Strip returning the same instance means there were no markers, and the data object is
        // left as it was.
        if (ReferenceEquals(stripped, text))
        {
            return;
        }
        // Both text formats are replaced so a paste in either format gives the stripped text.
        data.SetData(System.Windows.DataFormats.UnicodeText, stripped);
        data.SetData(System.Windows.DataFormats.Text, stripped);
    }

    private static void OnNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Handling the event keeps the control from navigating itself, and the link is opened
        // externally.
        e.Handled = true;
        ExternalLink.Open(e.Uri);
    }

    /// <summary>
    /// Adds a 7-wide block the height of the font that fades between full and 0.15 opacity every
    /// 620 ms, reversing each time, and keeps it in _caret so RemoveCaret can find it.
    /// </summary>
    private void AppendCaret(FlowDocument document)
    {
        var block = new Border
        {
            Width = 7,
            Height = FontSize,
            Margin = new Thickness(3, 0, 0, -2),
            Background = Themed("MutedText", Foreground),
        };
        var blink = new DoubleAnimation(1, 0.15, new Duration(TimeSpan.FromMilliseconds(620)))
        {
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
        };
        block.BeginAnimation(UIElement.OpacityProperty, blink);

        var caret = new InlineUIContainer(block) { BaselineAlignment = BaselineAlignment.Baseline };
        _caret = caret;
        // The caret joins the last paragraph so it follows the text. If the last block is a
        // section (code, quote, list, table) or the document is empty, it goes in a paragraph of
        // its own.
        if (document.Blocks.LastBlock is Paragraph last)
        {
            last.Inlines.Add(caret);
            return;
        }
        _caretParagraph = new Paragraph(caret) { Margin = new Thickness(0) };
        document.Blocks.Add(_caretParagraph);
    }
}
