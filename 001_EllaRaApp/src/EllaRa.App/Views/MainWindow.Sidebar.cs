using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using EllaRa.App.ViewModels;
using EllaRa.Core.App;
using EllaRa.Core.Protocol;
using EllaRa.Core.Ui;
using EllaRa.Platform.Windows;
using Microsoft.Web.WebView2.Core;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfPoint = System.Windows.Point;

namespace EllaRa.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The card body is rebuilt from _groupInviteBusy and _groupInviteError on each update. more is
    /// the number of further pending invites, and 0 or less hides that line.
    /// </summary>
    private UIElement GroupInviteBody(GroupInvite invite, int more)
    {
        var body = new StackPanel();
        var row = new DockPanel();
        var warning = new Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(15),
            Margin = new Thickness(0, 0, HeaderChevronOpenWidth, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Background = Tinted("Warning", 0.16),
            Child = new TextBlock
            {
                Text = "\uE716",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 15,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)FindResource("Warning"),
            },
        };
        DockPanel.SetDock(warning, Dock.Left);
        row.Children.Add(warning);

        var text = new StackPanel();
        text.Children.Add(Words(invite.Sentence, 13, "PrimaryText", FontWeights.SemiBold));
        var hint = Words("加入后可使用该助手的全部能力", HeaderChevronOpenWidth, "SecondaryText");
        hint.Margin = new Thickness(0, 4, 0, 0);
        text.Children.Add(hint);
        if (more > 0)
        {
            var remaining = Words($"还有 {more} 条等你确认", HeaderChevronOpenWidth, "Warning");
            remaining.Margin = new Thickness(0, 4, 0, 0);
            text.Children.Add(remaining);
        }
        if (!string.IsNullOrEmpty(_groupInviteError))
        {
            var failure = Words("没办成：" + _groupInviteError, HeaderChevronOpenWidth, "Danger");
            failure.Margin = new Thickness(0, 6, 0, 0);
            text.Children.Add(failure);
        }
        row.Children.Add(text);
        body.Children.Add(row);

        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, HeaderChevronOpenWidth, 0, 0),
        };
        // While a decision is pending, both buttons are disabled, which blocks a second decision
        // on the same invite.
        var decline = new Button
        {
            Style = (Style)FindResource("OutlineButton"),
            Content = "拒绝",
            IsEnabled = !_groupInviteBusy,
            MinWidth = 64,
        };
        var accept = new Button
        {
            Style = (Style)FindResource("PrimaryPillButton"),
            Content = _groupInviteBusy ? "处理中…" : "同意",
            IsEnabled = !_groupInviteBusy,
            MinWidth = 72,
            Margin = new Thickness(8, 0, 0, 0),
        };
        decline.Click += (_, _) => _ = DecideGroupInviteAsync(invite, false);
        accept.Click += (_, _) => _ = DecideGroupInviteAsync(invite, true);
        actions.Children.Add(decline);
        actions.Children.Add(accept);
        body.Children.Add(actions);
        return body;
    }

    private async System.Threading.Tasks.Task DecideGroupInviteAsync(GroupInvite invite, bool accept)
    {
        // This guard stops re-entry from a repeated click while the previous response is still
        // awaited.
        if (_groupInviteBusy) return;
        _groupInviteBusy = true;
        _groupInviteError = null;
        // The card is redrawn before awaiting, so the buttons disable and show the pending label
        // at once.
        UpdateGroupInviteCard();
        var done = await _model.RespondGroupInviteAsync(invite, accept);
        _groupInviteBusy = false;
        // Success records the group as decided. Failure leaves an error that the next render shows
        // under the invite.
        if (done) _groupInviteDone.Add(invite.GroupId); else _groupInviteError = "没连上，稍后再试";
        UpdateGroupInviteCard();
    }

    private void HookPeerPickerDismiss()
    {
        PreviewKeyDown += (_, e) =>
        {
            // Escape is consumed only when a picker actually closed. Otherwise it continues to its
            // usual handlers.
            if (e.Key == Key.Escape && _model.ClosePeerPickers()) e.Handled = true;
        };
        PreviewMouseDown += OnPeerPickerPreviewMouseDown;
        PreviewMouseWheel += (_, e) =>
        {
            // A wheel event inside another PresentationSource, such as a popup surface, keeps
            // pickers open. Anything else, including a non-element source, closes them.
            if (e.OriginalSource is not DependencyObject scroller || !IsInsideOtherSource(scroller)) _model.ClosePeerPickers();
        };
        Deactivated += (_, _) => _model.ClosePeerPickers();
        LocationChanged += (_, _) => _model.ClosePeerPickers();
        SizeChanged += (_, _) => _model.ClosePeerPickers();
    }

    private void OnPeerPickerPreviewMouseDown(object? sender, MouseButtonEventArgs e)
    {
        var open = _model.OpenPeerPickerRow;
        if (open is null) return;
        // Presses inside another presentation source are left alone, so the picker's own surface
        // stays usable.
        if (e.OriginalSource is DependencyObject hit && IsInsideOtherSource(hit)) return;
        _model.ClosePeerPickers();
        // A press on the relay card that owns the open picker is swallowed after closing.
        // Otherwise the same press would reach the card and open it again.
        if (e.OriginalSource is DependencyObject opener && IsOnRelayCardOf(opener, open)) e.Handled = true;
    }

    private bool IsInsideOtherSource(DependencyObject hit)
    {
        var visual = NearestVisual(hit);
        if (visual is null) return false;
        var source = PresentationSource.FromDependencyObject(visual);
        return source is not null && !ReferenceEquals(source, PresentationSource.FromVisual(this));
    }

    private static bool IsOnRelayCardOf(DependencyObject hit, MessageItem open)
    {
        for (var node = NearestVisual(hit); node is not null; node = VisualTreeHelper.GetParent(node))
        {
            // The nearest ancestor named RelayCard decides the result. The walk stops there even
            // when it belongs to another message.
            if (node is FrameworkElement element && element.Name == "RelayCard") return ReferenceEquals(element.DataContext, open);
        }
        return false;
    }

    private static DependencyObject? NearestVisual(DependencyObject node)
    {
        // Text elements such as a Run are not visuals; walk the logical tree
        // up to the nearest element that has a place in the visual tree.
        while (node is not null && node is not Visual && node is not System.Windows.Media.Media3D.Visual3D)
            node = LogicalTreeHelper.GetParent(node);
        return node;
    }

    private void StartReadViewportObservation()
    {
        // The 200 ms background poll catches scrolling and layout drift. The event hooks below
        // report activation and visibility changes without waiting for a tick.
        _readViewportTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(200),
        };
        _readViewportTimer.Tick += (_, _) => ObserveReadViewport();
        IsVisibleChanged += (_, _) => ObserveReadViewport();
        StateChanged += (_, _) => ObserveReadViewport();
        Activated += (_, _) => ObserveReadViewport();
        Deactivated += (_, _) => ObserveReadViewport();
        // The timer is stopped on close, so no tick reaches the model after the window is gone.
        Closed += (_, _) => _readViewportTimer.Stop();
        // Switching to or from the archive or exchange view swaps the
        // transcript without a geometry or scroll change; observe at once
        // rather than waiting for the next tick.
        _model.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(MainViewModel.IsViewingArchive) or nameof(MainViewModel.IsViewingExchange))
            {
                ObserveReadViewport();
            }
        };
        _readViewportTimer.Start();
    }

    private void ObserveReadViewport()
    {
        // A window that is hidden, inactive or minimized reports no target, so nothing counts as
        // seen there.
        var visible = IsVisible && IsActive && WindowState != WindowState.Minimized;
        if (!visible)
        {
            _model.ObserveReadViewport(null, false, false);
            return;
        }

        var target = _model.VisibleReadTarget();
        var bottom = false;
        // Being within 2 DIP of the scroll end still counts as scrolled to the bottom.
        if (target is not null && Transcript is { } scroller && scroller.ScrollableHeight - scroller.VerticalOffset <= 2)
        {
            var row = TranscriptRow.LastWithMessage(_model.Rows, target.Latest.Id);
            if (row is not null
                && TranscriptList.ItemContainerGenerator.ContainerFromItem(row) is FrameworkElement anchor
                && anchor.IsVisible
                && anchor.IsArrangeValid
                && anchor.ActualHeight > 0
                && FindDescendant<ScrollContentPresenter>(scroller) is { } presenter
                && presenter.ActualHeight > 0)
            {
                var rect = anchor.TransformToAncestor(presenter)
                    .TransformBounds(new Rect(0, 0, anchor.ActualWidth, anchor.ActualHeight));
                // The anchor row must overlap the viewport and end no more than 2 DIP past it.
                // With a 500 DIP viewport, a bottom of 501 counts and 503 does not.
                bottom = rect.Bottom > 0
                    && rect.Top < presenter.ActualHeight
                    && rect.Bottom <= presenter.ActualHeight + 2;
            }
        }
        _model.ObserveReadViewport(target, visible, bottom);
    }

    private void OnConversationMouseDown(object sender, MouseButtonEventArgs e)
    {
        // The previous candidate is cleared first, so an ignored press never inherits a stale drag
        // row.
        _conversationDragCandidate = null;
        // Rows cannot be dragged while a search query is active.
        if (sender is not ListBox list || _model.HasQuery) return;
        // A button inside a row keeps its own press; a drag must not steal it.
        for (DependencyObject? node = e.OriginalSource as DependencyObject; node is not null && node is not ListBoxItem;
            node = node is Visual || node is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node))
        {
            if (node is ButtonBase) return;
        }
        _conversationMouseDown = e.GetPosition(list);
        _conversationDragCandidate = (ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject)
            as ListBoxItem)?.DataContext as ConversationRow;
        // Handling the press keeps the ListBox from selecting on mouse down. Selection happens on
        // release instead, when no drag started.
        e.Handled = _conversationDragCandidate is not null;
    }

    private void OnConversationRightMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ListBox list
            || ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) is not ListBoxItem)
        {
            return;
        }
        // A right press on a row is consumed here. Presses outside any row pass through.
        e.Handled = true;
    }

    private void OnConversationKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && CancelConversationDrag())
        {
            e.Handled = true;
            return;
        }
        if ((e.Key == Key.Up || e.Key == Key.Down)
            && Keyboard.Modifiers == ModifierKeys.None
            && sender is ListBox)
        {
            // Arrow keys walk pinned rows followed by unpinned rows, so the selection can cross
            // between lists.
            MoveConversationSelection(e.Key == Key.Down ? 1 : -1);
            e.Handled = true;
        }
    }

    private void MoveConversationSelection(int step)
    {
        var displayed = PinnedConversationRows().Concat(UnpinnedConversationRows()).ToList();
        var key = SidebarOrder.Neighbor(_model.SelectedConversation?.Id, displayed.Select(row => row.Id).ToList(), step);
        if (key is null || displayed.FirstOrDefault(row => string.Equals(row.Id, key, StringComparison.Ordinal)) is not { } target) return;

        _model.SelectedConversation = target;
        // Focus is deferred until the lists have reacted to the new selection and can produce the
        // row's container.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => FocusConversationRow(target));
    }

    private IEnumerable<ConversationRow> PinnedConversationRows()
    {
        return _model.PinnedConversations.OfType<ConversationRow>();
    }

    private IEnumerable<ConversationRow> UnpinnedConversationRows()
    {
        return _model.UnpinnedConversations.OfType<ConversationRow>();
    }

    private void FocusConversationRow(ConversationRow row)
    {
        foreach (var list in new[] { PinList, AgentList, RailPinList, RailList })
        {
            // Only the first visible list holding the row receives focus.
            if (!list.IsVisible || !list.Items.Contains(row)) continue;
            list.ScrollIntoView(row);
            // Layout is forced so a virtualized container exists right after scrolling.
            list.UpdateLayout();
            if (list.ItemContainerGenerator.ContainerFromItem(row) is ListBoxItem container)
            {
                container.Focus();
            }
            else
            {
                // When no container could be produced, the list itself takes focus as a fallback.
                list.Focus();
            }
            return;
        }
    }

    private void OnConversationMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_draggingConversation is not null)
        {
            // The release point is applied as a final move so the drop uses where the pointer
            // actually ended.
            if (_dragList is not null) UpdateConversationDrag(_dragList, e);
            EndConversationDrag(commit: true);
            e.Handled = true;
            return;
        }
        var row = _conversationDragCandidate;
        _conversationDragCandidate = null;
        // A click selects only when released over the same row that was pressed.
        if (sender is ListBox list
            && row is not null
            && ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) is ListBoxItem container
            && ReferenceEquals(container.DataContext, row))
        {
            _model.SelectedConversation = row;
            container.Focus();
            e.Handled = true;
        }
    }

    private void OnConversationSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes during a drag come from rows moving under the pointer and must not
        // re-select.
        if (_draggingConversation is not null) return;
        if (sender is ListBox list && list.SelectedItem is ConversationRow row)
        {
            _model.SelectedConversation = row;
        }
    }

    private void SyncSidebarSelection()
    {
        var selected = _model.SelectedConversation;
        foreach (var list in new[] { PinList, AgentList, RailPinList, RailList })
        {
            // At most the list that actually holds the selected conversation keeps a selection.
            // Every other list is cleared.
            if (list.SelectedItem is not null
                && (selected is null || !list.Items.Contains(selected)))
            {
                list.UnselectAll();
            }
            if (selected is not null && list.SelectedItem is null && list.Items.Contains(selected))
            {
                // SetCurrentValue changes the selection without replacing any binding on
                // SelectedItem.
                list.SetCurrentValue(Selector.SelectedItemProperty, selected);
            }
        }
    }

    private void OnConversationMouseMove(object sender, MouseEventArgs e)
    {
        if (sender is not ListBox list) return;
        if (_draggingConversation is not null)
        {
            // If the button was released without a mouse-up arriving here, the drag is cancelled
            // rather than committed.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                EndConversationDrag(commit: false);
                return;
            }
            UpdateConversationDrag(list, e);
            e.Handled = true;
            return;
        }
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _conversationDragCandidate = null;
            return;
        }
        // Once search starts, a pending candidate can no longer turn into a drag.
        if (_conversationDragCandidate is not { } row || _model.HasQuery) return;
        var delta = e.GetPosition(list) - _conversationMouseDown;
        if (!SidebarSortable.Activated(delta.X, delta.Y)) return;
        StartConversationDrag(list, row);
        e.Handled = true;
        // Starting can still fail, for example when capture is refused, so the first update runs
        // only if a drag is live.
        if (_draggingConversation is not null) UpdateConversationDrag(list, e);
    }

    private void StartConversationDrag(ListBox list, ConversationRow row)
    {
        if (list.ItemContainerGenerator.ContainerFromItem(row) is not ListBoxItem container) return;
        _conversationDragCandidate = null;
        var ids = RowIds(list);
        _sourceIndex = Array.IndexOf(ids, row.Id);
        // A row missing from the list's ids aborts before any drag state is set.
        if (_sourceIndex < 0) return;
        _draggingConversation = row.Id;
        _dragList = list;
        _dragItem = container;
        _sourcePinned = IsPinList(list);
        _destPinned = _sourcePinned;
        _destIds = ids;
        _dropSlot = _sourceIndex;
        _shiftDest = _sourceIndex;
        _shiftPinned = _sourcePinned;
        _restClosed = _pinClosed = false;
        // The grab point in the host frame.
        var host = SidebarDragHost;
        // The grab offset keeps the ghost at the same spot relative to the pointer as where the
        // row was grabbed.
        _grabOffsetX = list.TranslatePoint(_conversationMouseDown, host).X - SidebarSortableChrome.LayoutLeft(container, host);
        _grabOffsetY = list.TranslatePoint(_conversationMouseDown, host).Y - SidebarSortableChrome.LayoutTop(container, host);
        Mouse.OverrideCursor = Cursors.SizeAll;
        // The lost-capture handler is attached before capturing. A failed capture then goes
        // through EndConversationDrag, which detaches it.
        list.LostMouseCapture += OnConversationLostCapture;
        if (!list.CaptureMouse()) { EndConversationDrag(commit: false); return; }
        OpenClip(list);
        ShowPinHint(on: true);
        SidebarSortableChrome.Pickup(host, container);
        StartEdgeTimer(list);
    }
    private void UpdateConversationDrag(ListBox list, MouseEventArgs e)
    {
        // If the dragged conversation disappears from the model mid-drag, further pointer moves
        // are ignored.
        if (_dragItem is null || _draggingConversation is null
            || _model.Conversations.FirstOrDefault(row => row.Id == _draggingConversation) is null) return;
        var pin = PinListOf(list);
        var rest = RestListOf(list);
        var hint = HintOf(list);
        var overPin = StickOverPinZone(pin, hint, rest, e);
        // Hit-testing and ordering stay in the list's own coordinates; the
        // ghost is the only thing drawn in the host's frame.
        var over = overPin ? pin : rest;
        var pointer = e.GetPosition(over);
        // Edge scrolling always measures against the resting list, even while the pointer is over
        // the pin zone.
        EdgeScroll(rest, e.GetPosition(rest).Y);
        var host = SidebarDragHost;
        var at = e.GetPosition(host);
        SidebarSortableChrome.FollowGhost(at.X - _grabOffsetX, at.Y - _grabOffsetY);

        _destPinned = overPin;
        if (overPin)
        {
            var tiles = RowItems(pin);
            _destIds = RowIds(pin);
            if (_sourcePinned)
            {
                // Within the pin the slot is the tile under the pointer; the
                // others make way for it.
                var layout = TileLayout(tiles, pin);
                _dropSlot = SidebarSortable.DestinationIndexTiles(layout.Select(r => (r.Left, r.Top, r.Width, r.Height)).ToList(), pointer.X, pointer.Y);
                ShiftPinTiles(pin, tiles, layout, _dropSlot);
                Relax(rest, null);
                _pinClosed = false;
            }
            else
            {
                // Entering the pin parks the slot at the front.
                var rects = TileLayout(tiles, pin);
                _dropSlot = 0;
                ShiftPinTiles(pin, tiles, rects, 0);
                _pinClosed = false;
                CloseRestGap(rest);
            }
            return;
        }

        var sections = RowItems(rest);
        _destIds = RowIds(rest);
        _restClosed = false;
        if (!_sourcePinned)
        {
            // An unpinned row moving within its own list keeps its source slot and resets all
            // shifted rows. Its order is not recomputed by pointer position in this branch.
            _dropSlot = _sourceIndex;
            _shiftPinned = false;
            _shiftDest = -1;
            Relax(rest, _dragItem);
            Relax(pin, _dragItem);
            return;
        }
        // Leaving the pin closes it up; the boundary rule places the slot
        // among the resting items.
        var intervals = sections
            .Select(item => (top: SidebarSortableChrome.LayoutTop(item, rest), height: SidebarSortableChrome.Stride(item)))
            .ToArray();
        _dropSlot = SidebarSortable.DestinationSlot(intervals, pointer.Y);
        Relax(rest, null);
        ClosePinGap(pin);
    }

    internal bool CancelConversationDrag()
    {
        if (_draggingConversation is null) return false;
        EndConversationDrag(commit: false);
        return true;
    }

    private void EndConversationDrag(bool commit)
    {
        // _dragEnding blocks re-entry while the drag is torn down, including from a capture loss.
        if (_dragEnding || _dragList is null || _draggingConversation is null) return;
        _dragEnding = true;
        var list = _dragList;
        var id = _draggingConversation;
        var slot = _dropSlot;
        var ids = _destIds;
        var destPinned = _destPinned;
        var source = _dragItem!;
        var pin = PinListOf(list);
        var rest = RestListOf(list);
        var home = SourceHomeRect();
        var hint = HintOf(list);

        // Resolved while the drag state is still intact.
        var drop = SidebarSortDrop.None;
        if (commit && slot >= 0 && ids is not null)
        {
            // Inside one list the slot is where the row lands; ResolveDrop's
            // slot sits before a row, so a move down is one further.
            drop = destPinned == _sourcePinned
                ? SidebarSortable.ResolveDrop(ids, id, slot > _sourceIndex ? slot + 1 : slot, destPinned)
                : SidebarSortable.ResolvePinDrop(ids, id, slot, destPinned, _sourcePinned);
        }
        // A drop that changes nothing flies the ghost back to the row's original place.
        var target = drop.Noop ? home : DestRect(destPinned, slot, pin, rest, hint);
        StopEdgeTimer();
        ShowPinHint(on: false);
        CloseClip(list);
        Mouse.OverrideCursor = null;
        list.LostMouseCapture -= OnConversationLostCapture;
        // Capture is released only after the handler is detached, so the release cannot end the
        // drag a second time.
        if (list.IsMouseCaptured) list.ReleaseMouseCapture();
        _dragList = null;
        _dragItem = null;
        _draggingConversation = null;
        _destIds = null;
        _dropSlot = -1;
        _shiftDest = -1;
        _conversationDragCandidate = null;
        // Without a ghost or a destination rectangle, the drop settles at once with no flight.
        if (SidebarSortableChrome.HasGhost && !target.IsEmpty)
        {
            SidebarSortableChrome.FlyGhost(target, () => SettleConversationDrag(list, id, source, drop));
            return;
        }
        SettleConversationDrag(list, id, source, drop);
    }

    private void SwallowBringIntoView(object? sender, System.Windows.RequestBringIntoViewEventArgs e)
    {
        // Marks the request handled so no enclosing scroller scrolls to it.
        e.Handled = true;
    }

    private void OnConversationLostCapture(object? sender, MouseEventArgs e)
    {
        // Losing capture for any reason other than this class ending the drag cancels it without
        // committing.
        if (!_dragEnding && _draggingConversation is not null) EndConversationDrag(commit: false);
    }
}
