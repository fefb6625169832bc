/*
 * Holds the state and small handlers that the main window's other partial parts share, and ties
 * window, view-model, call, drag-and-drop and clipboard events to the on-screen chrome.
 * OnSourceInitialized must run first: it adds the resize hook and subscribes to the intro card's
 * visibility, which later drives the onboarding event and the one-time sidebar tip. Dropped files
 * and pasted clipboard content both end in _model.AddFiles. Pasted images are first written to a
 * temporary PNG on a worker thread. Header animations advance frame by frame from
 * CompositionTarget.Rendering using elapsed render time. Workspace sizing keeps the chat column
 * and the inspector within their minimum widths, and the inspector goes back to the user's chosen
 * width when space returns.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using EllaRa.App.Services;
using EllaRa.App.ViewModels;
using EllaRa.Core.Ui;
using WinForms = System.Windows.Forms;

namespace EllaRa.App.Views;

// 主窗口其余各块共用的状态、常量和小处理：字段按用处分组，方法按窗口、侧栏、头部、输入框排。
public partial class MainWindow
{
    // ---- 常量 ----

    /// <summary>头部胶囊的箭头展开后的宽度；卡片和提示的小号字、窄边距也按这个数走。</summary>
    private const double HeaderChevronOpenWidth = 12;

    /// <summary>对话列表顶上留的内边距（协作空间条在时），浮卡离右边也留这么多。</summary>
    private const double TranscriptTopPadding = 16;

    /// <summary>WM_ENTERSIZEMOVE / WM_EXITSIZEMOVE：用户拖边框改大小的开始和结束。</summary>
    private const int WmEnterSizeMove = 0x0231;
    private const int WmExitSizeMove = 0x0232;

    /// <summary>输入框「+」菜单两项的 Name，点击时按它分派命令。</summary>
    private const string ComposerPlusAttach = "ComposerPlusAttach";
    private const string ComposerPlusNewConversation = "ComposerPlusNewConversation";

    /// <summary>用户菜单里打开网页用户中心的那一项。</summary>
    private const string PlatformEntryTitle = "用户中心";

    // 用户菜单图标：16×16 描边路径，和 App.xaml 里 *Glyph 几何同一套画法（MenuIcon 按几何解析）。
    private const string CloudDownGlyph = "M4.5,11.5 H4 A3,3 0 0 1 4,5.5 A4,4 0 0 1 11.8,5 A3.2,3.2 0 0 1 12,11.5 H11.5 M8,7.5 V14 M5.8,11.8 L8,14 L10.2,11.8";
    private const string PeopleGlyph = "M6,2.5 A2.5,2.5 0 1 1 5.99,2.5 Z M1.5,13.5 C1.5,10.5 3.5,9 6,9 C8.5,9 10.5,10.5 10.5,13.5 M11,3 A2.2,2.2 0 0 1 11,7.4 M12,9.2 C13.5,9.8 14.5,11.2 14.5,13.5";
    private const string DriveGlyph = "M1.5,9.5 L3.5,3 H12.5 L14.5,9.5 V13 H1.5 Z M1.5,9.5 H14.5 M11.5,11.25 H12";
    private const string DollarGlyph = "M8,1.5 A6.5,6.5 0 1 1 7.99,1.5 Z M10,5.5 C9.5,4.8 8.8,4.5 8,4.5 C6.8,4.5 6,5.1 6,6 C6,8 10,7 10,9.5 C10,10.6 9.1,11.5 8,11.5 C7,11.5 6.3,11 6,10.5 M8,3.5 V4.5 M8,11.5 V12.5";
    private const string InfinityGlyph = "M8,8 C6.5,5.5 5.5,5 4.25,5 A3,3 0 0 0 4.25,11 C5.5,11 6.5,10.5 8,8 C9.5,5.5 10.5,5 11.75,5 A3,3 0 0 1 11.75,11 C10.5,11 9.5,10.5 8,8 Z";
    private const string HelpGlyph = "M8,1.5 A6.5,6.5 0 1 1 7.99,1.5 Z M6,6.2 A2,2 0 1 1 8.8,8 C8.2,8.3 8,8.7 8,9.5 M8,11.6 V11.7";
    private const string LockOpenGlyph = "M3.5,7.5 H12.5 V14 H3.5 Z M5.5,7.5 V5 A2.5,2.5 0 0 1 10.4,4.3 M8,10 V11.5";
    private const string GlobeGlyph = "M8,1.5 A6.5,6.5 0 1 1 7.99,1.5 Z M1.5,8 H14.5 M8,1.5 C5.8,3.5 5.8,12.5 8,14.5 M8,1.5 C10.2,3.5 10.2,12.5 8,14.5";
    private const string GearGlyph = "M8,5.5 A2.5,2.5 0 1 1 7.99,5.5 Z M8,1.5 V3.5 M8,12.5 V14.5 M1.5,8 H3.5 M12.5,8 H14.5 M3.4,3.4 L4.8,4.8 M11.2,11.2 L12.6,12.6 M3.4,12.6 L4.8,11.2 M11.2,4.8 L12.6,3.4";
    private const string SignOutGlyph = "M6.5,2.5 H3 V13.5 H6.5 M7,8 H14 M11.5,5.5 L14,8 L11.5,10.5";

    /// <summary>工作空间打开时对话栏至少留这么宽，检查器最窄缩到这么宽。</summary>
    private const double WorkspaceChatMinWidth = 420;
    private const double WorkspacePaneMinWidth = 280;

    // ---- 模型与外观 ----

    private readonly MainViewModel _model;
    /// <summary>
    /// May be null. PersistSidebarWidth then writes nothing, and it also writes nothing when the
    /// appearance has no Preferences.
    /// </summary>
    private readonly Appearance? _appearance;

    // ---- 对话列表 ----

    private ScrollViewer? _transcript;
    private bool _chasing;
    private ExchangeViewport? _exchangeViewport;
    private DispatcherTimer _readViewportTimer = null!;

    // ---- 侧栏拖拽排序 ----

    private ConversationRow? _conversationDragCandidate;
    private Point _conversationMouseDown;
    private string? _draggingConversation;
    private ListBox? _dragList;
    private ListBoxItem? _dragItem;
    /// <summary>
    /// Cleared by SettleConversationDrag once a drop has been applied.
    /// </summary>
    private bool _dragEnding;
    private int _sourceIndex;
    private bool _sourcePinned;
    private bool _destPinned;
    private string[]? _destIds;
    private bool _shiftPinned;
    private bool _restClosed;
    private bool _pinClosed;
    private double _grabOffsetX;
    private double _grabOffsetY;
    private DispatcherTimer? _edgeTimer;
    private long _lastSidebarScroll;
    private ScrollViewer? _dragScroller;
    private bool _listClip;
    private bool _scrollerClip;
    private FrameworkElement? _clipParent;
    private bool _parentClip;

    // ---- 拖文件进来 ----

    private readonly DispatcherTimer _dropHide;
    /// <summary>
    /// The overlay Border currently in ChatArea, or null when none is shown. ShowDropHighlight
    /// reuses it and only swaps the text.
    /// </summary>
    private Border? _dropHighlight;

    // ---- 邀请浮卡 ----

    private Border? _inviteCard;
    private bool _inviteBusy;
    private string? _inviteError;
    /// <summary>
    /// Null whenever no group card is on screen. It is set to null before the fade-out starts, so
    /// an invite that arrives mid-fade builds a fresh card.
    /// </summary>
    private Border? _groupInviteCard;
    private bool _groupInviteBusy;
    /// <summary>
    /// Reset to null together with the card when every group invite has been handled.
    /// </summary>
    private string? _groupInviteError;

    // ---- 弹出的面板（同一种只开一个） ----

    private SharedSpacesWebPanel? _spacesPage;
    private CapabilityMarketWindow? _market;
    private BotShareWindow? _shareWindow;
    private BotTemplatePreviewPanel? _templatePreview;
    private DispatcherTimer? _introWait;
    /// <summary>
    /// Set only when the intro card actually opens. EvaluateSidebarTeachTip clears it once the main
    /// Bot row exists, so the tip is attempted at most once per opening.
    /// </summary>
    private bool _sidebarTeachPending;

    // ---- 底栏 ----

    private FooterZone _footerHover;
    private bool _accountMenuOpen;
    private bool _accountExpanded;
    private int _accountVersion;
    private bool _footerYielded;
    private int _footerYieldVersion;
    private double _pillFullWidth;
    private double _pillLabelFullWidth;

    // ---- 头部 ----

    private bool _compactHeader;
    private bool? _previewPillHover;
    private Point? _headerPillBeforeLayout;
    /// <summary>
    /// Pill slide state: the start offset, the accumulated milliseconds and the last render time.
    /// OnHeaderPillSlideFrame clears the flag when progress reaches 1.
    /// </summary>
    private bool _pillSliding;
    private double _pillSlideFrom;
    private double _pillSlideElapsed;
    private TimeSpan? _pillSlideLastFrame;
    /// <summary>
    /// While true, OnHeaderTitleWidthFrame skips the easing and jumps straight to the target width.
    /// </summary>
    private bool _liveResizing;
    /// <summary>
    /// Title-width animation state, interpolated between From and To by elapsed render time.
    /// </summary>
    private bool _titleWidthAnimating;
    private double _titleWidthFrom;
    private double _titleWidthTo;
    private double _titleWidthElapsed;
    private TimeSpan? _titleWidthLastFrame;

    // ---- 输入框 ----

    private bool _chipsQueued;

    // ---- 侧边面板 ----

    /// <summary>用户给检查器（工作空间）定下的宽度；窗口窄时临时让出，宽回来再还原。</summary>
    private double _sidePanelWidth = double.NaN;

    // ===================================================================================
    //                                   给 App 的入口
    // ===================================================================================

    /// <summary>主 Bot 宣讲卡（新账号引导）正摆着：这时通知卡先别弹。</summary>
    public bool IsOnboardingOpen => MainBotIntro.IsOpen;

    /// <summary>宣讲卡关掉了（选了、跳过或新建完）：App 借此补弹排着的通知。</summary>
    public event Action? OnboardingDismissed;

    // ===================================================================================
    //                                   窗口本身
    // ===================================================================================

    /// <summary>窗口句柄有了：挂上尺寸移动循环的钩子，最大化按钮跟上当前状态。</summary>
    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // FromVisual yields an HwndSource only once the native window exists; without one no
        // resize hook is added.
        if (PresentationSource.FromVisual(this) is HwndSource source)
        {
            source.AddHook(TrackLiveResize);
        }
        SyncMaximizeGlyph();
        // Subscribed here rather than in the constructor so the intro's visibility changes are
        // tracked only after the window has a handle.
        MainBotIntro.IsVisibleChanged += OnMainBotIntroVisibleChanged;
    }

    /// <summary>恢复的位置和大小不一定落在现在的屏幕上（换过显示器）：收进当前屏幕的工作区。</summary>
    private void ClampToWorkingArea()
    {
        // Maximized and minimized windows have their position managed by the system, so only a
        // normal window is moved.
        if (WindowState != WindowState.Normal)
        {
            return;
        }
        var handle = new WindowInteropHelper(this).Handle;
        // Before the handle exists, the primary screen's working area is used.
        var screen = handle != IntPtr.Zero ? WinForms.Screen.FromHandle(handle) : WinForms.Screen.PrimaryScreen;
        if (screen is null)
        {
            return;
        }
        // WinForms reports the working area in device pixels; dividing by the DPI scale gives WPF
        // units. At 150% scaling, a 2560-pixel-wide area becomes about 1706.7 units.
        var dpi = VisualTreeHelper.GetDpi(this);
        var area = screen.WorkingArea;
        var left = area.Left / dpi.DpiScaleX;
        var top = area.Top / dpi.DpiScaleY;
        var width = area.Width / dpi.DpiScaleX;
        var height = area.Height / dpi.DpiScaleY;

        // Width and Height are NaN while sizing is automatic, so the rendered size is used
        // instead.
        var currentWidth = double.IsNaN(Width) ? ActualWidth : Width;
        var currentHeight = double.IsNaN(Height) ? ActualHeight : Height;
        if (currentWidth > width)
        {
            // The window shrinks to fit but never below MinWidth, so it can still be wider than
            // the area; the Left clamp below handles that case.
            Width = Math.Max(MinWidth, width);
            currentWidth = Width;
        }
        if (currentHeight > height)
        {
            Height = Math.Max(MinHeight, height);
            currentHeight = Height;
        }
        // Math.Max keeps the clamp's upper bound at or above the lower bound, because Math.Clamp
        // throws when min exceeds max. Example: area left 0 and width 1280, window 1000 wide at
        // Left 500; the range is [0, 280], so Left becomes 280.
        Left = Math.Clamp(double.IsNaN(Left) ? left : Left, left, Math.Max(left, left + width - currentWidth));
        Top = Math.Clamp(double.IsNaN(Top) ? top : Top, top, Math.Max(top, top + height - currentHeight));
    }

    /// <summary>
    /// 关窗时记下是不是最大化。最小化着关的不改记录（最小化之前的状态已在 <see cref="OnSelfStateChanged"/> 记过）。
    /// 窗口偏好（Preferences）只存这一项，大小位置不落盘，下次按 XAML 的默认大小再收进工作区。
    /// </summary>
    private void RememberRestoredBounds()
    {
        if (WindowState == WindowState.Minimized)
        {
            return;
        }
        Preferences.Current.WindowMaximized = WindowState == WindowState.Maximized;
    }

    /// <summary>
    /// The maximize glyph is synced before anything else, also on minimize, so the button is
    /// correct when the window is restored.
    /// </summary>
    private void OnSelfStateChanged(object? sender, EventArgs e)
    {
        SyncMaximizeGlyph();
        if (WindowState == WindowState.Minimized)
        {
            // 最小化时手里的拖拽和浮在外面的工具条都收掉。
            CancelConversationDrag();
            SelectionToolbar.Hide();
            return;
        }
        // Recorded on every non-minimized change, so a close while minimized still leaves the
        // state from before minimizing.
        Preferences.Current.WindowMaximized = WindowState == WindowState.Maximized;
    }

    private void OnSelfVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true)
        {
            // After returning from the tray, the glyph and the Ctrl+number tips are recomputed,
            // because pins or window state may have changed while the window was hidden.
            SyncMaximizeGlyph();
            RefreshShortcutTips();
            return;
        }
        // 藏到托盘：别把拖了一半的行、工具条和选人浮层留在屏幕上。
        CancelConversationDrag();
        SelectionToolbar.Hide();
        // Mention and peer pickers are popups, which would otherwise stay on screen after the
        // window is hidden.
        _model.ClosePeerPickers();
    }

    // ===================================================================================
    //                          通话：窗口在后台时任务栏说一声
    // ===================================================================================

    private void OnCallCaptionsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // The taskbar text is refreshed for every kind of change, including removals and resets;
        // only additions trigger the scroll below.
        SyncCallTaskbar();
        if (e.Action != NotifyCollectionChangedAction.Add)
        {
            return;
        }
        // 字幕一条条往下长：文字记录开着时跟到最新一条。
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            // Runs at Loaded priority, after layout has generated the new caption's container, so
            // the scroll reaches the real end. A hidden dock is skipped.
            if (!CallDock.IsVisible)
            {
                return;
            }
            // Every ItemsControl under CallDock that is bound to the same caption collection is
            // scrolled. The scroller is looked for inside its template first, then among its
            // ancestors.
            foreach (var list in Descendants<ItemsControl>(CallDock))
            {
                if (ReferenceEquals(list.ItemsSource, _model.CallCaptions)
                    && (FindDescendant<ScrollViewer>(list) ?? Ancestor<ScrollViewer>(list)) is { } scroller)
                {
                    scroller.ScrollToEnd();
                }
            }
        });
    }

    /// <summary>
    /// Minimizing, activating and deactivating the call window all funnel into the same taskbar
    /// sync.
    /// </summary>
    private void OnCallWindowStateChanged(object? sender, EventArgs e) => SyncCallTaskbar();

    private void OnCallWindowActivated(object? sender, EventArgs e) => SyncCallTaskbar();

    private void OnCallWindowDeactivated(object? sender, EventArgs e) => SyncCallTaskbar();

    /// <summary>通话中窗口最小化或不在前台时，任务栏按钮的提示写上和谁在通话、最新一句字幕；回到前台就清掉。</summary>
    private void SyncCallTaskbar()
    {
        // Text stays null when there is no call or the window is active and not minimized, and
        // that clears the description below.
        string? text = null;
        if (_model.IsInCall && (WindowState == WindowState.Minimized || !IsActive))
        {
            // Example: agent A, a non-empty status S and a last user caption T give "与A语音聊天中 · S",
            // a newline, then "我：T". An empty caption text adds nothing.
            text = "与" + _model.CallAgentName + "语音聊天中";
            if (_model.CallStatusText is { Length: > 0 } status)
            {
                text += " · " + status;
            }
            if (_model.CallCaptions.LastOrDefault() is { } last && last.Text.Length > 0)
            {
                text += "\n" + (last.IsUser ? "我：" : _model.CallAgentName + "：") + last.Text;
            }
        }
        // No TaskbarItemInfo is created just to write an empty description.
        if (text is null && TaskbarItemInfo is null)
        {
            return;
        }
        TaskbarItemInfo ??= new TaskbarItemInfo();
        // Written only when the text actually differs, compared ordinally; null is stored as an
        // empty string.
        if (!string.Equals(TaskbarItemInfo.Description, text ?? string.Empty, StringComparison.Ordinal))
        {
            TaskbarItemInfo.Description = text ?? string.Empty;
        }
    }

    // ===================================================================================
    //                                   视图模型变化
    // ===================================================================================

    private void OnModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.SelectedConversation):
                SyncSidebarSelection();
                // A new conversation changes the title and layout, so the sidebar highlight is
                // resynced and the pill slide starts from the old position.
                BeginHeaderPillShift();
                break;
            case nameof(MainViewModel.VisibleTitle):
                BeginHeaderPillShift();
                break;
            case nameof(MainViewModel.ShowsInspector):
                BeginHeaderPillShift();
                UpdateHeaderPillReveal();
                // The title fit and the inspector flex wait until Loaded, when the widths reflect
                // the inspector having opened or closed.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
                {
                    FitHeaderTitle();
                    EnforceWorkspaceFlex();
                });
                break;
            case nameof(MainViewModel.IsAgentConversation):
                UpdateHeaderPillReveal();
                break;
            case nameof(MainViewModel.HasPinned):
                // Pinning moves rows between lists and renumbers the Ctrl+1…9 order, so both the
                // selection and the tips are refreshed.
                SyncSidebarSelection();
                RefreshShortcutTips();
                break;
            case nameof(MainViewModel.IsMentionOpen):
            case nameof(MainViewModel.MentionAnchorIndex):
                // Both the open flag and the anchor index move the mention popup, so either one
                // triggers repositioning.
                PositionMentionPopup();
                break;
            case nameof(MainViewModel.UpdateBannerVisible):
                // 更新槽出现或收起会改变账户条展开后的宽度。
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => ApplyFooterZone(false));
                break;
            case nameof(MainViewModel.IsInCall):
            case nameof(MainViewModel.CallStatusText):
                // Call state and status text feed the taskbar description.
                SyncCallTaskbar();
                break;
        }
    }

    // ===================================================================================
    //                                   快捷键提示
    // ===================================================================================

    /// <summary>
    /// 「+」按钮提示写上能用的快捷键；侧栏前九行标上 Ctrl+1…9（和 <see cref="JumpToConversation"/> 的编号一致）。
    /// </summary>
    private void RefreshShortcutTips()
    {
        // Ctrl+N is mentioned only when the current conversation is an agent one and the
        // new-conversation command can run.
        var canNew = _model.IsAgentConversation && _model.NewConversationCommand.CanExecute(null);
        ComposerPlus.ToolTip = canNew ? "添加附件 · 新对话 (Ctrl+N)" : "添加附件";

        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            // Numbering runs over pinned rows first, then unpinned ones. Example: 3 pinned and 8
            // unpinned rows give the pinned rows Ctrl+1–3, the first six unpinned rows Ctrl+4–9,
            // and the rest no key.
            var order = PinnedConversationRows().Concat(UnpinnedConversationRows()).ToList();
            // The same row can appear in both the full list and the rail list, and it gets the
            // same key in each.
            foreach (var list in new[] { PinList, AgentList, RailPinList, RailList })
            {
                foreach (var item in RowItems(list))
                {
                    if (item.DataContext is not ConversationRow row)
                    {
                        continue;
                    }
                    var index = order.IndexOf(row);
                    // Rows past the ninth, or not found (IndexOf −1), get an empty key, which
                    // clears any stale one.
                    AutomationProperties.SetAcceleratorKey(item, index is >= 0 and < 9 ? $"Ctrl+{index + 1}" : string.Empty);
                }
            }
        });
    }

    // ===================================================================================
    //                                   侧栏
    // ===================================================================================

    /// <summary>侧栏宽度、折叠态和「其他设备」展开态写回界面偏好。</summary>
    private void PersistSidebarWidth()
    {
        if (_appearance?.Preferences is not { } prefs)
        {
            return;
        }
        prefs.SidebarWidth = _model.SidebarWidth;
        prefs.SidebarRail = _model.IsSidebarRail;
        prefs.DevicesExpanded = _model.IsDevicesExpanded;
    }

    /// <summary>拖影落定：行回原位、拖影撤掉，再把跨区的放下变成置顶 / 取消置顶。</summary>
    private void SettleConversationDrag(ListBox list, string id, ListBoxItem source, SidebarSortDrop drop)
    {
        // The drag visuals are cleared before the model is touched, so a list rebuild triggered by
        // the move does not meet stale drag chrome.
        ClearRosterChrome();
        _dragEnding = false;
        // A no-op drop, or a row that vanished during the drag, only gets the cleanup.
        if (!drop.Noop
            && _model.Conversations.FirstOrDefault(row => string.Equals(row.Id, id, StringComparison.Ordinal)) is { } row)
        {
            // A drop within the same zone reorders relative to TargetId and After. A cross-zone
            // drop only toggles the pin, and TargetId and After are not used on that branch.
            if (row.Pinned == drop.Pinned) _model.MovePinned(row, drop.TargetId, drop.After);
            else if (_model.TogglePinCommand.CanExecute(row)) _model.TogglePinCommand.Execute(row);
        }
        // Deferred until the lists have rebuilt. The selected row is brought back into view only
        // if it belongs to the list that was dragged in.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            SyncSidebarSelection();
            RefreshShortcutTips();
            if (list.IsVisible && _model.SelectedConversation is { } selected && list.Items.Contains(selected))
            {
                list.ScrollIntoView(selected);
            }
        });
    }

    /// <summary>
    /// 宣讲卡走完以后（设了主 Bot 或跳过），把主 Bot 那一行指给用户看一次：
    /// 滚到眼前，旁边浮一句提示，几秒后自己收掉。只在这次运行真的摆出过宣讲卡时才指。
    /// </summary>
    private void EvaluateSidebarTeachTip()
    {
        // When any condition fails, the pending flag stays set, so a later call can still show the
        // tip.
        if (!_sidebarTeachPending || MainBotIntro.IsOpen || !IsVisible || WindowState == WindowState.Minimized)
        {
            return;
        }
        // Group header rows carry the main-Bot flag too, but cannot be pointed at.
        var main = _model.Conversations.FirstOrDefault(row => row.IsMainBot && !row.IsSidebarGroupHeader);
        if (main is null)
        {
            return;
        }
        // Cleared before the deferred search, so the tip is not retried even if no visible list
        // turns out to hold the row.
        _sidebarTeachPending = false;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            // The first visible list that holds the row wins, and the method returns after
            // handling it.
            foreach (var list in new[] { PinList, AgentList, RailPinList, RailList })
            {
                if (!list.IsVisible || !list.Items.Contains(main))
                {
                    continue;
                }
                list.ScrollIntoView(main);
                // UpdateLayout forces the container to be generated right after ScrollIntoView;
                // without it a virtualized row may have no container yet.
                list.UpdateLayout();
                if (list.ItemContainerGenerator.ContainerFromItem(main) is not ListBoxItem container)
                {
                    // If the container is still missing, the tip is dropped instead of trying the
                    // other lists.
                    return;
                }
                // StaysOpen keeps the tooltip from closing when the mouse moves. The five-second
                // timer stops itself on its first tick, so it closes the tip exactly once.
                var tip = new ToolTip
                {
                    Content = $"主 Bot「{main.DisplayName}」在这里，右键这一行可以更换",
                    PlacementTarget = container,
                    Placement = PlacementMode.Right,
                    HorizontalOffset = 6,
                    StaysOpen = true,
                };
                tip.IsOpen = true;
                var close = new DispatcherTimer(TimeSpan.FromSeconds(5), DispatcherPriority.Background, (timer, _) =>
                {
                    ((DispatcherTimer)timer!).Stop();
                    tip.IsOpen = false;
                }, Dispatcher);
                close.Start();
                return;
            }
        });
    }

    /// <summary>宣讲卡摆出来记一笔（之后要指主 Bot）；收起且不再开着就告诉 App，并看看要不要指。</summary>
    private void OnMainBotIntroVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true)
        {
            // Visible but not open does not count as an onboarding showing.
            if (MainBotIntro.IsOpen)
            {
                _sidebarTeachPending = true;
            }
            return;
        }
        if (MainBotIntro.IsOpen)
        {
            return; // 新建助手时暂时让开，卡还算开着
        }
        // App hears about the dismissal first, so queued notifications can appear; then the
        // sidebar tip is considered.
        OnboardingDismissed?.Invoke();
        EvaluateSidebarTeachTip();
    }

    // ===================================================================================
    //                              拖文件进窗口 = 添加附件
    // ===================================================================================

    /// <summary>
    /// 整个窗口接文件拖放：拖进来时聊天区盖一层提示，松手交给 <see cref="MainViewModel.AddFiles"/>（群聊会说不支持）。
    /// 拖过子元素时 DragLeave 会来回跳，所以离开后等 <see cref="_dropHide"/> 一拍才撤提示。
    /// </summary>
    private void WireGroupDrag()
    {
        // Preview events on the window see a drag before any child control does, which is why the
        // text box only gets what passes through unhandled.
        AllowDrop = true;
        PreviewDragEnter += OnFileDragOver;
        PreviewDragOver += OnFileDragOver;
        // A leave only restarts the hide timer. An immediate enter over a child stops it again in
        // OnFileDragOver.
        PreviewDragLeave += (_, _) =>
        {
            _dropHide.Stop();
            _dropHide.Start();
        };
        // On drop, the timer is stopped and the overlay is removed at once, whether or not files
        // were dropped.
        PreviewDrop += (_, e) =>
        {
            _dropHide.Stop();
            ClearDropHighlight();
            // Drops that are not files are left unhandled, so the composer still receives dragged
            // text.
            if (DroppedFiles(e.Data) is not { Length: > 0 } files)
            {
                return;
            }
            e.Handled = true;
            _model.AddFiles(files);
            // The window is activated and the caret placed at the end of the composer, so the user
            // can type right after dropping.
            Activate();
            FocusComposerEnd();
        };
    }

    private void OnFileDragOver(object sender, DragEventArgs e)
    {
        if (DroppedFiles(e.Data) is not { Length: > 0 })
        {
            return; // 不是文件（比如拖的是文字），交给输入框自己处理
        }
        // When attaching is not allowed, the drop is refused with None, and the overlay shows the
        // refusal text instead.
        e.Effects = _model.CanAttach ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
        _dropHide.Stop();
        ShowDropHighlight(_model.CanAttach);
    }

    /// <summary>
    /// GetData can throw COMException or InvalidOperationException when the drag data cannot be
    /// read; both count as no files, as does data that is not a string array.
    /// </summary>
    private static string[]? DroppedFiles(IDataObject data)
    {
        try
        {
            return data.GetDataPresent(DataFormats.FileDrop) ? data.GetData(DataFormats.FileDrop) as string[] : null;
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException)
        {
            return null;
        }
    }

    private void ShowDropHighlight(bool accepts)
    {
        var text = accepts ? "松开即可添加附件" : "这里暂不支持添加附件";
        // An existing overlay is reused, so only its text changes when CanAttach flips in the
        // middle of a drag.
        if (_dropHighlight is { Child: TextBlock shown })
        {
            shown.Text = text;
            return;
        }
        var label = new TextBlock
        {
            Text = text,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Resource references make the text and border follow theme changes while the overlay is
        // up.
        label.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        var highlight = new Border
        {
            Margin = new Thickness(12),
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(2),
            IsHitTestVisible = false,
            Child = label,
        };
        highlight.SetResourceReference(Border.BorderBrushProperty, "Accent");
        highlight.Background = Tinted("Accent", 0.08);
        // A Grid without definitions reports a count of 0 but still has one implicit row and
        // column, and a span of 0 is rejected, hence the minimum of 1.
        Grid.SetRowSpan(highlight, Math.Max(1, ChatArea.RowDefinitions.Count));
        Grid.SetColumnSpan(highlight, Math.Max(1, ChatArea.ColumnDefinitions.Count));
        // The high Z index lifts it above the chat content. IsHitTestVisible false lets the drag
        // events still reach the elements beneath.
        Panel.SetZIndex(highlight, 900);
        ChatArea.Children.Add(highlight);
        _dropHighlight = highlight;
    }

    private void ClearDropHighlight()
    {
        if (_dropHighlight is not { } highlight)
        {
            return;
        }
        // The field is cleared before removal, so a later ShowDropHighlight builds a new overlay.
        _dropHighlight = null;
        (highlight.Parent as Panel)?.Children.Remove(highlight);
    }

    // ===================================================================================
    //                                   群聊邀请浮卡
    // ===================================================================================

    private void HookGroupInvites()
    {
        // After subscribing, one immediate run shows any invites that were already waiting.
        _model.GroupInvitesChanged += UpdateGroupInviteCard;
        UpdateGroupInviteCard();
    }

    /// <summary>和协作邀请同一种浮卡：最早的一条摆出来，其余的计数；处理过的不再出现，全处理完就淡出。</summary>
    private void UpdateGroupInviteCard()
    {
        // Invites whose group id is in _groupInviteDone have been handled in this session and are
        // filtered out.
        var waiting = _model.PendingGroupInvites
            .Where(invite => !_groupInviteDone.Contains(invite.GroupId))
            .ToList();
        if (waiting.Count == 0)
        {
            if (_groupInviteCard is not { } old)
            {
                return;
            }
            // The error is reset with the card, so a later card starts without the old message.
            _groupInviteCard = null;
            _groupInviteError = null;
            var fade = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(140));
            fade.Completed += (_, _) => (old.Parent as Panel)?.Children.Remove(old);
            // The fading card stops taking clicks at once, and the Completed handler removes it
            // after 140 ms.
            old.IsHitTestVisible = false;
            old.BeginAnimation(OpacityProperty, fade);
            return;
        }
        // Fade-in only happens when the card is newly created; an existing card just swaps its
        // body.
        var first = _groupInviteCard is null;
        var card = _groupInviteCard ??= CreateInviteCardHost();
        // 协作邀请卡在时排到它下面。
        var top = _inviteCard is { } spaces ? 64 + spaces.ActualHeight + 12 : 64;
        card.Margin = new Thickness(0, top, TranscriptTopPadding, 0);
        AutomationProperties.SetName(card, "群聊邀请");
        // The body shows the first waiting invite plus the count of the others; 3 waiting gives
        // the first invite and 2.
        card.Child = GroupInviteBody(waiting[0], waiting.Count - 1);
        if (!first)
        {
            return;
        }
        card.Opacity = 0;
        var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        card.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease });
    }

    // ===================================================================================
    //                                   头部动画
    // ===================================================================================

    /// <summary>头部换排版后的平移补间：每帧按 <see cref="HeaderShiftEase"/> 从起点收回零。</summary>
    private void OnHeaderPillSlideFrame(object? sender, EventArgs e)
    {
        // Without RenderingEventArgs the time is zero, so elapsed time only advances between real
        // render frames.
        var now = (e as RenderingEventArgs)?.RenderingTime ?? TimeSpan.Zero;
        // 同一帧 Rendering 可能来不止一次，只按时间差前进。
        if (_pillSlideLastFrame is { } last && now > last)
        {
            _pillSlideElapsed += (now - last).TotalMilliseconds;
        }
        _pillSlideLastFrame = now;
        // Example: at half the duration, progress is 0.5 and X = from × (1 − Ease(0.5)), reaching
        // 0 at progress 1.
        var progress = Math.Clamp(_pillSlideElapsed / HeaderShiftDuration.TimeSpan.TotalMilliseconds, 0, 1);
        HeaderPillShift.X = _pillSlideFrom * (1 - HeaderShiftEase.Ease(progress));
        if (progress < 1)
        {
            return;
        }
        // X is snapped to exactly 0 and the handler unsubscribes, so nothing runs per frame after
        // the slide ends.
        HeaderPillShift.X = 0;
        _pillSliding = false;
        CompositionTarget.Rendering -= OnHeaderPillSlideFrame;
    }

    /// <summary>标题宽度的滑动：每帧按 <see cref="HeaderShiftEase"/> 从旧宽度过渡到新宽度。</summary>
    private void OnHeaderTitleWidthFrame(object? sender, EventArgs e)
    {
        var now = (e as RenderingEventArgs)?.RenderingTime ?? TimeSpan.Zero;
        if (_titleWidthLastFrame is { } last && now > last)
        {
            _titleWidthElapsed += (now - last).TotalMilliseconds;
        }
        _titleWidthLastFrame = now;
        // 拖边框改大小开始了，立刻落到目标宽度。
        var progress = _liveResizing ? 1 : Math.Clamp(_titleWidthElapsed / HeaderShiftDuration.TimeSpan.TotalMilliseconds, 0, 1);
        // Example: from 200 to 320 with an eased value of 0.25 gives a MaxWidth of 230.
        HeaderTitle.MaxWidth = _titleWidthFrom + (_titleWidthTo - _titleWidthFrom) * HeaderShiftEase.Ease(progress);
        if (progress < 1)
        {
            return;
        }
        // Snapped to the exact target before stopping, so the last frame leaves no rounding
        // residue.
        HeaderTitle.MaxWidth = _titleWidthTo;
        StopHeaderTitleWidth();
    }

    // ===================================================================================
    //                              工作空间：两栏都留够地方
    // ===================================================================================

    /// <summary>工作空间刚打开：窗口不够宽就往外撑（不出当前屏幕），还不够再让检查器收窄。</summary>
    private void EnsureWorkspaceRoom()
    {
        // Does nothing unless the workspace pane is open.
        if (!_model.IsWorkspacePaneOpen)
        {
            return;
        }
        // The first time through, the inspector's current width is taken as the user's width.
        if (double.IsNaN(_sidePanelWidth) && double.IsFinite(InspectorPanel.Width))
        {
            _sidePanelWidth = InspectorPanel.Width;
        }
        // Only a normal-state window is widened; a maximized one already fills its screen.
        if (WindowState == WindowState.Normal)
        {
            var pane = double.IsFinite(_sidePanelWidth) ? _sidePanelWidth : WorkspacePaneMinWidth;
            // Example: sidebar 260 + chat 420 + pane 360 = 1040. A 900-wide window grows to 1040,
            // or to the area's width if that is smaller.
            var needed = _model.SidebarPaneWidth + WorkspaceChatMinWidth + pane;
            if (ActualWidth < needed)
            {
                var handle = new WindowInteropHelper(this).Handle;
                var screen = handle != IntPtr.Zero ? WinForms.Screen.FromHandle(handle) : WinForms.Screen.PrimaryScreen;
                var dpi = VisualTreeHelper.GetDpi(this);
                // With no screen, the area starts at 0 and its width comes from
                // SystemParameters.WorkArea.
                var areaLeft = (screen?.WorkingArea.Left ?? 0) / dpi.DpiScaleX;
                var areaWidth = (screen?.WorkingArea.Width ?? (int)SystemParameters.WorkArea.Width) / dpi.DpiScaleX;
                var width = Math.Min(needed, areaWidth);
                Width = width;
                // The window is moved left so its right edge stays inside the area, but never past
                // the area's left edge.
                if (Left + width > areaLeft + areaWidth)
                {
                    Left = Math.Max(areaLeft, areaLeft + areaWidth - width);
                }
            }
        }
        // The flex runs at Loaded, after the new width has been laid out.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, EnforceWorkspaceFlex);
    }

    /// <summary>
    /// 检查器开着时对话栏不少于 <see cref="WorkspaceChatMinWidth"/>：不够就让检查器收窄（不低于
    /// <see cref="WorkspacePaneMinWidth"/>），地方宽出来再还给检查器，回到用户定的宽度为止。
    /// </summary>
    private void EnforceWorkspaceFlex()
    {
        // An auto (non-finite) inspector width or a hidden inspector leaves the layout alone.
        if (!_model.ShowsInspector || !InspectorPanel.IsVisible || !double.IsFinite(InspectorPanel.Width))
        {
            return;
        }
        if (double.IsNaN(_sidePanelWidth))
        {
            _sidePanelWidth = InspectorPanel.Width;
        }
        var chat = TranscriptList.ActualWidth;
        // A zero width means layout has not run yet, so nothing is adjusted.
        if (chat <= 0)
        {
            return;
        }
        var pane = InspectorPanel.Width;
        double target;
        // Examples: chat 380 with pane 400 gives max(280, 400 − 40) = 360. Chat 500, pane 300 and
        // a user width of 360 give min(360, 300 + 80) = 360.
        if (chat < WorkspaceChatMinWidth)
        {
            target = Math.Max(WorkspacePaneMinWidth, pane - (WorkspaceChatMinWidth - chat));
        }
        else if (pane < _sidePanelWidth)
        {
            target = Math.Min(_sidePanelWidth, pane + (chat - WorkspaceChatMinWidth));
        }
        else
        {
            return;
        }
        // The 0.5 tolerance avoids setting Width again for sub-unit rounding differences.
        if (Math.Abs(target - pane) > 0.5)
        {
            InspectorPanel.Width = target;
        }
    }

    /// <summary>记下检查器现在的宽度，作为之后收窄再还原的目标（窗口偏好里没有这一项，只在这次运行里记着）。</summary>
    private void PersistSidePanelWidths()
    {
        // Widths below the minimum are never recorded as the user's width.
        if (double.IsFinite(InspectorPanel.Width) && InspectorPanel.Width >= WorkspacePaneMinWidth)
        {
            _sidePanelWidth = InspectorPanel.Width;
        }
    }

    // ===================================================================================
    //                              对话区与输入框的几何
    // ===================================================================================

    /// <summary>输入框浮在对话列表下沿上时，列表底部留出被盖住的那一截，最后一条不被挡住。</summary>
    private void SyncInputOverlap()
    {
        if (Transcript is not { } transcript || transcript.ActualHeight <= 0)
        {
            return;
        }
        // Example: transcript 600 tall, composer top at 520, composer 120 tall gives min(120, 80)
        // = 80 units of bottom padding.
        var overlap = 0.0;
        if (ComposerArea.IsVisible && ComposerArea.ActualHeight > 0)
        {
            try
            {
                var composerTop = ComposerArea.TranslatePoint(new Point(0, 0), transcript).Y;
                // A composer lying entirely below the transcript gives 0 rather than a negative
                // overlap.
                overlap = Math.Max(0, Math.Min(ComposerArea.ActualHeight, transcript.ActualHeight - composerTop));
            }
            catch (InvalidOperationException)
            {
                return; // 两者不在同一棵树里（模板还没套上）
            }
        }
        // Changes within half a unit are skipped, which avoids a padding and layout loop.
        if (Math.Abs(transcript.Padding.Bottom - overlap) <= 0.5)
        {
            return;
        }
        transcript.Padding = new Thickness(transcript.Padding.Left, transcript.Padding.Top, transcript.Padding.Right, overlap);
        // The padding change moves the end of the content, so when _sticky reports pinned the view
        // scrolls back to the end.
        if (_sticky.IsPinned)
        {
            ScrollToEnd(false);
        }
    }

    /// <summary>气泡宽度按对话视口算：把视口宽度报给视图模型（拖侧栏期间它自己先压着）。</summary>
    private void SyncUserBubbleWidth()
    {
        // ViewportWidth excludes the scrollbar; before the template exists, the list's own width
        // is used. Nothing is reported while the width is zero.
        var width = Transcript is { ViewportWidth: > 0 } transcript ? transcript.ViewportWidth : TranscriptList.ActualWidth;
        if (width > 0)
        {
            _model.ReportTranscriptWidth(width);
        }
    }

    // ===================================================================================
    //                              粘贴：图片和文件变成附件
    // ===================================================================================

    private void OnComposerPasteCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        // Only pastes with files or an image are claimed. Such a paste is disabled when attaching
        // is not allowed, rather than pasted as text.
        if (e.Command != ApplicationCommands.Paste || !ClipboardHasAttachment())
        {
            return; // 文字照常由输入框自己粘
        }
        e.CanExecute = _model.CanAttach;
        e.Handled = true;
    }

    private void OnComposerPasteExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        if (e.Command != ApplicationCommands.Paste || !ClipboardHasAttachment())
        {
            return;
        }
        e.Handled = true;
        // Fire-and-forget; PasteAttachmentAsync catches its own expected failures.
        _ = PasteAttachmentAsync();
    }

    private int _pasteSequence;

    /// <summary>剪贴板被别的程序占着时按 ClipboardReadRetry 的节奏重读；等的时候又粘了一次，这一次作废。</summary>
    private async Task PasteAttachmentAsync()
    {
        // Each paste takes a new number. The predicate passed to ReadAsync is true only while this
        // paste is still the latest one.
        var sequence = ++_pasteSequence;
        try
        {
            var pasted = await EllaRa.Core.Chat.ClipboardReadRetry.ReadAsync<object>(ReadClipboardAttachment, () => sequence == _pasteSequence);
            // A file list goes straight to AddFiles; PNG bytes or a captured bitmap go through a
            // temporary file.
            if (pasted is string[] files)
            {
                _model.AddFiles(files);
            }
            else if (pasted is not null)
            {
                await AttachClipboardImageAsync(pasted);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or System.Runtime.InteropServices.ExternalException or OutOfMemoryException)
        {
            // 重读了 ClipboardReadRetry.MaxAttempts 次还被占着：这次粘贴作罢。
            DiagnosticLog.Write("paste", "clipboard busy: " + ex.GetType().Name);
        }
    }

    /// <summary>剪贴板上的附件：文件列表，过了 ClipboardPng 检查的 PNG 字节，或者抄出来的位图；都没有是 null。</summary>
    private static object? ReadClipboardAttachment()
    {
        if (Clipboard.ContainsFileDropList())
        {
            // A non-empty file list wins. An empty one returns null without looking for image
            // data.
            var files = Clipboard.GetFileDropList().Cast<string>().ToArray();
            return files.Length > 0 ? files : null;
        }
        // 截图工具多半另放一份 PNG：结构完整就原样存下，透明也保住。
        if (Clipboard.GetData("PNG") is MemoryStream stream && EllaRa.Core.Chat.ClipboardPng.TryExtractValidPng(stream.ToArray(), out var png))
        {
            return png;
        }
        // Used when no file list and no valid PNG were found; it returns null when there is no
        // image.
        return CaptureClipboardBitmap();
    }

    /// <summary>
    /// Clipboard access can throw while another process holds it, and that counts as no attachment.
    /// </summary>
    private static bool ClipboardHasAttachment()
    {
        try
        {
            return Clipboard.ContainsFileDropList() || Clipboard.ContainsImage();
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or System.Runtime.InteropServices.ExternalException)
        {
            return false;
        }
    }

    /// <summary>剪贴板上的位图抄成 Bgra32 像素，和剪贴板的内存脱开。</summary>
    private static CapturedClipboardBitmap? CaptureClipboardBitmap()
    {
        // Missing or zero-sized images give null.
        if (Clipboard.GetImage() is not { PixelWidth: > 0, PixelHeight: > 0 } image)
        {
            return null;
        }
        // Pbgra32 is kept unconverted with a premultiplied flag, so the PNG is later rebuilt in
        // the same format; other formats are converted to Bgra32.
        var premultiplied = image.Format == PixelFormats.Pbgra32;
        BitmapSource converted = image.Format == PixelFormats.Bgra32 || premultiplied
            ? image
            : new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
        // Four bytes per pixel. Example: 100×50 gives a stride of 400 and a 20000-byte buffer.
        var stride = converted.PixelWidth * 4;
        var pixels = new byte[stride * converted.PixelHeight];
        converted.CopyPixels(pixels, stride, 0);
        if (EllaRa.Core.Chat.ClipboardPng.PromoteAllZeroAlphaToOpaque(pixels))
        {
            DiagnosticLog.Write("paste", "clipboard bitmap alpha was all zero: made opaque");
        }
        // A DPI that is zero or negative falls back to 96.
        return new CapturedClipboardBitmap(
            converted.PixelWidth, converted.PixelHeight,
            image.DpiX > 0 ? image.DpiX : 96, image.DpiY > 0 ? image.DpiY : 96,
            pixels, stride, premultiplied);
    }

    /// <summary>后台线程写成 PNG 临时文件（PNG 字节原样写，位图重新编码），回到界面线程挂上附件；没挂上的临时文件删掉。</summary>
    private async Task AttachClipboardImageAsync(object image)
    {
        // The temporary path is chosen on the UI thread before the background work starts.
        var path = ImageFiles.NewPastePath();
        var written = await Task.Run(() =>
        {
            // PNG bytes are written unchanged; an IO or access failure logs and returns false.
            if (image is byte[] png)
            {
                try
                {
                    File.WriteAllBytes(path, png);
                    return true;
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    DiagnosticLog.Write("paste", "clipboard png not written: " + error.GetType().Name);
                    return false;
                }
            }
            // Anything other than a byte array is treated as a captured bitmap; the cast would
            // throw for any other type.
            var captured = (CapturedClipboardBitmap)image;
            var bitmap = BitmapSource.Create(
                captured.Width, captured.Height, captured.DpiX, captured.DpiY,
                captured.IsPremultiplied ? PixelFormats.Pbgra32 : PixelFormats.Bgra32,
                null, captured.BgraPixels, captured.Stride);
            // Freezing lets the bitmap built on the worker thread be encoded there.
            bitmap.Freeze();
            return ImageFiles.WritePng(bitmap, path);
        });
        // On failure, a warning is shown and no attachment is attempted.
        if (!written)
        {
            _model.Warning = "粘贴的图片没存下来，换个方式再试";
            return;
        }
        _model.AddFiles([path]);
        // If AddFiles did not keep the path (compared case-insensitively, like Windows paths), the
        // temporary file is deleted so it does not linger.
        if (!_model.Attachments.Any(item => string.Equals(item.Value.Path, path, StringComparison.OrdinalIgnoreCase)))
        {
            ImageFiles.TryDelete(path);
        }
    }

    // ===================================================================================
    //                                   小工具
    // ===================================================================================

    private static T? Ancestor<T>(DependencyObject node) where T : DependencyObject
    {
        // The walk starts at the parent, so the node itself is never returned; it returns null
        // when no ancestor matches.
        for (var current = VisualTreeHelper.GetParent(node); current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is T found)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>
    /// Lazy depth-first pre-order walk that excludes the root. Matches nested inside other matches
    /// are yielded too.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T found)
            {
                yield return found;
            }
            foreach (var deeper in Descendants<T>(child))
            {
                yield return deeper;
            }
        }
    }
}
