/*
 * Draws mention chips over the composer text, places the @ picker, routes composer keys, and
 * drives the footer, caption buttons and account menu of the main window. Each redraw measures
 * mention spans from the model against the composer's character rectangles, then paints tints on
 * one canvas and masks with icons on another. Caret, focus and key handlers keep the model's
 * mention state and the window's selected-span index in step, and request a redraw when that index
 * changes. Footer hover and the account menu's open state combine into one zone that decides three
 * animations. Version counters stop a finished animation from undoing a later change.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using EllaRa.App.ViewModels;
using EllaRa.Core.App;
using EllaRa.Core.Chat;
using EllaRa.Core.Protocol;
using EllaRa.Core.Ui;

namespace EllaRa.App.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// Clears both canvases before any early return, so stale chips vanish when the composer
        /// empties or the model is absent. It then rebuilds every chip from the model's current
        /// spans.
        /// </summary>
        private void RebuildChips()
        {
            MentionChips.Children.Clear();
            MentionLogos.Children.Clear();
            if (_model == null || Composer.Text.Length == 0) { return; }
            var spans = _model.DraftMentionSpans;
            // With no spans left, both the hover and the selection indexes reset, so a later span
            // that starts at the same index is not drawn as hovered or selected.
            if (spans.Count == 0) { _hoveredMentionStart = -1; _selectedMentionStart = -1; return; }
            // Drops a selection whose span no longer exists, for example after an edit shifted or
            // removed it.
            if (_selectedMentionStart >= 0 && !spans.Any(s => s.Start == _selectedMentionStart)) { _selectedMentionStart = -1; }
            var composerBg = TryFindResource("PanelBackground") as Brush ?? Brushes.White;
            var chipHover = TryFindResource("MentionChipHover") as Brush ?? Brushes.Transparent;
            var chipSelected = TryFindResource("MentionChipSelected") as Brush ?? Brushes.Transparent;
            foreach (var span in spans)
            {
                // Spans that cannot be measured, such as ones scrolled out of view, get no chip
                // and no icon.
                if (!TryMeasureMentionSpan(span, out var atRect, out var afterAtRect)) { continue; }
                var selected = _selectedMentionStart == span.Start;
                var hovered = !selected && _hoveredMentionStart == span.Start;
                // Selection takes precedence over hover. A null tint means the chip is drawn
                // without a background.
                var tint = selected ? chipSelected : hovered ? chipHover : (Brush?)null;
                var iconSize = 16.0;
                var afterAt = Composer.GetRectFromCharacterIndex(span.Start + 1);
                // A span at index 0 puts the icon 19 px left of the character after the @. Other
                // spans take the larger of two positions: 2.5 px left of the @, or 19 px left of
                // the next character. For example, with the @ at 100 and the next character at
                // 108, max(97.5, 89) gives 97.5.
                var iconLeft = span.Start == 0 && !afterAt.IsEmpty
                    ? afterAt.Left - iconSize - 3
                    : Math.Max(atRect.Left - 2.5, (afterAt.IsEmpty ? atRect.Left + 16 : afterAt.Left) - iconSize - 3);
                if (tint != null)
                {
                    // The tint wraps icon and label.
                    var tintLeft = Math.Min(atRect.Left - 3, iconLeft - 3.5);
                    // The tint ends 3.5 px past the measured end of the mention.
                    var tintRight = afterAtRect.Left + 3.5;
                    // Both sizes are clamped at 0, so an end rectangle left of the start yields an
                    // empty border rather than a negative width.
                    var tintRect = new Border { Width = Math.Max(0, tintRight - tintLeft), Height = Math.Max(0, atRect.Height), CornerRadius = new CornerRadius(6), Background = tint };
                    Canvas.SetLeft(tintRect, tintLeft);
                    Canvas.SetTop(tintRect, atRect.Top);
                    MentionChips.Children.Add(tintRect);
                }
                // Passes the rectangle of the character just after the @, not the measured span
                // end. The mask therefore covers only the @ glyph.
                AddMentionLogo(span, atRect, afterAt, iconLeft, iconSize, composerBg, tint);
            }
        }
        /// <summary>
        /// Covers the @ with a patch of the composer background, layered under the chip tint when
        /// one exists, then places the icon over it.
        /// </summary>
        private void AddMentionLogo(MentionSpan span, Rect atRect, Rect afterAtRect, double iconLeft, double iconSize, Brush composerBg, Brush? stateTint)
        {
            // Skips the mask and icon when the next character has no rectangle or is not to the
            // right of the @, as happens when it wraps to another line.
            if (afterAtRect.IsEmpty || afterAtRect.Left <= atRect.Left) { return; }
            // Centres the icon vertically. With a 20 px line and a 16 px icon, it sits 2 px below
            // the line top.
            var y = atRect.Top + (atRect.Height - iconSize) / 2;
            var baseLeft = atRect.Left - 0.5;
            // The mask runs from 0.5 px left of the @ to 0.5 px before the next character, with a
            // 1 px minimum. With the @ at 100 and the next character at 108, it starts at 99.5 and
            // is 8 px wide.
            var baseWidth = Math.Max(1, afterAtRect.Left - baseLeft - 0.5);
            var maskBase = new Border { Width = baseWidth, Height = atRect.Height, Background = composerBg };
            if (stateTint != null) { maskBase.Child = new Border { Background = stateTint }; }
            Canvas.SetLeft(maskBase, baseLeft);
            Canvas.SetTop(maskBase, atRect.Top);
            MentionLogos.Children.Add(maskBase);
            // If the span has no label, the text after the @ is used. For Start 4 and Length 6,
            // that is Substring(5, 5). The key is used instead when the composer text is shorter
            // than the span.
            var label = span.Label ?? (Composer.Text.Length >= span.Start + span.Length ? Composer.Text.Substring(span.Start + 1, span.Length - 1) : span.Key);
            var glyph = MentionIcons.Create(this, span.Kind, span.Key, label, span.Icon, iconSize);
            Canvas.SetLeft(glyph, iconLeft);
            Canvas.SetTop(glyph, y);
            MentionLogos.Children.Add(glyph);
        }
        private void PositionMentionPopup()
        {
            // Does nothing unless the picker is open and its anchor index lies within the text. An
            // empty character rectangle also leaves the popup where it is.
            if (_model == null || !_model.IsMentionOpen) { return; }
            var anchor = _model.MentionAnchorIndex;
            if (anchor < 0 || anchor > Composer.Text.Length) { return; }
            var rect = Composer.GetRectFromCharacterIndex(anchor);
            if (rect.IsEmpty) { return; }
            // Starts the popup 17 px left of the anchor character.
            var offset = rect.Left - 17;
            // The clamp applies only once the window is loaded and wider than 376 px. That is the
            // 360 px picker plus two 8 px margins.
            if (ActualWidth > 376 && IsLoaded)
            {
                // Keep the fixed-width picker inside the window.
                try
                {
                    var composerLeft = Composer.TranslatePoint(new Point(0, 0), this).X;
                    var minOffset = 8 - composerLeft;
                    // Raising the upper bound to at least the lower one keeps Math.Clamp from
                    // throwing when min exceeds max. For example, a window 800 px wide with the
                    // composer at x 200 gives a range from -192 to 232.
                    var maxOffset = Math.Max(minOffset, ActualWidth - 8 - 360 - composerLeft);
                    offset = Math.Clamp(offset, minOffset, maxOffset);
                }
                catch (InvalidOperationException) { }
            }
            // The popup ends up 10 px further left than the clamped offset and 2 px above the
            // anchor's top.
            MentionPopup.HorizontalOffset = offset - 10;
            MentionPopup.VerticalOffset = rect.Top - 6 + 4;
        }
        private void OnComposerCaretMoved(object sender, RoutedEventArgs e)
        {
            // The model is told the caret position first, so the popup is placed from the updated
            // mention state.
            _model!.SyncMention(Composer.SelectionStart);
            PositionMentionPopup();
            // Moving away from a selected span's end dismisses its selected state.
            if (_selectedMentionStart >= 0)
            {
                var span = _model.DraftMentionSpans.FirstOrDefault(s => s.Start == _selectedMentionStart);
                // The selected state survives only while the span still exists, no text is
                // selected, and the caret sits exactly at the span's end.
                if (span == null || Composer.SelectionLength > 0 || Composer.CaretIndex != span.Start + span.Length)
                {
                    _selectedMentionStart = -1;
                    // Asks for a chip redraw so the selected tint disappears.
                    QueueChips();
                }
            }
        }
        private void OnComposerLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Losing focus closes the picker and clears any selected chip.
            _model!.CloseMention();
            if (_selectedMentionStart >= 0) { _selectedMentionStart = -1; QueueChips(); }
        }
        private void OnMentionClicked(object sender, MouseButtonEventArgs e)
        {
            // Maps the clicked element up to its ListBoxItem. Only items bound to a MentionChoice
            // are applied, and the click is then marked handled.
            if (e.OriginalSource is DependencyObject d && ItemsControl.ContainerFromElement(MentionList, d) is ListBoxItem { DataContext: MentionChoice choice })
            {
                e.Handled = true;
                ApplyMention(choice);
            }
        }
        private void ApplyMention(MentionChoice choice)
        {
            // A null caret from the model means nothing was inserted, so focus and the caret stay
            // as they are.
            if (_model!.CommitMention(choice) is not { } caret) { return; }
            Composer.Focus();
            // Clamps the caret to the text length in case the returned index runs past it.
            Composer.CaretIndex = Math.Clamp(caret, 0, Composer.Text.Length);
        }
        /// <summary>
        /// 输入框的按键：@ 列表开着时 ↑/↓ 移动高亮、Enter/Tab 选中高亮那一行（不发送）；
        /// 否则列表行交给 ComposerLists：Shift+Enter 续写下一项、Tab/Shift+Tab 缩进、退格删记号、空格把 - 变成圆点。
        /// </summary>
        private void OnComposerKeyDown(object sender, KeyEventArgs e)
        {
            if (_model == null) { return; }
            var modifiers = Keyboard.Modifiers;
            // The picker takes the keys only when no modifier is held. Shift+Enter and similar
            // combinations fall through to list editing.
            if (_model.IsMentionOpen && modifiers == ModifierKeys.None)
            {
                if (e.Key is Key.Up or Key.Down)
                {
                    _model.MoveMentionSelection(e.Key == Key.Up ? -1 : 1);
                    e.Handled = true;
                    return;
                }
                // Enter or Tab with no highlighted choice falls through to the list handling
                // below.
                if (e.Key is Key.Enter or Key.Tab && _model.SelectedMention is { } choice)
                {
                    ApplyMention(choice);
                    e.Handled = true;
                    return;
                }
            }
            // Read-only text, or an active selection, leaves keys to the TextBox's default
            // behaviour.
            if (Composer.IsReadOnly || Composer.SelectionLength > 0) { return; }
            var edit = e.Key switch
            {
                Key.Enter when modifiers == ModifierKeys.Shift => ComposerLists.OnNewLine(Composer.Text, Composer.CaretIndex),
                Key.Tab when modifiers is ModifierKeys.None or ModifierKeys.Shift => ComposerLists.OnTab(Composer.Text, Composer.CaretIndex, modifiers == ModifierKeys.Shift),
                Key.Back when modifiers == ModifierKeys.None => ComposerLists.OnBackspace(Composer.Text, Composer.CaretIndex),
                Key.Space when modifiers == ModifierKeys.None => ComposerLists.OnSpace(Composer.Text, Composer.CaretIndex),
                _ => null,
            };
            // A null edit means the list helper had nothing to do, so the key is not handled here.
            if (edit is not { } change) { return; }
            // Replaces Length characters at Start by selecting them and assigning SelectedText. A
            // zero length makes this a plain insert at Start.
            Composer.Select(change.Start, change.Length);
            Composer.SelectedText = change.Text;
            Composer.CaretIndex = Math.Clamp(change.Caret, 0, Composer.Text.Length);
            e.Handled = true;
        }
        private void OnSidebarDragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
            => _model!.BeginSidebarDrag(Transcript?.ViewportWidth ?? double.NaN);
        private void OnSidebarDragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
            => _model!.SidebarDragBy(e.HorizontalChange);
        private void OnSidebarDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
            => _model!.EndSidebarDrag();

        private void OnUserMenu(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) { return; }
            // A new menu is built on each click and opens above the clicked button.
            var menu = new ContextMenu
            {
                PlacementTarget = button,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Top,
                HorizontalOffset = 0,
            };
            // The auto-prompt and idle-install flags read as true when no reader delegate is set.
            foreach (var item in UserMenuItems(_model!.UsageMenuRows, _model.ToolsEnabled, _model.UserName, _model.PendingUpdate, _model.UserIdentityDetail, ReadAutoPrompt?.Invoke() ?? true, ReadIdleInstall?.Invoke() ?? true, _model.ShowsSharedSpaces, _model.SpaceInvitesPending, _model.ComputerAuthStatus))
            {
                // Binds the action handlers on each top-level item and, recursively, on its
                // submenus.
                if (item is MenuItem actionItem) { BindUserMenuActions(actionItem, Run); }
                menu.Items.Add(item);
            }
            // Only a menu anchored on UserBar marks the account menu as open. Closing any menu
            // clears that flag.
            menu.Opened += (_, _) => SetAccountMenuOpen(ReferenceEquals(button, UserBar));
            menu.Closed += (_, _) => SetAccountMenuOpen(false);
            menu.IsOpen = true;
        }

        // An open account menu takes the zone over hover. The pill follows the zone alone.
        private FooterZone FooterEngaged => _accountMenuOpen ? FooterZone.Account : _footerHover;
        private void OnUserBarEnter(object sender, MouseEventArgs e) => HoverFooter(FooterZone.Account, true);
        private void OnUserBarLeave(object sender, MouseEventArgs e) => HoverFooter(FooterZone.Account, false);
        private void OnMarketPillEnter(object sender, MouseEventArgs e) => HoverFooter(FooterZone.Connect, true);
        private void OnMarketPillLeave(object sender, MouseEventArgs e) => HoverFooter(FooterZone.Connect, false);
        private void OnUpdateSlotEnter(object sender, MouseEventArgs e) => HoverFooter(FooterZone.Update, true);
        private void OnUpdateSlotLeave(object sender, MouseEventArgs e) => HoverFooter(FooterZone.Update, false);
        /// <summary>
        /// A leave event clears hover only if that zone still holds it, so entering a new zone
        /// before leaving the old one keeps the new zone. Every hover change animates.
        /// </summary>
        private void HoverFooter(FooterZone zone, bool on)
        {
            if (on) { _footerHover = zone; }
            else if (_footerHover == zone) { _footerHover = FooterZone.None; }
            ApplyFooterZone(true);
        }
        private void SetAccountMenuOpen(bool open)
        {
            _accountMenuOpen = open;
            // The pointer waiting on a closing menu's anchor keeps the reveal.
            if (!open && !UserBar.IsMouseOver && _footerHover == FooterZone.Account)
            {
                // The pointer has left the bar while the menu was open, so the stale account hover
                // is dropped.
                _footerHover = FooterZone.None;
            }
            ApplyFooterZone(true);
        }

        /// <summary>
        /// Settles the footer: the pill yields while the account or the update slot has the
        /// zone, #UserBar widens while the account has it, and #UpdateLabel reveals while the
        /// update slot has it.
        /// </summary>
        internal void SetFooterZone(FooterZone zone, bool animate)
        {
            // Overwrites hover directly. An open account menu still wins through FooterEngaged.
            _footerHover = zone;
            ApplyFooterZone(animate);
        }
        private void ApplyFooterZone(bool animate)
        {
            // Account expands the bar and collapses the pill. Update reveals the label and also
            // collapses the pill. Connect or None restores everything.
            var zone = FooterEngaged;
            SetAccountExpanded(zone == FooterZone.Account, animate);
            SetFooterYield(zone is FooterZone.Account || zone == FooterZone.Update, animate);
            SetUpdateReveal(zone == FooterZone.Update, animate);
        }

        /// <summary>What the expanded #UserBar's rest width settles at.</summary>
        private double AccountExpandedWidth()
        {
            // Subtracts 44 px for a visible update slot, 8 px of spacing and 36 px for the
            // collapsed pill. With a 300 px footer and the slot shown, that gives 212, and the
            // result is never below 36.
            var available = FooterBar.ActualWidth;
            if (UpdateSlot.Visibility == Visibility.Visible) { available -= 44; }
            return Math.Max(36, available - 8 - 36);
        }

        private void SetAccountExpanded(bool expand, bool animate)
        {
            // Repeated calls in the same state return at once, so a running animation is not
            // restarted.
            if (expand == _accountExpanded) { return; }
            _accountExpanded = expand;
            // Bumping the counter marks any earlier animation's completion handler as stale.
            var version = ++_accountVersion;
            var duration = TimeSpan.FromMilliseconds(animate ? 200 : 0);
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            // An unset width is NaN, and that case starts from the 36 px collapsed width.
            var from = double.IsFinite(UserBar.Width) ? UserBar.Width : 36;
            var to = expand ? AccountExpandedWidth() : 36;
            // Reading Width while animated returns the current animated value. Removing the clock
            // and pinning that value lets the new animation start from wherever the bar was.
            UserBar.BeginAnimation(WidthProperty, null);
            UserBar.Width = from;
            var anim = new DoubleAnimation(from, to, duration) { EasingFunction = ease };
            anim.Completed += (_, _) =>
            {
                // A newer expand or resize supersedes this settle.
                if (version != _accountVersion) { return; }
                UserBar.BeginAnimation(WidthProperty, null);
                // Once the animation finishes, its clock is removed and a plain width is written
                // again. The expanded width is recomputed at that moment, so a footer resize
                // during the animation is reflected.
                UserBar.Width = _accountExpanded ? AccountExpandedWidth() : 36;
            };
            UserBar.BeginAnimation(WidthProperty, anim);
            // The name text is looked up inside the button's template and fades in or out
            // alongside the width change.
            if (UserBar.Template?.FindName("UserBarName", UserBar) is TextBlock name)
            {
                name.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(expand ? 1 : 0, duration) { EasingFunction = ease });
            }
        }

        /// <summary>The expanded width settles to its rest width when the bar resizes.</summary>
        private void OnFooterBarSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // Nothing to settle while collapsed, or when the footer has no width.
            if (!_accountExpanded || e.NewSize.Width <= 0) { return; }
            // Invalidates a running expand animation, so its completion cannot overwrite the width
            // set here.
            _accountVersion++;
            UserBar.BeginAnimation(WidthProperty, null);
            UserBar.Width = AccountExpandedWidth();
            if (UserBar.Template?.FindName("UserBarName", UserBar) is TextBlock name)
            {
                // Stops the fade and shows the name fully, since the bar is now at rest width.
                name.BeginAnimation(OpacityProperty, null);
                name.Opacity = 1;
            }
        }

        private void SetUpdateReveal(bool reveal, bool animate)
        {
            // Unlike the other footer setters, this has no early return. Each call restarts all
            // four animations from their current values.
            var duration = TimeSpan.FromMilliseconds(animate ? 200 : 0);
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            // Caps the revealed update label at 64 px wide.
            const double cap = 64;
            UpdateLabel.BeginAnimation(MaxWidthProperty,
                new DoubleAnimation(FiniteFrom(UpdateLabel), reveal ? cap : 0, duration) { EasingFunction = ease });
            UpdateLabel.BeginAnimation(OpacityProperty,
                new DoubleAnimation(reveal ? 1 : 0, duration) { EasingFunction = ease });
            UpdateLabel.BeginAnimation(MarginProperty,
                new ThicknessAnimation(reveal ? new Thickness(6, 0, 3, 0) : new Thickness(0), duration) { EasingFunction = ease });
            UpdateButton.BeginAnimation(Control.PaddingProperty,
                new ThicknessAnimation(reveal ? new Thickness(10, 0, HeaderChevronOpenWidth, 0) : new Thickness(9, 0, 9, 0), duration) { EasingFunction = ease });
        }

        /// <summary>
        /// Collapses #MarketPill or restores it.
        /// </summary>
        internal void SetFooterYield(bool yield, bool animate)
        {
            // A repeated request for the current state returns before any animation starts.
            var duration = TimeSpan.FromMilliseconds(animate ? 200 : 0);
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            if (yield == _footerYielded) { return; }
            _footerYielded = yield;
            var version = ++_footerYieldVersion;
            // The current width is the animation start even while Width is unset.
            var fromWidth = double.IsFinite(MarketPill.Width) ? MarketPill.Width : MarketPill.ActualWidth;
            var fromLabel = FiniteFrom(MarketPillLabel);
            if (yield)
            {
                // While stretched, the pill's actual widths are recorded so a later restore can
                // animate back to them.
                if (MarketPill.HorizontalAlignment == System.Windows.HorizontalAlignment.Stretch)
                {
                    if (MarketPill.ActualWidth > 0) { _pillFullWidth = MarketPill.ActualWidth; }
                    if (MarketPillLabel.ActualWidth > 0) { _pillLabelFullWidth = MarketPillLabel.ActualWidth; }
                }
                // Switching to left alignment lets an explicit width shrink the pill. Under
                // Stretch, the width would follow the footer.
                MarketPill.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                MarketPill.BeginAnimation(WidthProperty, null);
                MarketPill.Width = fromWidth;
                // Collapses the pill to 36 px, removes its padding, and fades its label to zero
                // width.
                MarketPill.BeginAnimation(WidthProperty, new DoubleAnimation(fromWidth, 36, duration) { EasingFunction = ease });
                MarketPill.BeginAnimation(Control.PaddingProperty, new ThicknessAnimation(new Thickness(0), duration) { EasingFunction = ease });
                MarketPillLabel.BeginAnimation(MaxWidthProperty, null);
                MarketPillLabel.MaxWidth = fromLabel;
                MarketPillLabel.BeginAnimation(MaxWidthProperty, new DoubleAnimation(fromLabel, 0, duration) { EasingFunction = ease });
                MarketPillLabel.BeginAnimation(OpacityProperty, new DoubleAnimation(0, duration) { EasingFunction = ease });
                return;
            }
            // Restores to the recorded stretched width, or to 36 px if none was recorded.
            var restoreWidth = _pillFullWidth > 0 ? _pillFullWidth : 36;
            var settle = new DoubleAnimation(fromWidth, restoreWidth, duration) { EasingFunction = ease };
            settle.Completed += (_, _) =>
            {
                // Skips the hand-back if the pill was yielded again or a newer request replaced
                // this one.
                if (version != _footerYieldVersion || _footerYielded) { return; }
                // Hand local Width and MaxWidth back to their neutral values once the
                // clocks end; the stretch then follows the latest ActualWidth again.
                MarketPill.BeginAnimation(WidthProperty, null);
                MarketPill.Width = double.NaN;
                MarketPill.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                MarketPillLabel.BeginAnimation(MaxWidthProperty, null);
                MarketPillLabel.MaxWidth = double.PositiveInfinity;
            };
            MarketPill.BeginAnimation(WidthProperty, settle);
            MarketPill.BeginAnimation(Control.PaddingProperty, new ThicknessAnimation(new Thickness(15, 0, 15, 0), duration) { EasingFunction = ease });
            // Grows the label back to its recorded width. If none was recorded it stays at 0 until
            // the completion handler lifts MaxWidth.
            MarketPillLabel.BeginAnimation(MaxWidthProperty, new DoubleAnimation(FiniteFrom(MarketPillLabel), _pillLabelFullWidth > 0 ? _pillLabelFullWidth : 0, duration) { EasingFunction = ease });
            MarketPillLabel.BeginAnimation(OpacityProperty, new DoubleAnimation(1, duration) { EasingFunction = ease });
        }

        /// <summary>
        /// MaxWidth defaults to infinity, so an untouched element starts its animation from its
        /// actual width.
        /// </summary>
        private static double FiniteFrom(FrameworkElement element) =>
            double.IsFinite(element.MaxWidth) ? element.MaxWidth : element.ActualWidth;

        private void OnCaptionMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        private void OnCaptionMaximize(object sender, RoutedEventArgs e) =>
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        private void OnCaptionClose(object sender, RoutedEventArgs e) => Close();

        private void SyncMaximizeGlyph()
        {
            var maximized = WindowState == WindowState.Maximized;
            // The button's Tag carries the glyph resource, and its tooltip switches to match the
            // window state.
            MaximizeButton.Tag = TryFindResource(maximized ? "RestoreGlyph" : "MaximizeGlyph");
            MaximizeButton.ToolTip = maximized ? "向下还原" : "最大化";
        }

        private async Task ConfirmDeleteAccount()
        {
            // Without a deletion delegate the dialog is never shown.
            if (DeleteAccount == null) { return; }
            var dialog = new AccountDeletionWindow(DeleteAccount) { Owner = this };
            // Cancelling closes the dialog without raising AccountDeleted.
            if (dialog.ShowDialog() is not true) { return; }
            // Only a confirmed dialog reports its completion message.
            AccountDeleted?.Invoke(dialog.DoneMessage);
        }

        internal static void BindUserMenuActions(MenuItem item, Action<UserMenuAction, MenuItem> run)
        {
            if (item.Tag is UserMenuAction action)
            {
                // The routed click climbs a chain of MenuItems ending at the hosting
                // ContextMenu; only the item itself should run its action.
                item.Click += (_, e) =>
                {
                    if (!ReferenceEquals(e.Source, item)) { return; }
                    e.Handled = true;
                    run(action, item);
                };
            }
            // Recurses into submenus. Children are bound even when their parent item has no action
            // tag.
            foreach (var child in item.Items.OfType<MenuItem>())
            {
                BindUserMenuActions(child, run);
            }
        }

        private void Run(UserMenuAction action, MenuItem item)
        {
            // Each action maps to a model command, a dialog or a helper. Async ones are started
            // without awaiting, so the click handler returns at once.
            switch (action)
            {
                case UserMenuAction.Usage: _model!.SettingsCommand.Execute("usage"); break;
                case UserMenuAction.CheckUpdate: _model!.RequestUpdateCheck(); break;
                case UserMenuAction.DeleteAccount: _ = ConfirmDeleteAccount(); break;
                case UserMenuAction.LocalTools: _model!.SettingsCommand.Execute("thispc"); break;
                case UserMenuAction.Devices: OpenDevices(); break;
                case UserMenuAction.InstallUpdate: _model!.InstallUpdateCommand.Execute(null); break;
                case UserMenuAction.Market: _model!.CapabilityMarketCommand.Execute(null); break;
                case UserMenuAction.Exchange: _model!.ExchangeLogCommand.Execute(null); break;
                case UserMenuAction.SharedSpaces: _model!.OpenSharedSpacesCommand.Execute(null); break;
                case UserMenuAction.Platform: _ = OpenPlatformAsync(); break;
                case UserMenuAction.Settings: _model!.SettingsCommand.Execute(null); break;
                case UserMenuAction.About: _ = ShowDialogPanelAsync(new AboutWindow()); break;
                case UserMenuAction.Help: AboutWindow.OpenHelpCenter(); break;
                case UserMenuAction.UsageHelp:
                    // The heading reads "Usage help", and the body comes from SettingsCopy.
                    MessageDialog.Notify(this, "使用帮助", SettingsCopy.UsageHelp);
                    break;
                case UserMenuAction.Privacy:
                    // Shows a fixed notice in Chinese explaining how local credentials, caches,
                    // drafts, notifications and files are handled.
                    MessageDialog.Notify(this, "隐私与本机数据", "登录凭据用 Windows 数据保护（DPAPI）按当前 Windows 账号加密保存在本机。对话缓存按账号加密隔离，草稿按账号隔离。退出后清除登录凭据与当前界面数据，不删除云端历史。\n\n通知可以在「设置 › 通知」里关掉消息内容，只显示助手名称和通用新消息提示。文件只在你选择后读取和上传。");
                    break;
                case UserMenuAction.Feedback:
                    // Copies a feedback template that includes the app version, then tells the
                    // user it is on the clipboard.
                    MessageItem.CopyToClipboard(SettingsCopy.FeedbackTemplate(AppIdentity.Version));
                    MessageDialog.Notify(this, "反馈模板已复制", "已带上版本号。粘贴到发给管理员或支持同事的消息里，补上问题描述就可以发送。");
                    break;
                case UserMenuAction.Notifications:
                    _model!.SettingsCommand.Execute("notifications");
                    break;
                case UserMenuAction.Logs:
                    AboutWindow.RevealInExplorer(Services.DiagnosticLog.Path);
                    break;
                // Reuses the sign-out click handler, passing the menu item as sender.
                case UserMenuAction.SignOut: OnSignOut(item, new RoutedEventArgs()); break;
                case UserMenuAction.ChangePassword: OpenChangePassword(); break;
            }
        }
    }
}
