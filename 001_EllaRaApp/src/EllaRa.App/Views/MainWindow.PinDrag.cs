using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using EllaRa.App.ViewModels;
using EllaRa.Core.Protocol;
using EllaRa.Core.Ui;

namespace EllaRa.App.Views;

public partial class MainWindow
{
    private void CloseRestGap(ListBox rest)
    {
        // This runs at most once per close. The flag is what stops the gap shifts from being
        // replayed on every move.
        if (_restClosed) return;
        _restClosed = true;
        var rows = RowItems(rest);
        // With no dragged item there is no stride to read, so 48 is the fallback.
        double step = _dragItem is null ? 48 : SidebarSortableChrome.Stride(_dragItem);
        for (int i = 0; i < rows.Count; i++)
        {
            if (rows[i] == _dragItem) continue;
            SidebarSortableChrome.Shift(rows[i],
                SidebarSortable.SiblingShiftRemove(_sourceIndex, i, step),
                animate: true);
        }
    }

    /// <summary>One pin tile's shift into its prediction slot — ease-out, 180 ms for an incoming
    /// unpinned row and 300 ms for a reorder within the pinned tiles.</summary>
    private void ShiftPinTiles(ListBox pin, List<ListBoxItem> tiles,
        SidebarTileRect[] layout, int destIndex)
    {
        // A reorder among pinned tiles targets destIndex. An incoming unpinned row targets
        // _dropSlot instead.
        int slot = _sourcePinned ? destIndex : _dropSlot;
        // ClosePinGap clears _shiftPinned, so once the gap has closed, the next call recomputes
        // even when the slot has not moved.
        if (_shiftPinned && slot == _shiftDest) return;  // no recompute while the slot holds
        _shiftDest = slot;
        _shiftPinned = true;
        for (int i = 0; i < tiles.Count; i++)
        {
            if (tiles[i] == _dragItem) continue;
            bool pinning = !_sourcePinned;
            var shift = pinning
                ? SidebarSortable.SiblingShiftInsertTile(_dropSlot, i, layout)
                : SidebarSortable.SiblingShiftTile(_sourceIndex, destIndex, i, layout);
            SidebarSortableChrome.Shift(tiles[i], shift.X, shift.Y,
                animate: true, durationMs: pinning ? 180 : 300, reverse: false);
        }
    }

    private void ClosePinGap(ListBox pin)
    {
        if (_pinClosed) return;
        _pinClosed = true;
        var tiles = RowItems(pin);
        var layout = TileLayout(tiles, pin);
        // Re-arms ShiftPinTiles. Without this, returning to the same slot after the gap closed
        // would leave the tiles in their closed positions.
        if (_shiftPinned) _shiftPinned = false;
        for (int i = 0; i < tiles.Count; i++)
        {
            if (tiles[i] == _dragItem) continue;
            var shift = SidebarSortable.SiblingShiftRemoveTile(_sourceIndex, i, layout);
            SidebarSortableChrome.Shift(tiles[i], shift.X, shift.Y, animate: true);
        }
    }

    /// <summary>The dragged tile's authored home.</summary>
    private Rect SourceHomeRect()
    {
        // With no dragged item this returns Rect.Empty.
        if (_dragItem is null) return Rect.Empty;
        // SidebarDragHost must be set while a drag item exists.
        var ancestor = SidebarDragHost!;
        return new Rect(
            SidebarSortableChrome.LayoutLeft(_dragItem, ancestor),
            SidebarSortableChrome.LayoutTop(_dragItem, ancestor),
            _dragItem.ActualWidth, _dragItem.ActualHeight);
    }

    /// <summary>Settle destination: predicted <c>LayoutItem</c> slot, in Canvas-relative
    /// coordinates. Empty pinned roster → the hint border's own geometry, not Rest's.</summary>
    private Rect DestRect(bool destPinned, int slot, ListBox pin, ListBox rest, Border hint)
    {
        var ancestor = SidebarDragHost!;
        if (destPinned)
        {
            var tiles = RowItems(pin);
            if (tiles.Count == 0)
            {
                // The rect is inset 4px on every side of the hint. For example, a visible 200x60
                // hint gives a rect at (4,4) that is 192x52.
                FrameworkElement home = hint.IsVisible ? hint : rest;
                var homeOrigin = home.TranslatePoint(new Point(4, 4), ancestor);
                // The hint width is first raised to at least 160 and then inset, so a 100px-wide
                // hint still yields 152. Neither branch goes below 72.
                double width = hint.IsVisible
                    ? Math.Max(72, Math.Max(home.ActualWidth, 160) - 8)
                    : Math.Max(72, _dragItem?.ActualWidth ?? 160);
                double height = hint.IsVisible
                    ? Math.Max(48, home.ActualHeight - 8)
                    : Math.Max(48, _dragItem?.ActualHeight ?? 72);
                return new Rect(homeOrigin.X, homeOrigin.Y, width, height);
            }
            var layout = TileLayout(tiles, ancestor);
            // The upper clamp is tiles.Count, not Count - 1, so a slot past the last tile predicts
            // an appended position.
            var d = SidebarSortable.PredictedSlot(layout, Math.Clamp(slot, 0, tiles.Count));
            return new Rect(d.Left, d.Top, d.Width, d.Height);
        }
        var rows = RowItems(rest);
        if (rows.Count == 0)
        {
            // With no rows there is nothing to measure, so a 48px-high strip at the list origin is
            // used. Width is at least 1 so the rect is never zero-width.
            var origin = rest.TranslatePoint(new Point(0, 0), ancestor);
            return new Rect(origin.X, origin.Y,
                Math.Max(1, rest.ActualWidth), 48);
        }
        // Dropping past the last row settles one stride below it, where an appended row would sit.
        if (slot >= rows.Count)
        {
            var last = rows[^1];
            return new Rect(
                SidebarSortableChrome.LayoutLeft(last, ancestor),
                SidebarSortableChrome.LayoutTop(last, ancestor) + SidebarSortableChrome.Stride(last),
                last.ActualWidth, last.ActualHeight);
        }
        // Clamping keeps a negative slot on the first row.
        var target = rows[Math.Clamp(slot, 0, rows.Count - 1)];
        return new Rect(
            SidebarSortableChrome.LayoutLeft(target, ancestor),
            SidebarSortableChrome.LayoutTop(target, ancestor),
            target.ActualWidth, target.ActualHeight);
    }

    /// <summary>Each tile's layout rectangle relative to <paramref name="ancestor"/>.</summary>
    private static SidebarTileRect[] TileLayout(List<ListBoxItem> tiles, UIElement ancestor) =>
        tiles.Select(item => new SidebarTileRect(
                SidebarSortableChrome.LayoutLeft(item, ancestor),
                SidebarSortableChrome.LayoutTop(item, ancestor),
                item.ActualWidth, Math.Max(1, item.ActualHeight)))
            .ToArray();

    // ----- edge timer: reports outside Rest too -----

    /// <summary>~60 Hz drag clock. <c>Mouse.GetPosition</c> keeps reporting while the cursor
    /// is outside the list.</summary>
    private void StartEdgeTimer(ListBox list)
    {
        StopEdgeTimer();
        // The timer runs at Input priority. 16 ms gives about 60 ticks per second.
        _edgeTimer = new DispatcherTimer(DispatcherPriority.Input)
        {
            Interval = TimeSpan.FromMilliseconds(16),
        };
        _edgeTimer.Tick += (_, _) =>
        {
            // The timer stops itself once the drag is gone or ending, so a missed StopEdgeTimer
            // cannot leave it running.
            if (_draggingConversation is null || _dragEnding) { StopEdgeTimer(); return; }
            var rest = RestListOf(list);
            // The position is always measured against the rest list, because EdgeScroll ignores
            // pin lists.
            EdgeScroll(rest, Mouse.GetPosition(rest).Y);
        };
        _edgeTimer.Start();
    }

    private void StopEdgeTimer()
    {
        _edgeTimer?.Stop();
        _edgeTimer = null;
    }

    /// <summary>Pinned rows never auto-scroll. The edge timer drives this while the cursor may
    /// sit outside the list.</summary>
    private void EdgeScroll(ListBox list, double y)
    {
        if (IsPinList(list)) return;
        // Environment.TickCount64 is in milliseconds. The check skips ticks that come within 16 ms
        // of the last real scroll.
        if (Environment.TickCount64 - _lastSidebarScroll < 16) return;  // ~60 Hz cadence cap
        var scroller = FindSidebarScroller(list);
        double viewport = list.ActualHeight;
        // When the list's own scroller cannot scroll, the outer frame scrolls instead. y is
        // translated into that frame's coordinates so it matches the viewport the delta is
        // computed against.
        if (scroller is null || scroller.ScrollableHeight < 0.5)
        {
            scroller = OuterScrollerOf(list);              // roster<->rail: outer sidebar frame
            y = list.TranslatePoint(new Point(0, y), scroller).Y;
            viewport = scroller.ViewportHeight;
        }
        double delta = SidebarSortable.AutoScrollDelta(y, viewport);
        if (Math.Abs(delta) < 0.5) return;    // middle band: no motion, no write
        double offset = Math.Clamp(scroller.VerticalOffset + delta, 0, scroller.ScrollableHeight);
        if (Math.Abs(offset - scroller.VerticalOffset) < 0.5) return;  // clamped at the end
        scroller.ScrollToVerticalOffset(offset);
        _lastSidebarScroll = Environment.TickCount64;      // only real moves advance the cadence
    }

    private void OpenClip(ListBox list)
    {
        // Clear every ancestor clip that can cut visual overflow, then restore those same
        // elements on drop.
        _dragScroller = FindSidebarScroller(list);
        // Each ClipToBounds value is saved before it is cleared. CloseClip restores these saved
        // values, so the two calls must pair on the same drag.
        _listClip = list.ClipToBounds;
        list.ClipToBounds = false;
        if (_dragScroller is not null)
        {
            _scrollerClip = _dragScroller.ClipToBounds;
            _dragScroller.ClipToBounds = false;
        }
        // Only the immediate visual parent is unclipped. Ancestors above it keep their clip.
        _clipParent = System.Windows.Media.VisualTreeHelper.GetParent(list) as FrameworkElement;
        if (_clipParent is not null)
        {
            _parentClip = _clipParent.ClipToBounds;
            _clipParent.ClipToBounds = false;
        }
    }

    private void CloseClip(ListBox list)
    {
        list.ClipToBounds = _listClip;
        if (_dragScroller is not null)
        {
            _dragScroller.ClipToBounds = _scrollerClip;
            // The references are nulled after restoring, so a second CloseClip only resets the
            // list itself.
            _dragScroller = null;
        }
        if (_clipParent is not null)
        {
            _clipParent.ClipToBounds = _parentClip;
            _clipParent = null;
        }
    }

    private void ShowPinHint(bool on)
    {
        var hint = HintOf(_dragList);
        if (hint is null) return;
        // The hint shows only while nothing is pinned. Otherwise the pinned list itself is the
        // target.
        hint.Visibility = on && !_model.HasPinned ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ClearRosterChrome()
    {
        SidebarSortableChrome.Clear(PinList);
        SidebarSortableChrome.Clear(AgentList);
        SidebarSortableChrome.Clear(RailPinList);
        SidebarSortableChrome.Clear(RailList);
    }

    /// <summary>Every row of the list except <paramref name="except"/> returns to 0.</summary>
    private void Relax(ListBox list, ListBoxItem? except = null)
    {
        foreach (var row in RowItems(list))
        {
            if (row == except) continue;
            SidebarSortableChrome.Shift(row, 0, 0, animate: true);
        }
    }

    /// <summary>Pinch state machine: whether the drop target stays on the pinned block, from
    /// the current target, a hit test of the pinned zone and the distance below its bottom edge.</summary>
    private bool StickOverPinZone(ListBox pin, Border hint, ListBox rest, MouseEventArgs e)
        => SidebarSortable.StickOverPin(
            _destPinned, OverPinZone(pin, hint, rest, e), DistBelowPin(pin, hint, e));

    private static double DistBelowPin(ListBox pin, Border hint, MouseEventArgs e)
    {
        FrameworkElement? block = null;
        if (hint.IsVisible && hint.ActualHeight > 0) block = hint;
        else if (pin.IsVisible && pin.ActualHeight > 0) block = pin;
        // When neither block is visible, the distance is infinite, meaning the cursor counts as
        // arbitrarily far below the pinned zone.
        return block is null ? double.PositiveInfinity
            : e.GetPosition(block).Y - block.ActualHeight;
    }

    private bool IsPinList(ListBox list) => list == PinList || list == RailPinList;

    private ListBox PinListOf(ListBox list)
        => list == RailList || list == RailPinList ? RailPinList : PinList;

    private ListBox RestListOf(ListBox list) => list == RailList || list == RailPinList
        ? RailList : AgentList;

    private Border? HintOf(ListBox list) => list == RailList || list == RailPinList
        ? RailPinDropHint : PinDropHint;

    /// <summary>Over the pinned hint or the pinned list, by hit test: vertically within the
    /// block, horizontally with a 12px overshoot on the left and <c>HeaderChevronOpenWidth</c>
    /// on the right.</summary>
    private static bool OverPinZone(ListBox pin, Border hint, ListBox rest, MouseEventArgs e)
    {
        if (hint.IsVisible && hint.ActualHeight > 0)
        {
            var p = e.GetPosition(hint);
            // The hint and the list use the same hit box: the full height, 12px extra on the left,
            // and HeaderChevronOpenWidth extra on the right.
            if (p.Y >= 0 && p.Y <= hint.ActualHeight && p.X >= -12 && p.X <= hint.ActualWidth + HeaderChevronOpenWidth) return true;
        }
        if (pin.IsVisible && pin.ActualHeight > 0)
        {
            var p = e.GetPosition(pin);
            if (p.Y >= 0 && p.Y <= pin.ActualHeight && p.X >= -12 && p.X <= pin.ActualWidth + HeaderChevronOpenWidth) return true;
        }
        return false;
    }

    private static string[] RowIds(ListBox list) =>
        list.Items.OfType<ConversationRow>().Select(row => row.Id).ToArray();

    private static List<ListBoxItem> RowItems(ListBox list)
    {
        var items = new List<ListBoxItem>();
        // Items with no generated container are skipped, as are non-ConversationRow data.
        // Positions in the result can therefore differ from item indices.
        for (int i = 0; i < list.Items.Count; i++)
            if (list.ItemContainerGenerator.ContainerFromIndex(i) is ListBoxItem item
                && item.DataContext is ConversationRow)
                items.Add(item);
        return items;
    }

    /// <summary>Roster vs rail: each list family scrolls inside its own outer scroller.</summary>
    private ScrollViewer OuterScrollerOf(ListBox list)
        => list == RailList || list == RailPinList ? RailScroller! : RosterScroller!;

    /// <summary>A scrollable ScrollViewer between the wheel's source and the roster keeps the
    /// wheel; otherwise the roster's own scroller moves.</summary>
    private void OnRosterPreviewWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer roster) return;
        // Scan OriginalSource's ancestry up to the roster: a scrollable ScrollViewer
        // between gets first refusal. Logic-tree walk covers non-visual owners.
        for (DependencyObject? node = e.OriginalSource as DependencyObject;
             node is not null && node != roster;
             node = node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                 ? System.Windows.Media.VisualTreeHelper.GetParent(node)
                 : System.Windows.LogicalTreeHelper.GetParent(node))
        {
            // The handler returns without handling the event, so the inner scroller receives the
            // wheel.
            if (node is ScrollViewer { ScrollableHeight: > 0.5 }) return;
        }
        // A standard 120-unit notch scrolls 40px. A positive delta scrolls up.
        roster.ScrollToVerticalOffset(roster.VerticalOffset - e.Delta / 3.0);
        e.Handled = true;
    }

    private static ScrollViewer? FindSidebarScroller(DependencyObject node)
    {
        // The search is depth-first and returns the first ScrollViewer found, including the node
        // itself.
        if (node is ScrollViewer scroller) return scroller;
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(node); i++)
            if (FindSidebarScroller(System.Windows.Media.VisualTreeHelper.GetChild(node, i)) is { } found)
                return found;
        return null;
    }

    // Incoming collaboration invites surface as a floating card.

    /// Wire the change signal once.
    private void HookSpaceInviteCard()
    {
        // Each call adds another handler, so this must run only once.
        _model.SpaceInvites.CollectionChanged += (_, _) => UpdateSpaceInviteCard();
        UpdateSpaceInviteCard();
    }

    /// Invites awaiting an answer: those not snoozed.
    private IReadOnlyList<SharedSpaceInvite> WaitingInvites() =>
        _model.SpaceInvites
            .Where(invite => !_invitesSnoozed.Contains(invite.Id))
            .ToList();

    /// Reconcile the floating card host with the waiting queue: empty hides, otherwise show
    /// the oldest invite and the count of the others; a new card slides and fades in.
    void UpdateSpaceInviteCard()
    {
        var waiting = WaitingInvites();
        if (waiting.Count == 0) { HideSpaceInviteCard(); return; }
        // This is computed before the host is created, so the entrance animation plays only for a
        // newly created host. Later updates only swap the Child.
        var first = ReferenceEquals(_inviteCard, null);
        if (ReferenceEquals(_inviteCard, null)) _inviteCard = CreateInviteCardHost();
        // The count passed is the others, not the total. For example, with 3 waiting the oldest is
        // shown with a count of 2.
        _inviteCard.Child = InviteCardBody(waiting[0], waiting.Count - 1);
        if (!first) return;
        _inviteCard.Opacity = 0;
        var transform = new TranslateTransform(24, 0);
        _inviteCard.RenderTransform = transform;
        var ease = new System.Windows.Media.Animation.CubicEase
            { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        _inviteCard.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(
            0, 1, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease });
        transform.BeginAnimation(TranslateTransform.XProperty, new System.Windows.Media.Animation.DoubleAnimation(
            24, 0, TimeSpan.FromMilliseconds(240)) { EasingFunction = ease });
    }

    /// Card host aligned to the top-right corner, added to the overlay's grid.
    System.Windows.Controls.Border CreateInviteCardHost()
    {
        var card = new Border
        {
            Width = 380,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = new Thickness(0, 64, TranscriptTopPadding, 0),
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 14, HeaderChevronOpenWidth, 14),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 24, ShadowDepth = 6, Direction = 270,
                Opacity = 0.16, Color = System.Windows.Media.Colors.Black,
            },
        };
        card.SetResourceReference(Border.BackgroundProperty, "PanelBackground");
        card.SetResourceReference(Border.BorderBrushProperty, "Divider");
        AutomationProperties.SetName(card, "协作邀请");
        // Overlay's parent must be a Grid, or this cast throws.
        var host = (Grid)Overlay.Parent;
        Grid.SetRow(card, 0);
        Grid.SetRowSpan(card, 2);
        Grid.SetColumn(card, 0);
        // The card spans rows 0–1 and columns 0–2. Z-index 955 keeps it above the other children
        // of that grid.
        Grid.SetColumnSpan(card, 3);
        Panel.SetZIndex(card, 955);
        host.Children.Add(card);
        return card;
    }

    /// Fading removal; the host node lives one 140 ms fade longer, without hit testing.
    void HideSpaceInviteCard()
    {
        if (_inviteCard is not { } card) return;
        // The field is cleared before the fade starts. An update arriving during the fade then
        // builds a fresh host instead of reusing the one being removed.
        _inviteCard = null;
        // No From is given, so the fade starts from the current opacity, including partway through
        // the entrance animation.
        var fade = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(140));
        // The null-conditional covers a card whose parent is already gone when the fade completes.
        fade.Completed += (_, _) => ((Panel)card.Parent)?.Children.Remove(card);
        card.IsHitTestVisible = false;
        card.BeginAnimation(OpacityProperty, fade);
    }
}
