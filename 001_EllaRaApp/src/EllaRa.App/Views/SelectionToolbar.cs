using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using EllaRa.Core.Ui;

namespace EllaRa.App.Views;

/// <summary>A small floating bar that appears next to a markdown selection
/// with what you can do with it (Copy / Quote / … ). One instance, follows
/// the current selection across never more than one message.</summary>
public static class SelectionToolbar
{
    // Stroked icons on a 14x14 box.
    const string CopyIcon = "M4,4 L4,1 L13,1 L13,10 L10,10 M1,4 L10,4 L10,13 L1,13 Z";
    const string QuoteIcon = "M6,3 L2,7 L6,11 M2,7 L10,7 A3,3 0 0 1 10,13";

    const string TranslateIcon =
        "M1,2.5 H8 M4.5,1 V2.5 M2.6,2.5 C3.1,5.6 5,7.8 7.6,8.8 M6.4,2.5 C5.9,5.6 4,7.8 1.4,8.8 " +
        "M8.2,13.2 L10.6,6.8 L13,13.2 M9,11.2 H12.2";

    const string ExplainIcon =
        "M7,1.2 A5.8,5.8 0 1 1 7,12.8 A5.8,5.8 0 1 1 7,1.2 Z " +
        "M5.2,5.3 A1.8,1.8 0 1 1 7.7,7 C7.1,7.3 7,7.8 7,8.5 M7,10.4 L7,10.5";

    static Popup? _popup;
    static Button? _translate, _explain;
    static RichTextBox? _owner;
    static string? _text;
    static Popup? _toast;
    static DispatcherTimer? _toastTimer;

    public static ISelectionToolbarHost? Host { get; set; }

    /// <summary>Whether the popup is currently anchored to this view.</summary>
    public static bool IsOpenFor(RichTextBox view) => _popup?.IsOpen == true && ReferenceEquals(_owner, view);

    /// <summary>Whether the popup is open at all.</summary>
    public static bool IsOpen => _popup?.IsOpen == true;

    /// <summary>Whether the popup is open and the cursor is over it.
    /// Anchoring the element next to a dragged-over selection puts the
    /// button under the cursor on mouse-up, swallowing that release's
    /// click — so the drag's release sweep must skip while they share a
    /// spot.</summary>
    public static bool IsMouseOver => _popup is { IsOpen: true, Child: { } child } && child.IsMouseOver;

    public static void Hide()
    {
        // Read before clearing so the rebuild can still be released once the state is reset and
        // the popup closed.
        var owner = _owner;
        _owner = null;
        _text = null;
        if (_popup != null) _popup.IsOpen = false;
        // A rebuild the hover/drag guard held for this view runs now, while
        // the view is still visible — into the owner we now know.
        if (owner is MarkdownView markdown) markdown.ReleaseHeldRebuild();
    }

    /// <summary>Hide, but only if the popup is anchored to this exact view —
    /// for transitions whose destination we can't see, like a pointer that
    /// passes shortly after a single-point deselect: the old message may no
    /// longer be the message under it.</summary>
    public static void HideFor(RichTextBox view)
    {
        // A stale call from a view that no longer owns the popup leaves another view's toolbar
        // alone.
        if (ReferenceEquals(_owner, view)) Hide();
    }

    /// <summary>Show for the current selection of a message view's RichTextBox
    /// — or hide, if there's no selection or no window to hold the popup.</summary>
    public static void ShowFor(RichTextBox view)
    {
        // Clean may reject the text, such as an empty selection, by returning null, which hides
        // the toolbar.
        var text = SelectionToolbarCopy.Clean(view.Selection.IsEmpty ? null : view.Selection.Text);
        if (text is null || Host is null) { HideFor(view); return; }
        var viewport = FindViewport(view);
        if (viewport is null) { HideFor(view); return; }

        Rect start, end;
        try
        {
            // These calls throw when the view is not laid out or not under the viewport, and can
            // return Rect.Empty.
            start = view.Selection.Start.GetCharacterRect(LogicalDirection.Forward);
            end = view.Selection.End.GetCharacterRect(LogicalDirection.Backward);
            var toViewport = view.TransformToAncestor(viewport);
            start = toViewport.TransformBounds(start);
            end = toViewport.TransformBounds(end);
        }
        catch (InvalidOperationException) // not laid out / detached
        {
            HideFor(view);
            return;
        }
        // Also hides when the selection has scrolled out of the viewport's visible height.
        if (start.IsEmpty || end.IsEmpty
            || !SelectionToolbarPlacement.SelectionVisible(start.Top, end.Bottom, viewport.ActualHeight))
        {
            HideFor(view);
            return;
        }

        var popup = EnsurePopup();
        // Captured before _owner is overwritten, so the message the selection left can release its
        // own held rebuild.
        var previousOwner = _owner;
        _owner = view;
        _text = text;
        // The selection moved to another message — that one may also be
        // holding a deferred rebuild of its own.
        if (previousOwner is MarkdownView previousMarkdown && !ReferenceEquals(previousMarkdown, view))
            previousMarkdown.ReleaseHeldRebuild();
        // Re-read the blocked reason on every show, so the ask buttons reflect the current turn
        // state.
        Refresh();

        // Size it now so we can centre it under the selection before its
        // first paint — showing at 0×0 first would animate it in from the
        // corner.
        var child = (FrameworkElement)popup.Child!;
        // Measured unconstrained to get its natural size for placement before the popup opens.
        child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = child.DesiredSize;
        var (top, below) = SelectionToolbarPlacement.Vertical(start.Top, end.Bottom, size.Height, viewport.ActualHeight);
        // -4 and +10 equal the card's top and bottom margins in EnsurePopup; changing one means
        // changing the other.
        top += below ? -4 : 10;
        var left = SelectionToolbarPlacement.Horizontal(
            SelectionToolbarPlacement.AnchorX(start.Left, start.Top, end.Left, end.Top), size.Width,
            viewport.ActualWidth);

        popup.PlacementTarget = viewport;
        popup.Placement = PlacementMode.Relative;
        popup.HorizontalOffset = left;
        popup.VerticalOffset = top;
        popup.IsOpen = true;
    }

    /// <summary>Re-anchor to the shown view's selection — it scrolled or
    /// resized. No-op when hidden.</summary>
    public static void Follow()
    {
        // Re-runs ShowFor, which may hide the popup if the selection has scrolled out of view.
        if (_owner is { } view && IsOpen) ShowFor(view);
    }

    static void Refresh()
    {
        // A null reason means asking is allowed; any text disables the buttons and becomes the
        // tooltip's second line.
        var asking = Host?.SelectionAskBlockedReason;
        // These titles repeat the ones in EnsurePopup; Refresh replaces the tooltip, so they must
        // stay in step.
        foreach ((Button? button, string tip) in new[]
                 {
                     (_translate, "让 Bot 翻译这段：中文译成英文，其他语言译成中文"),
                     (_explain, "让 Bot 解释这段"),
                 })
        {
            if (button is null) continue;
            // The ask actions go dark — disabled, reason in the tooltip —
            // instead of vanishing while a turn runs.
            button.IsEnabled = asking is null;
            button.ToolTip = BuildTip(tip, asking);
        }
    }

    /// <summary>The scroll viewport the transcript is hosted in.</summary>
    public static Func<ScrollViewer?>? Viewport { get; set; }

    static ScrollViewer? FindViewport(Visual view)
    {
        var viewport = Viewport?.Invoke();
        // Only a viewport that actually contains the view is used, so a view outside the
        // transcript gets no toolbar.
        return viewport is not null && view.IsDescendantOf(viewport) ? viewport : null;
    }

    static Popup EnsurePopup()
    {
        // One popup is built once and shared; only its owner, text, position and button states
        // change.
        if (_popup is not null) return _popup;

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(MakeButton("复制", CopyIcon, "复制选中的文字", "SelectionCopy", text =>
        {
            // Fetched before the copy so the toast appears in the viewport the copy came from.
            var viewport = Viewport?.Invoke(); // toast where the user copied
            Host?.CopySelection(text);
            ShowCopiedToast(viewport);
        }));
        row.Children.Add(MakeButton("引用", QuoteIcon, "引用到输入框，接着问", "SelectionQuote",
            text => Host?.QuoteSelection(text)));
        _translate = MakeButton("翻译", TranslateIcon, "让 Bot 翻译这段：中文译成英文，其他语言译成中文",
            "SelectionTranslate", text => Host?.AskAboutSelection(SelectionToolbarCopy.TranslatePrompt(text)));
        _explain = MakeButton("解释", ExplainIcon, "让 Bot 解释这段", "SelectionExplain",
            text => Host?.AskAboutSelection(SelectionToolbarCopy.ExplainPrompt(text)));
        row.Children.Add(_translate);
        row.Children.Add(_explain);

        var card = new Border
        {
            Margin = new Thickness(8, 4, 8, 10), // a small gap either side so the shadow isn't clipped
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(4),
            BorderThickness = new Thickness(1),
            Child = row,
            Effect = new DropShadowEffect
            {
                BlurRadius = 16, ShadowDepth = 3, Direction = 270, Opacity = 0.16,
                Color = Color.FromRgb(59, 55, 48),
            },
        };
        card.SetResourceReference(Border.BackgroundProperty, "PanelBackground");
        card.SetResourceReference(Border.BorderBrushProperty, "Divider");
        card.SetResourceReference(TextElement.FontFamilyProperty, "UiFont");
        AutomationProperties.SetAutomationId(card, "SelectionToolbar");

        // StaysOpen keeps outside clicks from closing it; Hide and HideFor are the only ways it
        // closes.
        return _popup = new Popup
        {
            AllowsTransparency = true,
            StaysOpen = true,
            Focusable = false,
            PopupAnimation = PopupAnimation.None, // in-place
            Child = card,
        };
    }

    static Button MakeButton(string label, string icon, string tip, string automationId, Action<string> act)
    {
        var path = new Path
        {
            Data = Geometry.Parse(icon),
            StrokeThickness = 1.3,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Width = 14, Height = 14,
            Stretch = Stretch.None,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var text = new TextBlock { Text = label, FontSize = 12.5, Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(path);
        content.Children.Add(text);

        // Named "Chrome" so the hover setter below can target this Border by name.
        var chrome = new FrameworkElementFactory(typeof(Border), "Chrome");
        chrome.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        chrome.SetValue(Border.PaddingProperty, new Thickness(8, 5, 9, 5));
        chrome.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        chrome.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        var template = new ControlTemplate(typeof(Button)) { VisualTree = chrome };
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SidebarHover"), "Chrome"));
        template.Triggers.Add(hover);
        // Dimmed while disabled (mid-turn) — the tooltip says why.
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.4));
        template.Triggers.Add(disabled);

        // Not focusable, so clicking does not pull keyboard focus away from the message view.
        var button = new Button { Content = content, Template = template, Cursor = System.Windows.Input.Cursors.Hand, Focusable = false, ToolTip = BuildTip(tip, null) };
        button.SetResourceReference(Control.ForegroundProperty, "PrimaryText");
        // Icon stroke and label follow the button's themed foreground through a binding, so a
        // theme change recolours both.
        path.SetBinding(Shape.StrokeProperty, new Binding("Foreground") { Source = button });
        text.SetBinding(TextBlock.ForegroundProperty, new Binding("Foreground") { Source = button });
        // Without this, a disabled ask button would show no tooltip and its blocked reason would
        // stay hidden.
        ToolTipService.SetShowOnDisabled(button, true);
        ToolTipService.SetInitialShowDelay(button, 250);
        ToolTipService.SetPlacement(button, PlacementMode.Top);
        AutomationProperties.SetAutomationId(button, automationId);
        AutomationProperties.SetName(button, label);
        // _text is copied first because Hide clears it; the action then runs after the toolbar is
        // already closed.
        button.Click += (_, _) => { var t = _text; Hide(); if (t is not null) act(t); };
        return button;
    }

    static void ShowCopiedToast(ScrollViewer? viewport)
    {
        // A copy from a hidden or missing viewport copies silently, with no toast.
        if (viewport is null || !viewport.IsVisible) return;
        if (_toast is null)
        {
            var label = new TextBlock { Text = "已复制", FontSize = 13, Foreground = Brushes.White };
            label.SetResourceReference(TextBlock.FontFamilyProperty, "UiFont");
            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(230, 31, 35, 41)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 7, 14, 7),
                Child = label,
            };
            AutomationProperties.SetAutomationId(card, "SelectionCopiedToast");
            _toast = new Popup
            {
                AllowsTransparency = true,
                StaysOpen = true,
                Focusable = false,
                IsHitTestVisible = false,
                PopupAnimation = PopupAnimation.Fade,
                Child = card,
            };
            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
            // Stops itself, so each Start gives exactly one close after 1500 ms.
            _toastTimer.Tick += (_, _) => { _toastTimer!.Stop(); _toast!.IsOpen = false; };
        }
        var child = (FrameworkElement)_toast.Child!;
        child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Closing before moving makes the popup reopen at the new offset instead of fading from
        // its previous spot.
        _toast.IsOpen = false; // remeasure at a fresh origin — else it glides from the last spot
        _toast.PlacementTarget = viewport;
        _toast.Placement = PlacementMode.Relative;
        _toast.HorizontalOffset = (viewport.ActualWidth - child.DesiredSize.Width) / 2;
        _toast.VerticalOffset = 16;
        _toast.IsOpen = true;
        // Stop then Start restarts the 1500 ms countdown, so repeated copies keep the toast up
        // from the latest one.
        _toastTimer!.Stop();
        _toastTimer.Start();
    }

    /// <summary>
    /// A new ToolTip each time; the title is always shown and the reason line only when a reason is
    /// given.
    /// </summary>
    static ToolTip BuildTip(string title, string? reason)
    {
        var stack = new StackPanel();
        var heading = new TextBlock { Text = title };
        heading.SetResourceReference(FrameworkElement.StyleProperty, "DarkTipTitle");
        stack.Children.Add(heading);
        if (reason is not null)
        {
            var line = new TextBlock { Text = reason };
            line.SetResourceReference(FrameworkElement.StyleProperty, "DarkTipLine");
            stack.Children.Add(line);
        }
        var tip = new ToolTip { Content = stack };
        tip.SetResourceReference(FrameworkElement.StyleProperty, "DarkTip");
        return tip;
    }
}
