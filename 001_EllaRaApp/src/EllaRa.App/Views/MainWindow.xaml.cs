using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WpfDataObject = System.Windows.DataObject;
using EllaRa.App.Services;
using EllaRa.App.ViewModels;
using EllaRa.Core.Capabilities;
using EllaRa.Core.Chat;
using EllaRa.Core.Protocol;
using EllaRa.Core.Workspace;
using CoreSidebarOrder = EllaRa.Core.App.SidebarOrder;

namespace EllaRa.App.Views;

public partial class MainWindow : Window
{
    private readonly HashSet<string> _groupInviteDone = [];

    /// ConvOrder index reserved for the dragged tile during a move (-1 = off).
    private int _dropSlot = -1;
    private int _shiftDest = -1;
    private readonly HashSet<long> _invitesSnoozed = [];

    public MainWindow(MainViewModel model, Appearance? appearance = null)
    {
        InitializeComponent();
        // Persisted avatars arrive after the first paint; the sidebar and
        // transcript logos are bound imperatively, so re-resolve them when
        // the disk writes land (invalidates the glyph cache upstream).
        LogoCache.Shared.Loaded += _ => LogoText.TableChanged();
        _model = model;
        _appearance = appearance;
        DataContext = model;
        StartReadViewportObservation();

        model.ScrollRequested += ScrollToEnd;
        model.ExchangeEntering += SaveExchangeViewport;
        model.ExchangeReturning += () =>
        {
            _exchangeViewport = null; // pill return: land at the end
            ScrollToEnd(true);
        };
        model.ExchangeReturned += RestoreExchangeViewport;
        model.ScrollToRowRequested += ScrollToRow;
        model.CenterRowRequested += CenterRow;
        model.OlderLoaded += KeepViewportAfterPrepend;
        model.QuoteRequested += FocusComposerEnd;
        Composer.PreviewKeyDown += OnComposerKeyDown;
        SelectionToolbar.Host = model;
        // A delegate rather than a value, so the toolbar always reads the current Transcript.
        SelectionToolbar.Viewport = () => Transcript;
        // Actions that move the selection dismiss the toolbar: focus changes
        // (async mousedown teach, Esc, tray), scrolling, window geometry.
        PreviewMouseDown += (_, _) => SelectionToolbar.Hide();
        PreviewMouseWheel += (_, _) => SelectionToolbar.Hide();
        // Paging and jumping through the transcript move the highlighted
        // text's rect away from the toolbar.
        PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.PageUp or Key.PageDown or Key.End or Key.Home
                    or Key.Up or Key.Down:
                    SelectionToolbar.Hide();
                    break;
            }
        };
        LocationChanged += (_, _) => SelectionToolbar.Hide();
        SizeChanged += (_, _) => SelectionToolbar.Hide();
        // Losing activation dismisses unless the pointer is over the toolbar.
        Deactivated += (_, _) =>
        {
            if (!SelectionToolbar.IsMouseOver)
            {
                SelectionToolbar.Hide();
            }
        };

        model.AgentManagementRequested += OpenAgentManagement;
        model.GroupCreationRequested += OpenGroupCreation;
        model.SharedSpacesRequested += OpenSharedSpaces;
        HookSpaceInviteCard();
        HookGroupInvites();
        model.CapabilityMarketRequested += OpenCapabilityMarket;
        model.CapabilitySetupRequested += OpenCapabilityCredential;
        model.BotTemplateLinkRequested += OpenBotTemplateFromLink;
        model.BotDraftReady += OnAssistantDraftReady;
        model.BotCardConfirmRequested += OpenTemplateConfirm;
        model.BotCardDetailsRequested += OpenTemplatePreview;
        // Clipboard.SetText can throw, for example while another process holds the clipboard.
        // Failure is returned as false instead of escaping the handler.
        model.CopyTemplateLink = text =>
        {
            try
            {
                System.Windows.Clipboard.SetText(text);
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        };
        model.ExchangeLogRequested += OpenExchangeLog;
        model.InviteColleagueRequested += OpenInviteColleague;
        model.PersonaRequested += OpenPersona;
        model.DeleteAgentRequested += DeleteAgentFromSidebar;
        model.NewSidebarGroupRequested += CreateSidebarGroup;
        model.RenameSidebarGroupRequested += RenameSidebarGroup;
        model.DeleteSidebarGroupRequested += DeleteSidebarGroup;
        WireGroupDrag();
        model.MainBotIntroRequested += QueueMainBotIntro;
        model.MainBotIntroSettled += EvaluateSidebarTeachTip;
        MainBotIntro.Attach(model, CreateBotForIntroAsync);
        // tooltips must wrap to the live window, not a freshly opened one
        model.WindowWidth = () => ActualWidth;

        // Clamp when the window snaps: restored sizes (multi-monitor) are not
        // validated against the current screen.
        Loaded += (_, _) =>
        {
            ClampToWorkingArea();
            // Maximizing after the clamp keeps the restored normal bounds inside the current
            // working area.
            if (Preferences.Current.WindowMaximized)
            {
                WindowState = WindowState.Maximized;
            }
        };
        IsVisibleChanged += OnSelfVisibleChanged;
        StateChanged += OnSelfStateChanged;
        // Closed fires only when ExitRequested let OnClosing proceed, so bounds are remembered on
        // a real exit only.
        Closed += (_, _) => RememberRestoredBounds();
        Closed += (_, _) => MathPreview.Shutdown();
        model.CallCaptions.CollectionChanged += OnCallCaptionsChanged;
        StateChanged += OnCallWindowStateChanged;
        Activated += OnCallWindowActivated;
        Deactivated += OnCallWindowDeactivated;
        model.InspectorClosing += FadeOutInspector;
        SourceInitialized += OnSourceInitialized;
        model.PropertyChanged += OnModelPropertyChanged;

        _dropHide = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(180),
        };
        // The timer stops itself in Tick, so each Start gives one delayed clear 180 ms later.
        // Restarting it before then pushes the clear back.
        _dropHide.Tick += (_, _) => { _dropHide.Stop(); ClearDropHighlight(); };

        InputBindings.Add(new KeyBinding(new RelayCommand(OnEscape), Key.Escape, ModifierKeys.None));
        Overlay.AllClosed += () => model.InspectorContext = null;
        HookPeerPickerDismiss();
        // Ctrl+F toggles the inspector; Ctrl+Shift+F below focuses sidebar search.
        InputBindings.Add(new KeyBinding(
            new RelayCommand(() => model.ToggleInspector()),
            Key.F, ModifierKeys.Control));
        model.TranscriptSearchFocusRequested += () =>
        {
            TranscriptSearchBox.Focus();
            TranscriptSearchBox.SelectAll();
        };
        model.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.IsTranscriptSearchOpen)
                && model.IsTranscriptSearchOpen)
            {
                TranscriptSearchBox.Focus();
                TranscriptSearchBox.SelectAll();
            }
        };
        model.PropertyChanged += (_, e) =>
        {
            // Workspace pane: keep both panels at a comfortable width the
            // moment the pane grows — do not wait for the user to push a
            // border when the window is short. Only when it actually opens
            // (closed→open); reopening with a user-chosen width is respected.
            if (e.PropertyName == nameof(MainViewModel.IsWorkspacePaneOpen)
                && model.IsWorkspacePaneOpen)
            {
                EnsureWorkspaceRoom();
                PersistSidePanelWidths();
            }
        };

        InputBindings.Add(new KeyBinding(
            new RelayCommand(FocusSidebarSearch),
            Key.F, ModifierKeys.Control | ModifierKeys.Shift));

        // Ctrl+1..9 (and the keypad digits) jump to the numbered sidebar rows.
        for (var i = 1; i <= 9; i++)
        {
            // Ctrl+1 maps to index 0. Key.D0 + i and Key.NumPad0 + i rely on the digit keys being
            // consecutive in the Key enum. Ctrl+0 is bound separately below.
            var index = i - 1;
            Bind(Key.D0 + i, () => JumpToConversation(index));
            Bind(Key.NumPad0 + i, () => JumpToConversation(index));
        }

        InputBindings.Add(new KeyBinding(
            model.NewConversationCommand, Key.N, ModifierKeys.Control));

        // Follow CanExecute live, both the event AND a manual re-query.
        model.AttachCommand.CanExecuteChanged += (_, _) => SyncComposerPlus();
        model.NewConversationCommand.CanExecuteChanged += (_, _) => RefreshShortcutTips();
        model.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(MainViewModel.HasAgent)
                or nameof(MainViewModel.IsDevicesExpanded))
            {
                RefreshShortcutTips();
            }
        };
        // CanExecuteChanged only reports later changes, so the initial state is applied once here.
        SyncComposerPlus();

        // Window-level CommandBindings dead-end in a TextBox: the control's own
        // preview handler marks Paste handled first, so a window-level fallback
        // never sees the keystroke. The Composer's pipeline is this handler.
        CommandManager.AddPreviewCanExecuteHandler(Composer, OnComposerPasteCanExecute);
        CommandManager.AddPreviewExecutedHandler(Composer, OnComposerPasteExecuted);

        InputBindings.Add(new KeyBinding(
            new RelayCommand(model.ScreenshotFromShortcut),
            Key.A, ModifierKeys.Control | ModifierKeys.Shift));

        // Refocus lands on the composer — next gesture is typing.
        Activated += (_, _) => Composer.Focus();

        InputBindings.Add(new KeyBinding(
            model.ToggleSidebarCommand, Key.OemPipe, ModifierKeys.Control));

        TranscriptList.SizeChanged += (_, _) =>
        {
            SyncInputOverlap();
            SyncUserBubbleWidth();
        };
        TranscriptList.SizeChanged += (_, _) => EnforceWorkspaceFlex();
        ComposerArea.SizeChanged += (_, _) => { SyncInputOverlap(); EnforceWorkspaceFlex(); };
        // ScrollChanged bubbles: the handler filters to the Transcript's own
        // ScrollViewer so inner logviewers and collapsible boxes cannot pin or
        // repin the main conversation.
        TranscriptList.AddHandler(
            ScrollViewer.ScrollChangedEvent,
            new ScrollChangedEventHandler(OnTranscriptScrolled));

        var prefs = appearance?.Preferences;
        if (prefs is not null)
        {
            // Restore before the outbound sync reaches the shell, so startup
            // never overwrites the saved preference with the default.
            model.SidebarWidth = prefs.SidebarWidth;
            model.IsSidebarRail = prefs.SidebarRail;
            // Width and devices-expanded changes are persisted only when preferences were
            // supplied.
            model.SidebarSettled += PersistSidebarWidth;
            model.IsDevicesExpanded = prefs.DevicesExpanded;
            model.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(MainViewModel.IsDevicesExpanded))
                {
                    PersistSidebarWidth();
                }
            };
        }

        Bind(Key.OemPlus, () => model.ToggleTestPanelCommand.Execute(null));
        Bind(Key.Add, () => model.ToggleInspectorCommand.Execute(null));
        Bind(Key.OemMinus, () => model.ToggleWorkspacePaneCommand.Execute(null));
        Bind(Key.Subtract, () => model.RefreshCommand.Execute(null));
        // Ctrl+0 and keypad 0 select the Group tab rather than a numbered row.
        Bind(Key.D0, () => model.SelectTabCommand.Execute(MainTab.Group));
        Bind(Key.NumPad0, () => model.SelectTabCommand.Execute(MainTab.Group));
    }

    private void Bind(Key key, System.Action action) =>
        InputBindings.Add(new KeyBinding(new RelayCommand(action), key, ModifierKeys.Control));

    /// Ctrl+1..9 addresses exactly the rows the sidebar numbers.
    private void JumpToConversation(int index)
    {
        // The order is pinned rows first, then unpinned, matching the sidebar numbering the index
        // refers to.
        var order = PinnedConversationRows()
            .Concat(UnpinnedConversationRows())
            .ToList();
        var target = CoreSidebarOrder.ShortcutTarget(
            order.Select(row => row.Id).ToList(), index);
        // No conversation exists at that number, for example Ctrl+7 with fewer rows, so the
        // shortcut does nothing.
        if (target is null)
        {
            return;
        }

        if (order.FirstOrDefault(row => string.Equals(row.Id, target, StringComparison.Ordinal))
            is { } conversation)
        {
            _model.SelectedConversation = conversation;
        }
    }

    /// Mic mirrors the keyboard shortcut: stop if live, else start.
    private void OnMicClick(object sender, RoutedEventArgs e)
    {
        var composer = Composer;
        // Keep focus on the composer so speech lands in the box the
        // user is typing in — not a detached control.
        composer.Focus();
        Keyboard.Focus(composer);
        composer.CaretIndex = composer.Text.Length;
        // When ToggleVoiceInput returns false, typing is started here; otherwise the toggle has
        // already handled it.
        if (!_model.ToggleVoiceInput())
        {
            // Let the focus claim fully dispatch before Start's virtual key
            // presses.
            Dispatcher.BeginInvoke(VoiceTyping.Start, DispatcherPriority.Input);
        }
    }

    private void OnScreenshotClick(object sender, RoutedEventArgs e)
    {
        // Shift picks the capture that hides this window first.
        var command = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift
            ? _model.ScreenshotHiddenCommand
            : _model.ScreenshotCommand;
        // The chosen command may be disabled; the click then does nothing rather than falling back
        // to the other capture.
        if (command.CanExecute(null))
        {
            command.Execute(null);
        }
    }

    public bool ExitRequested { get; set; }

    public event System.Action? HideToTrayRequested;

    protected override void OnClosing(CancelEventArgs e)
    {
        // Voice input is cancelled on every close attempt, including the one turned into
        // hide-to-tray below.
        _model.CancelVoiceInput(restore: true);
        // Without ExitRequested the close is cancelled and the window only hides; it stays alive
        // with its handlers attached.
        if (!ExitRequested)
        {
            e.Cancel = true;
            HideToTrayRequested?.Invoke();
            return;
        }

        base.OnClosing(e);
    }

    private void ScrollToRow(string rowId)
    {
        _sticky.Unpin(); // user intent, not layout slack
        Dispatcher.InvokeAsync(() =>
        {
            var index = -1;
            for (var i = 0; i < _model.Rows.Count; i++)
            {
                if (_model.Rows[i].Id == rowId)
                {
                    index = i;
                    break;
                }
            }

            // An unknown row id, or no transcript yet, leaves the view untouched.
            if (index < 0 || Transcript is not { } transcript)
            {
                return;
            }

            // A row already in view does not scroll, so BringIntoView's
            // smallest-motion promise holds here too.
            if (FindDescendant<VirtualizingStackPanel>(transcript) is { } panel)
            {
                panel.BringIndexIntoViewPublic(index);
            }
        }, DispatcherPriority.Background);
    }

    /// Scrolls the row to the middle of the viewport, or near the top when it
    /// is taller than the viewport.
    private void CenterRow(string rowId)
    {
        ScrollToRow(rowId); // bring the row into the tree first
        // ContextIdle sits below the Background priority that ScrollToRow posts at, so this runs
        // after the row has been brought into view and realized.
        Dispatcher.InvokeAsync(() =>
        {
            var transcript = Transcript;
            if (transcript is null)
            {
                return;
            }

            var row = _model.Rows.FirstOrDefault(row => row.Id == rowId);
            if (row is null)
            {
                return;
            }

            if (TranscriptList.ItemContainerGenerator.ContainerFromItem(row)
                is not FrameworkElement container || !container.IsVisible)
            {
                // A row whose container is not realized or not visible cannot be measured, so
                // centering is skipped and only ScrollToRow's motion applies.
                return;
            }

            var top = container.TransformToAncestor(transcript).Transform(new Point(0, 0)).Y;
            var slack = transcript.ViewportHeight - container.ActualHeight;
            // Worked example: viewport 600 and row 200 give slack 400 and target 200. A row at top
            // 350 with offset 1000 moves to 1000 + 350 - 200 = 1150, clamped to
            // 0..ScrollableHeight. A row taller than the viewport lands 24 px below the top.
            var target = slack > 0 ? slack / 2.0 : 24.0;
            var offset = Math.Max(0, Math.Min(transcript.VerticalOffset + top - target, transcript.ScrollableHeight));
            transcript.ScrollToVerticalOffset(offset);
        }, DispatcherPriority.ContextIdle);
    }

    /// First descendant of `root` (excluding itself) that is a `T`.
    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        // Depth-first, pre-order: a child is tested before its own descendants and before later
        // siblings. Returns null when nothing matches.
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T found)
            {
                return found;
            }

            if (FindDescendant<T>(child) is { } deeper)
            {
                return deeper;
            }
        }

        return default;
    }

    /// One conversation's reading position, restored for THAT conversation on
    /// return: the first row meaningfully in view plus the
    /// transcript offset inside it. Both matter — the virtualized extent
    /// changes while away, so the offset alone can land on different content;
    /// the row alone cannot say where inside an item the viewport actually read.
    private sealed record ExchangeViewport(
        string? AgentId, string? RowId, double RowTop, double Offset, bool Pinned);

    private readonly StickyBottom _sticky = new();

    private readonly HashSet<string> _templateDraftPending = new(System.StringComparer.OrdinalIgnoreCase);
    private int _hoveredMentionStart = -1;
    private int _selectedMentionStart = -1;
    private double _headerTitleTarget = double.NaN;

    private void SaveExchangeViewport()
    {
        var transcript = Transcript;
        if (transcript is null)
        {
            return; 
        }

        string? rowId = null;
        double top = 0;
        foreach (var row in _model.Rows)
        {
            if (TranscriptList.ItemContainerGenerator.ContainerFromItem(row)
                is not FrameworkElement container)
            {
                continue;
            }

            var y = container.TranslatePoint(new Point(0, 0), transcript).Y;
            // This takes the first row whose rect overlaps the viewport, so a row partly scrolled
            // above the top qualifies and its saved RowTop is negative.
            if (y + container.ActualHeight <= 0 || y >= transcript.ViewportHeight)
            {
                continue;
            }

            rowId = row.Id;
            top = y;
            break;
        }

        // The pin state is saved with the position so a reader who was following the end resumes
        // following it.
        _exchangeViewport = new ExchangeViewport(
            _model.SelectedAgent?.Id, rowId, top, transcript.VerticalOffset, _sticky.IsPinned);
    }

    /// Lands the saved reading position once the returned conversation has
    /// laid out.
    private void RestoreExchangeViewport()
    {
        var saved = _exchangeViewport;
        // Cleared before the async step, so a saved position is applied at most once.
        _exchangeViewport = null;
        if (saved is null)
        {
            return; 
        }

        Dispatcher.InvokeAsync(() =>
        {
            // The restore is dropped if, before it ran, the user re-entered an exchange or another
            // agent became selected. A stale position never lands on the wrong conversation.
            if (_model.IsViewingExchange || _model.SelectedAgent?.Id != saved.AgentId
                || Transcript is not { } transcript)
            {
                return;
            }

            if (saved.Pinned)
            {
                _sticky.Pin();
                StickToBottom(12);
                return; // the user was following; "saved" would misstate that
            }

            _sticky.Unpin();
            var row = _model.Rows.FirstOrDefault(row => row.Id == saved.RowId);
            if (row is not null)
            {
                // Virtualization may have recycled the container while away
                if (FindDescendant<VirtualizingStackPanel>(transcript) is { } panel)
                {
                    panel.BringIndexIntoViewPublic(_model.Rows.IndexOf(row));
                }
            }

            // Forces the containers requested by BringIndexIntoViewPublic to be generated and
            // positioned before ContainerFromItem and TranslatePoint read them.
            transcript.UpdateLayout();

            if (row is not null
                && TranscriptList.ItemContainerGenerator.ContainerFromItem(row) is FrameworkElement container)
            {
                var now = container.TranslatePoint(new Point(0, 0), transcript).Y;
                // Worked example: saved RowTop -40 and the row now at 120 shift the offset by 160,
                // so the same line of that row sits at the top again.
                transcript.ScrollToVerticalOffset(transcript.VerticalOffset + now - saved.RowTop);
            }
            else
            {
                // Without a realized anchor row, the raw offset is the only fallback. It can land
                // on different content because the extent may have changed.
                transcript.ScrollToVerticalOffset(saved.Offset);
            }

            SyncBottomPosition(transcript);
        }, DispatcherPriority.Loaded);
    }

    private void ScrollToEnd(bool force)
    {
        // An unforced request only scrolls a view that is already pinned; a reader scrolled up
        // stays put.
        if (!_sticky.IsPinned && !force)
        {
            return;
        }

        if (force)
        {
            _sticky.Pin();
        }

        Dispatcher.InvokeAsync(() => StickToBottom(), DispatcherPriority.Background);
    }

    /// Scroll to the live end and keep scrolling while the extent keeps growing.
    /// A single ScrollToEnd can read the extent before late content has been
    /// measured, so the end moves AFTER the scroll and strands content below
    /// the visible area. Chasing a bounded number of passes re-reads the real
    /// bottom until the extent settles.
    private void StickToBottom(int passes = 12)
    {
        if (Transcript is not { } transcript)
        {
            // No transcript means no chase can run, so the flag is cleared to keep scroll events
            // from being treated as chase steps.
            _chasing = false;
            return;
        }

        _chasing = true;
        transcript.ScrollToEnd();
        if (passes <= 0)
        {
            _chasing = false;
            // Leaving the chase with the pin set must not strand it stale.
            SyncBottomPosition(transcript);
            return;
        }

        // Each pass re-checks after the layout work queued above Background has run. With the
        // default of 12 this makes at most 13 ScrollToEnd calls, and the last one happens in the
        // passes <= 0 branch.
        Dispatcher.InvokeAsync(() =>
        {
            // If the user scrolled away mid-chase, the pin is gone and the chase stops instead of
            // pulling them back down.
            if (!_sticky.IsPinned || Transcript is not { } bottomTranscript)
            {
                _chasing = false;
                return;
            }

            // The 0.5 tolerance absorbs fractional offsets; without it a pinned view could keep
            // re-chasing a sub-pixel gap until the passes run out.
            if (bottomTranscript.VerticalOffset < bottomTranscript.ScrollableHeight - 0.5)
            {
                StickToBottom(passes - 1);
                return;
            }

            _chasing = false;
            SyncBottomPosition(bottomTranscript);
        }, DispatcherPriority.Background);
    }

    private void SyncBottomPosition(ScrollViewer transcript)
    {
        _model.IsAtBottom = StickyBottom.IsAtBottom(
            transcript.VerticalOffset, transcript.ScrollableHeight);
        // The bottom state and the read viewport are refreshed together after every settle.
        ObserveReadViewport();
    }

    private void KeepViewportAfterPrepend(int count)
    {
        if (Transcript is not { } transcript)
        {
            return;
        }

        var extentBefore = transcript.ExtentHeight;
        var offsetBefore = transcript.VerticalOffset;

        // Anchor: the first mounted survivor in view; after layout the offset
        // is corrected so it stays where it was.
        TranscriptRow? anchor = null;
        var anchorTop = 0.0;
        // Rows below index count are the newly prepended ones, so the anchor is chosen only among
        // rows that were already shown.
        for (var i = count; i < _model.Rows.Count; i++)
        {
            if (TranscriptList.ItemContainerGenerator.ContainerFromItem(_model.Rows[i])
                is not FrameworkElement container || !container.IsVisible)
            {
                continue;
            }

            var top = container.TranslatePoint(new Point(0, 0), transcript).Y;
            if (top + container.ActualHeight <= 0)
            {
                continue;
            }

            if (top >= transcript.ViewportHeight)
            {
                // Rows are in order, so once one starts below the viewport no later row can be in
                // view.
                break;
            }

            anchor = _model.Rows[i];
            anchorTop = top;
            break;
        }

        _sticky.Unpin(); // reader intent; corrections below are layout slack

        // Corrects once the prepended items have been measured.
        Dispatcher.InvokeAsync(() =>
        {
            if (anchor is not null
                && TranscriptList.ItemContainerGenerator.ContainerFromItem(anchor)
                    is FrameworkElement container)
            {
                var now = container.TranslatePoint(new Point(0, 0), transcript).Y;
                transcript.ScrollToVerticalOffset(transcript.VerticalOffset + now - anchorTop);
            }
            else if (transcript.ExtentHeight > extentBefore)
            {
                // Without an anchor, the offset moves by the extent growth. For example, extent
                // 2000→2600 with offset 100 gives 700.
                transcript.ScrollToVerticalOffset(
                    transcript.VerticalOffset + (transcript.ExtentHeight - extentBefore));
            }
            else
            {
                transcript.ScrollToVerticalOffset(offsetBefore); // slack pass, no seam
            }

            SyncBottomPosition(transcript);
        }, DispatcherPriority.Loaded);
    }

    public void FocusChatAfterTeach()
    {
        if (WindowState == WindowState.Minimized)
        {
            // Restoring from minimized first lets Activate bring up a visible window.
            WindowState = WindowState.Normal;
        }

        Activate();
        FocusComposerEnd();
    }

    private void FocusComposerEnd()
    {
        Composer.Focus();
        Composer.CaretIndex = Composer.Text.Length;
        Composer.ScrollToEnd();
    }

    /// Bubbled ScrollViewer.ScrollChanged — only the Transcript's own viewer
    /// drives the main conversation. A nested viewer must not clear the
    /// sticky pin.
    private void OnTranscriptScrolled(object sender, ScrollChangedEventArgs e)
    {
        if (e.OriginalSource is not ScrollViewer viewer || !ReferenceEquals(viewer, Transcript))
        {
            return;
        }

        // Any motion may move the selection's rect too.
        if (e.VerticalChange != 0 || e.ExtentHeightChange != 0)
        {
            SelectionToolbar.Follow();
        }

        // Offset-only motion is layout slack on a pinned stream. Growth fires
        // too: late content lands AFTER the pin's own measure pass and the end
        // scrolls away. A bottom pass that moved the offset gave the seek its
        // own chase, so this growth belongs to the seek already in flight.
        var chased = _chasing && e.ExtentHeightChange == 0 && e.VerticalChange >= 0;
        // A viewport resize counts as growth when the extent is unchanged, so a taller or shorter
        // viewport (for example a resized composer) is also judged against the pin.
        var growth = e.ExtentHeightChange != 0 ? e.ExtentHeightChange : e.ViewportHeightChange;
        if (!chased && _sticky.Observe(viewer.VerticalOffset, viewer.ScrollableHeight, growth))
        {
            StickToBottom();
        }

        SyncBottomPosition(viewer);
        // Change-guarded: an unconditional write would re-resolve styles on
        // every scroll event.
        var pinned = viewer.ScrollableHeight <= 1 ? "True" : "False";
        if (!Equals(LoadOlderHost.Tag, pinned))
        {
            LoadOlderHost.Tag = pinned;
        }

        // Upward reveal into older history; ignore growth re-dispatches at top.
        if (e.ExtentHeightChange == 0 && e.VerticalChange < 0 && viewer.VerticalOffset <= 4
            && _model.LoadOlderCommand.CanExecute(null))
        {
            _model.LoadOlderCommand.Execute(null);
        }
    }

    private void OnWorkspaceNodeExpanded(object sender, RoutedEventArgs e)
    {
        if (sender is not TreeViewItem item || !ReferenceEquals(item, e.OriginalSource))
        {
            return;
        }

        _model.ExpandWorkspaceNode(item.DataContext as WorkspaceNode);
        // Marking it handled stops ancestor items from acting on the same expand.
        e.Handled = true;
    }

    private void OnWorkspaceNodeSelected(object sender, RoutedEventArgs e)
    {
        // TreeViewItems nest: left-click selection bubbles its RoutedEvent up
        // from every ancestor that subscribes, and each would execute the
        // command with its own node. Only the node that was actually hit acts.
        if (sender is not TreeViewItem item || !ReferenceEquals(item, e.OriginalSource))
        {
            return;
        }

        if (item.DataContext is WorkspaceNode node)
        {
            _model.OpenWorkspaceNodeCommand.Execute(node);
        }

        e.Handled = true;
    }

    private void OnCancelVoiceClick(object sender, RoutedEventArgs e)
    {
        _model.VoiceStatusAction();
        Composer.Focus();
        Composer.CaretIndex = Composer.Text.Length;
    }

    /// The dictation chip's send: stop listening and send once the text lands.
    private void OnSendAfterVoiceClick(object sender, RoutedEventArgs e)
    {
        _model.SendAfterVoiceInput();
        Composer.Focus();
    }

    /// Step outward: the innermost open thing closes. A dictation never
    /// starts from here — starting is an explicit press.
    private void OnEscape()
    {
        // The checks run from innermost to outermost, and each returns, so one Escape closes
        // exactly one thing.
        if (SelectionToolbar.IsOpen)
        {
            SelectionToolbar.Hide();
            return;
        }

        if (Overlay.TryCloseTop())
        {
            return;
        }

        if (_model.TryMinimizeCallForEscape())
        {
            return;
        }

        if (_model.IsVoiceActive)
        {
            _model.CancelVoiceInput(restore: true);
            return;
        }

        if (_model.DropVoicePolish())
        {
            return; // return to the raw transcript
        }

        if (CancelConversationDrag())
        {
            return; // teardown of an in-flight gesture is not a surface dismiss
        }

        if (_model.IsTranscriptSearchOpen)
        {
            _model.CloseTranscriptSearch();
            return;
        }

        if (_model.IsScreenExpanded)
        {
            _model.CollapseScreenCommand.Execute(null);
            return;
        }

        // Aborting happens only while the stop button is shown, so Escape cannot cancel work the
        // user cannot see running.
        if (_model.ShowsStopButton && _model.AbortCommand.CanExecute(null))
        {
            _model.AbortCommand.Execute(null);
            return; 
        }

        // Last resort: with nothing else open, Escape drops the pending reply quote.
        if (_model.HasReplyQuote)
        {
            _model.CancelReplyCommand.Execute(null);
        }
    }
}
