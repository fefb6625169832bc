/*
 * The chat-pane half of the main view model turns the session's messages into transcript rows in
 * Rows and drives the composer: draft text, reply quote and attachments. It also covers sending,
 * putting a failed send back into the composer, and saving a draft per conversation. It exposes
 * the selected agent's working, stop and progress state. Most changes end by raising a fixed group
 * of properties (RaiseHistoryState, RaiseEmpty, RefreshComposer, UpdateBusyText) and refreshing
 * commands, so bindings re-read the derived values. Sending clears the composer under
 * _restoringDraft, awaits the core in SendComposedAsync, and guards double sends with _sendFlights
 * keyed by ComposerKey plus a content fingerprint. Collaboration views reuse the same Rows,
 * switched through ExchangePeerId and re-rendered by SyncMessages.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using EllaRa.App.Services;
using EllaRa.App.Views;
using EllaRa.Core.App;
using EllaRa.Core.Chat;
using EllaRa.Core.Protocol;
using Microsoft.Win32;

namespace EllaRa.App.ViewModels;

/// <summary>
/// 聊天区：会话记录、输入框、发送 / 停止 / 重试、历史翻页、草稿、进度条、协作记录。
/// </summary>
public sealed partial class MainViewModel
{
    // ---- 字段 ----

    /// <summary>活的聊天记录就是 <see cref="Rows"/> 本身（存档 / 协作视图也在同一个列表里重放）。</summary>
    private ObservableCollection<TranscriptRow> _chatItems => Rows;

    /// <summary>当前会话最近一次从核心取到的消息（MessagesChanged 时刷新）。</summary>
    private IReadOnlyList<ChatMessage> _messages = Array.Empty<ChatMessage>();

    /// <summary>等对方回复期间，转圈至少保持到这个时刻，免得一停一转地闪。</summary>
    private DateTimeOffset _workingHeldUntil = DateTimeOffset.MinValue;

    /// <summary>还有协作轮次在跑：通话画面的归属要每秒重算，直到它们都结束。</summary>
    private bool _collaborationAttributionPending;

    /// <summary>每个 Agent 当前的活动（正在搜索 / 写文件…），给工作标签用。</summary>
    private readonly Dictionary<string, AgentActivity> _activities = new(StringComparer.Ordinal);

    /// <summary>
    /// Raw text being replied to, while ReplyQuote holds its send form. It is cleared whenever
    /// ReplyQuote becomes null, and the ReplyTarget getter falls back to the quote when this is
    /// null.
    /// </summary>
    private string? _replyTarget;
    /// <summary>
    /// Created once on first access and cached, so every read of ExchangeView returns the same
    /// default view over ExchangeItems.
    /// </summary>
    private ICollectionView? _exchangeView;

    /// <summary>等对方回复时转圈至少保持这么久。</summary>
    private static readonly TimeSpan PauseHold = TimeSpan.FromSeconds(2);

    /// <summary>只给最新这么多条消息解码图片，更早的滚到时再载。</summary>
    private const int HistoryImageWindow = 40;

    // ---- 事件 / 命令 ----

    /// <summary>引用或预填了内容，输入框该拿到焦点并把光标放到末尾。</summary>
    public event Action? QuoteRequested;

    public RelayCommand ToggleProgressCommand { get; private set; } = null!;
    private RelayCommand? _upForkCommand;
    /// <summary>回到这一轮开始的地方。</summary>
    public RelayCommand UpForkCommand => _upForkCommand ??= new RelayCommand(UpFork, () => Rows.OfType<MessageItem>().Any(item => item.IsUser));
    public RelayCommand CloseExchangeCommand { get; private set; } = null!;
    public RelayCommand<string?> OpenExchangeCommand { get; private set; } = null!;

    // ---- 会话标识 ----

    /// <summary>输入框归属的会话键：群聊是 group:…，单聊是 live:agentId；没有会话时为 null。</summary>
    public string? ComposerKey => _selectedGroupId is { } groupId
        ? GroupChat.RowId(groupId)
        : SelectedAgent is { } agent ? ConversationItem.LiveId(agent.Id) : null;

    /// <summary>发送 / 停止针对的那只 Agent。</summary>
    public string RequestTarget => SelectedAgent?.Id ?? _session.CurrentAgentId ?? string.Empty;

    /// <summary>本地保存的会话（看存档，或只在本机的群聊）：没有服务端历史可翻。</summary>
    public bool IsLocalSession => _viewingArchiveId is not null || (_selectedGroupId is not null && !IsServerGroup);

    /// <summary>正在看一段已结束的存档对话。</summary>
    public bool IsHistorical => _viewingArchiveId is not null;

    /// <summary>主窗格里是某只 Bot 的活对话（不是群聊、存档或协作视图）。</summary>
    public bool IsMainBotMessage => IsAgentConversation && IsLiveConversation;

    // ---- 会话记录 ----

    public bool HasMessages => Rows.OfType<MessageItem>().Any();

    /// <summary>
    /// The setter acts only on a real change, because Set returns false when the value is the same.
    /// Only then are the work phase and busy text re-raised, since IsWorking reads this flag.
    /// </summary>
    public bool IsStreaming
    {
        get => _isStreaming;
        private set
        {
            if (!Set(ref _isStreaming, value)) return;
            RaiseWorkPhase();
            UpdateBusyText();
        }
    }

    /// <summary>还排在队里没发出去的消息条数。</summary>
    public int QueuedCount
    {
        get => _queuedCount;
        private set => Set(ref _queuedCount, value);
    }

    /// <summary>消息变了：取最新消息，重排会话记录。</summary>
    private void Rebuild()
    {
        // The message list is re-fetched only when an agent is selected. With no agent, the
        // previously fetched list stays in _messages and the rows are still re-synced.
        if (SelectedAgent is { } agent) _messages = _session.MessagesOf(agent.Id);
        SyncMessages();
        RaiseHistoryState();
        RaiseEmpty();
        RefreshComposer();
    }

    /// <summary>不改数据，只按当前状态重画会话记录（目录到了、删除失败回滚等）。</summary>
    private void UpdateTimeline()
    {
        // Forgets which exchange was last rendered, so SyncMessages starts from no rendered
        // exchange. EnterExchange and CloseExchange do the same before syncing.
        _renderedExchangeKey = null;
        SyncMessages();
        RaiseEmpty();
        UpdateBusyText();
    }

    /// <summary>合并后的一次刷新（未读计数、定时过期都走这里）。</summary>
    private void FlushMessages()
    {
        // Stops the coalescing timer first, so it does not fire again for changes this call
        // already flushes.
        _coalesce.Stop();
        SyncMessages();
        SyncConversations();
        RaiseWorkPhase();
    }

    /// <summary>定时清理：过期的协作、过期的工作态、早该结束的流式消息。</summary>
    private void PruneExpired(bool settleStreaming)
    {
        var now = DateTimeOffset.Now;
        _exchange.Expire(now);
        _session.ExpireStaleWork();
        // The caller decides whether this pass also finalizes streaming messages that have run too
        // long. Collaboration and work-state expiry happen on every pass.
        if (settleStreaming) _session.SettleStaleStreaming();
        // The hold is compared against UtcNow, the same clock IsWorking uses. Once it has passed,
        // it is reset to MinValue and the work phase is raised once, so the spinner can drop even
        // when no other event arrives.
        if (_workingHeldUntil != DateTimeOffset.MinValue && DateTimeOffset.UtcNow >= _workingHeldUntil)
        {
            _workingHeldUntil = DateTimeOffset.MinValue;
            RaiseWorkPhase();
        }
    }

    /// <summary>只给最新的一段消息解码图片。</summary>
    private void PruneHistoryImages()
    {
        // Reverse then Take selects the newest rows. With 100 message rows, rows 61–100 begin
        // loading and rows 1–60 are left alone. Nothing here unloads images that were already
        // loaded.
        foreach (var item in Rows.OfType<MessageItem>().Reverse().Take(HistoryImageWindow))
            foreach (var attachment in item.Attachments)
                attachment.BeginLoad();
    }

    /// <summary>本地线程的文件变了：让每条消息的图片重新载入。</summary>
    private void LoadImages()
    {
        // Unlike PruneHistoryImages there is no window: after local files change, every row's
        // attachments start loading again.
        foreach (var item in Rows.OfType<MessageItem>())
            foreach (var attachment in item.Attachments)
                attachment.BeginLoad();
    }

    /// <summary>本地线程（存档 / 本机群聊）整段重读。</summary>
    private Task ReloadLocalThreadAsync()
    {
        // Runs on the dispatcher because Rows is bound to the UI, and hands back the operation's
        // task so callers can await the reload. If the archive being viewed no longer exists, the
        // archive view is closed instead of re-rendered.
        return _dispatcher.InvokeAsync(() =>
        {
            if (_viewingArchiveId is { } id && _archive.Thread(id) is null)
            {
                ViewArchive(null, true);
                return;
            }
            // Both rendered keys are cleared so the following SyncMessages does not treat the
            // archive or local group as already shown.
            _renderedArchiveId = null;
            _renderedGroupKey = null;
            SyncMessages();
            LoadImages();
            RaiseEmpty();
        }).Task;
    }

    /// <summary>存档变了（不在本地线程里时）：侧栏的历史对话和当前选中的存档跟着刷新。</summary>
    private void RefreshHistoryForSelection()
    {
        // Same missing-archive check as ReloadLocalThreadAsync, but it also tells the user, and it
        // runs on the caller's thread without a dispatcher hop.
        if (_viewingArchiveId is { } id && _archive.Thread(id) is null)
        {
            ViewArchive(null, true);
            Warning = "这条历史对话已经不在了";
        }
        SyncConversations();
        RaiseHistoryState();
    }

    // ---- 历史翻页 ----

    public bool CanLoadOlder => IsServerGroup
        ? _session.CanLoadOlderGroup(_selectedGroupId!)
        : !IsGroupConversation && IsLiveConversation && SelectedAgent is { } agent && _session.CanLoadOlder(agent.Id);

    /// <summary>
    /// For a server group the group's own loader flag is used. A single chat uses the one
    /// session-wide flag, and a local group always reports false.
    /// </summary>
    public bool IsLoadingOlder => IsServerGroup
        ? _session.IsGroupLoadingOlder(_selectedGroupId!)
        : !IsGroupConversation && _session.IsLoadingOlder;

    /// <summary>这段记录还在跟服务端同步。</summary>
    public bool IsSyncing => IsServerGroup
        ? _session.IsGroupSyncing(_selectedGroupId!)
        : !IsGroupConversation && IsLiveConversation && SelectedAgent is { } agent && _session.IsSyncingHistory(agent.Id);

    /// <summary>同步没跟上，显示的记录可能不是最新。</summary>
    public bool ShowsHistoryStale => !IsGroupConversation && IsLiveConversation
        && SelectedAgent is { } agent && _session.IsHistoryStale(agent.Id);

    /// <summary>往上翻一页更早的记录。</summary>
    private async Task LoadOlderAsync()
    {
        // The group id is read once up front and used for the call. If the group chat is not a
        // server group, the session's agent history loader runs instead.
        if (!CanLoadOlder) return;
        var groupId = _selectedGroupId;
        RaiseHistoryState();
        try
        {
            if (IsServerGroup && groupId is not null) await _session.LoadOlderGroupAsync(groupId);
            else await _session.LoadOlderAsync();
        }
        finally
        {
            // Raised again in finally, so the loading state clears even when the load throws.
            RaiseHistoryState();
        }
    }

    private void RaiseHistoryState()
    {
        // Raises every history-related property together and refreshes both commands whose
        // can-execute reads them, so the pager and the return-to-live button stay consistent.
        Raise(nameof(IsSyncing));
        Raise(nameof(ShowsHistoryStale));
        Raise(nameof(CanLoadOlder));
        Raise(nameof(IsLoadingOlder));
        Raise(nameof(IsHistorical));
        Raise(nameof(IsLocalSession));
        LoadOlderCommand.Refresh();
        ReturnToLiveCommand.Refresh();
    }

    // ---- 空态 / 引导 ----

    private void RaiseEmpty()
    {
        Raise(nameof(HasMessages));
        Raise(nameof(ShowsJumpToLatest));
        UpForkCommand?.Refresh();
    }

    private void RaiseStarter()
    {
        // Unlike RaiseEmpty, this also re-reads composer visibility and hint, both of which depend
        // on IsStartingNewConversation.
        Raise(nameof(HasMessages));
        Raise(nameof(ShowsComposer));
        Raise(nameof(ComposerHint));
        Raise(nameof(IsStartingNewConversation));
    }

    // ---- 输入框 ----

    public bool ShowsComposer => IsLiveConversation && (HasAgent || IsGroupConversation);

    /// <summary>输入框下面的提示：群聊不能发时说明原因，开新对话时说明在等。</summary>
    public string ComposerHint
    {
        get
        {
            // Order of precedence: a server group's block reason wins, then starting a new
            // conversation, then being offline, then the keyboard hint. For example, offline while
            // a new conversation is starting shows the starting text.
            if (IsServerGroup && _session.GroupSendBlockedReason(_selectedGroupId!) is { Length: > 0 } blocked) return blocked;
            if (IsStartingNewConversation) return "正在开始新对话…";
            if (!IsConnected) return "没连上服务器，发出的消息连上后自动送出";
            return IsGroupConversation ? "Enter 发送，Shift+Enter 换行，@ 可以只问其中一个" : "Enter 发送，Shift+Enter 换行";
        }
    }

    public bool HasAttachments => Attachments.Count > 0;

    /// <summary>输入框里的占位文字：语音中说识别状态，只读群说原因，否则说发给谁。</summary>
    public string Placeholder => VoicePlaceholder ?? GroupReadOnlyReason
        ?? (IsGroupConversation ? $"发到「{VisibleTitle}」" : HasAgent ? $"发消息给 {VisibleTitle}" : "先选一个助手");

    // 消息正文里要标出来的 @ 名字：整份名册，名册一变（_mentionNames = null）就重算。
    private IReadOnlyList<MentionName> MentionNames() =>
        _mentionNames ??= Agents.Select(agent => new MentionName(agent.Id, agent.DisplayName)).ToList();

    /// <summary>引用条上的文字（发送时作为引用前缀）。</summary>
    public string? ReplyQuote
    {
        get => _replyQuote;
        set
        {
            // Does nothing when the value is unchanged. Setting null also drops _replyTarget, so
            // clearing the quote cancels the whole reply, and every real change schedules a draft
            // save.
            if (!Set(ref _replyQuote, value)) return;
            if (value is null) _replyTarget = null;
            Raise(nameof(HasReplyQuote));
            Raise(nameof(ReplyTarget));
            CancelReplyCommand?.Refresh();
            SendCommand?.Refresh();
            ScheduleDraftSave();
        }
    }

    /// <summary>正在回复的那段文字；置空就是取消回复。</summary>
    public string? ReplyTarget
    {
        // Falls back to the quote when no separate target is held, for example after RestoreDraft
        // or a refill sets only ReplyQuote.
        get => _replyTarget ?? _replyQuote;
        set
        {
            // The raw text is stored before ReplyQuote is set. Assigning null ends up clearing
            // both through the ReplyQuote setter.
            _replyTarget = value;
            ReplyQuote = value is null ? null : MessageQuote.ForSend(value);
        }
    }

    /// <summary>
    /// An empty string counts as no quote, the same as null.
    /// </summary>
    public bool HasReplyQuote => !string.IsNullOrEmpty(_replyQuote);

    /// <summary>引用一条消息来回复。</summary>
    private void Quote(MessageItem item)
    {
        // Only live conversations can be quoted. Any quote already inside the message is stripped
        // by MessageQuote.Body, line breaks become spaces and the ends are trimmed, so "a\nb "
        // becomes "a b", and a blank body quotes nothing.
        if (!IsLiveConversation || item is null) return;
        var text = MessageQuote.Body(item.Text).ReplaceLineEndings(" ").Trim();
        if (text.Length == 0) return;
        ReplyTarget = text;
        QuoteRequested?.Invoke();
    }

    private bool CanSend()
    {
        // Sending is blocked while a send for this same conversation key is still in flight; the
        // remaining rules are left to ComposerSend.CanSend. Attachments count for a group only
        // when it is a server group and the session supports group attachments.
        var key = ComposerKey;
        var groupAcceptsAttachments = IsServerGroup && _session.SupportsGroupAttachments;
        return !_sendFlights.IsInFlight(key)
            && ComposerSend.CanSend(IsLiveConversation, IsConnected, IsStartingNewConversation,
                key is not null, IsGroupConversation, IsRelayBusy,
                !string.IsNullOrWhiteSpace(Draft), HasAttachments, groupAcceptsAttachments);
    }

    /// <summary>这个会话现在能挂附件（单聊，或支持附件的服务端群聊）。</summary>
    public bool CanAttach => ComposerSend.CanAttach(IsLiveConversation, IsGroupConversation, IsServerGroup,
        _session.SupportsGroupAttachments) && (HasAgent || IsGroupConversation);

    /// <summary>
    /// A screenshot also needs a free slot below FileAttach.MaxCount, because it adds a file.
    /// </summary>
    private bool CanAttachScreenshot() => CanAttach && Attachments.Count < FileAttach.MaxCount;

    /// <summary>一条 Agent 间协作正在发出。</summary>
    public bool IsRelayBusy => _session.IsRelayBusy;

    /// <summary>输入框相关的按钮和提示全部重读。</summary>
    private void RefreshComposer()
    {
        // Re-reads every composer-related property and refreshes each composer command. Callers
        // run it after any change to draft, quote, attachments, connection or work state.
        Raise(nameof(ShowsComposer));
        Raise(nameof(ComposerHint));
        Raise(nameof(CanAttach));
        Raise(nameof(HasAttachments));
        Raise(nameof(HasReplyQuote));
        Raise(nameof(ShowsStopButton));
        Raise(nameof(IsStartingNewConversation));
        SendCommand?.Refresh();
        AttachCommand?.Refresh();
        ScreenshotCommand?.Refresh();
        ScreenshotHiddenCommand?.Refresh();
        AbortCommand?.Refresh();
        CancelReplyCommand?.Refresh();
    }

    /// <summary>把输入框里的内容发出去：单聊走 SendAsync，群聊走群发。</summary>
    private void SendFromComposer()
    {
        if (!CanSend() || ComposerKey is not { } key) return;
        var text = EllaRa.Core.Ui.ComposerLists.ToMarkdown(Draft ?? string.Empty);   // 输入框自己的 • 发出去时换成 Markdown 的 -
        if (ComposerSend.IsTooLong(text))
        {
            Warning = ComposerSend.TooLongWarning;
            return;
        }
        var quote = ReplyQuote;
        var files = Attachments.Select(item => item.Value).ToList();
        var now = DateTimeOffset.UtcNow;
        // The fingerprint covers text, quote and attachment ids. An identical send that
        // SameFingerprint judges too close to the last one is dropped silently.
        var fingerprint = ComposerSend.Fingerprint(text + "|" + quote, files.Select(file => file.Id));
        if (ComposerSend.SameFingerprint(_lastSendFingerprint, _lastSendAt, fingerprint, now)) return;
        // Begin refuses when this key already has a send in flight, a second guard after the
        // CanSend check. The fingerprint and time are recorded only once the flight has started.
        if (!_sendFlights.Begin(key)) return;
        _lastSendFingerprint = fingerprint;
        _lastSendAt = now;
        if (_notice.Sent(_viewingKey)) RaiseWarning();
        RememberSentCapsules(text);
        // 先清空输入框；没发出去再按 SendRefill 的规则放回来。
        _restoringDraft = true;
        try
        {
            Draft = string.Empty;
            ReplyQuote = null;
            Attachments.Clear();
        }
        finally { _restoringDraft = false; }
        PersistDraft();
        RefreshComposer();
        // Not awaited. The outcome is handled inside SendComposedAsync, and the group id is
        // captured now, so switching conversations mid-send does not redirect it.
        _ = SendComposedAsync(key, _selectedGroupId, text, quote, files);
    }

    /// <summary>
    /// Agent sends pass the quote separately to the session. Group sends fold it into the body with
    /// MessageQuote.Compose, then go to the server or local group path.
    /// </summary>
    private async Task SendComposedAsync(string key, string? groupId, string text, string? quote, IReadOnlyList<DraftAttachment> files)
    {
        bool sent;
        try
        {
            if (groupId is null)
            {
                sent = await _session.SendAsync(text, files, quote);
            }
            else
            {
                var body = quote is null ? text : MessageQuote.Compose(quote, text);
                sent = IsServerGroupId(groupId)
                    ? await SendServerGroupAsync(groupId, body, files)
                    : await SendGroupAsync(groupId, body, files);
            }
        }
        catch (Exception ex)
        {
            // Any exception is logged and treated as a failed send, so the refill logic below
            // still runs.
            DiagnosticLog.Fault("send", ex);
            sent = false;
        }
        finally
        {
            // The flight ends in finally, so this key can send again even after a throw.
            _sendFlights.End(key);
        }
        // Refills only on failure, only if the user is still on the same conversation, and only
        // when SendRefill allows it given what the composer now holds. Only agent sends get the
        // failure warning here.
        if (!sent && string.Equals(ComposerKey, key, StringComparison.Ordinal)
            && SendRefill.CanRefill(Draft ?? string.Empty, ReplyQuote, Attachments.Count))
        {
            _restoringDraft = true;
            try
            {
                Draft = text;
                ReplyQuote = quote;
                // New draft items are built from the original attachment values, because the old
                // items were removed from Attachments when the composer was cleared.
                foreach (var file in files) Attachments.Add(NewDraftItem(file));
            }
            finally { _restoringDraft = false; }
            if (groupId is null) WarnFor(key, SendRefill.FailedWarning);
        }
        RefreshComposer();
        // Scrolls to the bottom only after a successful send.
        if (sent) ScrollRequested?.Invoke(true);
    }

    /// <summary>重发一条失败的消息（单聊走 RetrySend，群聊走 RetryGroupSend）。</summary>
    private void RetrySend(MessageItem item)
    {
        // A server group's message is retried through the group retry, and anything else through
        // RetrySend. The warning depends on the connection, and rows are re-synced either way so
        // the delivery state updates.
        if (item is null) return;
        var retried = _selectedGroupId is not null && IsServerGroup
            ? _session.RetryGroupSend(item.MessageId)
            : _session.RetrySend(item.MessageId);
        if (!retried) WarnFor(ComposerKey ?? string.Empty, IsConnected ? "这条现在不能重发" : "连接恢复后再重发");
        SyncMessages();
    }

    /// <summary>服务端退回了一条消息：输入框是空的就把它放回去，方便改了再发。</summary>
    private void RefillAfterRejection(string agentId, string messageId)
    {
        var message = _session.MessagesOf(agentId).FirstOrDefault(item => item.Id == messageId);
        // Only a message still marked Failed is handled. An unknown id or a message that later
        // succeeded is ignored.
        if (message is null || message.Delivery != MessageDelivery.Failed) return;
        var owner = ConversationItem.LiveId(agentId);
        // The warning is filed under the agent's live key even when that chat is not on screen.
        WarnFor(owner, SendRefill.FailedWarning);
        // The refill itself happens only when that agent is open in a single chat and the composer
        // has room for it by SendRefill's rule.
        if (_selectedGroupId is not null || !string.Equals(agentId, SelectedAgent?.Id, StringComparison.Ordinal)) return;
        if (!SendRefill.CanRefill(Draft ?? string.Empty, ReplyQuote, Attachments.Count)) return;
        var body = SendRefill.RetryBody(MessageQuote.Body(message.Text), message.Attachments.Select(file => file.Name).ToList());
        // Prefers the quote stored on the message and otherwise extracts one from its text.
        // Attachments without a path are dropped before restoring.
        var quote = message.Quote ?? MessageQuote.Quote(message.Text);
        var paths = message.Attachments.Select(file => file.Path).OfType<string>().ToList();
        _restoringDraft = true;
        try
        {
            Draft = body;
            ReplyQuote = quote;
            foreach (var file in FileAttach.Restore(paths)) Attachments.Add(NewDraftItem(file));
        }
        finally { _restoringDraft = false; }
        // Remembers which failure was put back, with a fingerprint of the body, quote and paths
        // that were restored.
        _refilledFailure = new SendRefill.Refilled(agentId, messageId, SendRefill.Fingerprint(body, quote, paths));
        RefreshComposer();
        QuoteRequested?.Invoke();
    }

    private RelayCommand? _selectAllCommand;

    /// <summary>「全选」：把整段对话的文字复制下来。</summary>
    public RelayCommand SelectAllCommand => _selectAllCommand ??= new RelayCommand(
        () => MessageItem.CopyToClipboard(string.Join("\n\n", Rows.OfType<MessageItem>()
            .Select(item => (item.AgentLabel is { Length: > 0 } label ? label + "：" : string.Empty) + item.Text))),
        () => HasMessages);

    // ---- 附件 ----

    /// <summary>打开文件选择框，把选中的文件挂到输入框上。</summary>
    private void PickAttachments()
    {
        if (!CanAttach) return;
        var dialog = new OpenFileDialog { Multiselect = true, Title = "选择要发送的文件" };
        // ShowDialog returns a nullable bool, so only an explicit true continues. Cancel and close
        // both return here.
        if (dialog.ShowDialog(Application.Current?.MainWindow) != true) return;
        AddFiles(dialog.FileNames);
    }

    /// <summary>把文件挂到输入框上（拖放、粘贴、截图、选择框都走这里）；超限的说一句。</summary>
    public void AddFiles(IEnumerable<string> paths)
    {
        // Files that arrive while attaching is not allowed are dropped; only a group chat gets a
        // reason.
        if (!CanAttach)
        {
            if (IsGroupConversation) Warning = "群聊暂不支持附件";
            return;
        }
        var current = Attachments.Select(item => item.Value).ToList();
        // FileAttach.Add returns the whole list, and Skip(current.Count) takes only the new tail.
        // This relies on the existing items coming first: with 2 attached and 4 returned, items 3
        // and 4 are added.
        var result = FileAttach.Add(paths, current);
        foreach (var added in result.Items.Skip(current.Count)) Attachments.Add(NewDraftItem(added));
        if (result.Warning is { Length: > 0 } warning) Warning = warning;
        Raise(nameof(HasAttachments));
        RefreshComposer();
        ScheduleDraftSave();
    }

    /// <summary>
    /// Each item gets callbacks to remove or replace itself, plus access to the live Attachments
    /// collection.
    /// </summary>
    private DraftItem NewDraftItem(DraftAttachment attachment) =>
        new(attachment, RemoveAttachment, ReplaceAttachment, () => Attachments);

    private void RemoveAttachment(string id)
    {
        // An unknown id is ignored.
        var item = Attachments.FirstOrDefault(draft => draft.Id == id);
        if (item is null) return;
        Attachments.Remove(item);
        Raise(nameof(HasAttachments));
        RefreshComposer();
        ScheduleDraftSave();
    }

    /// <summary>标注过的图片替换原附件。</summary>
    private bool ReplaceAttachment(string id, string editedPath)
    {
        // The edited file takes the same position in the list. If FileAttach.Make throws anything
        // other than OutOfMemoryException, its message is shown, the original stays and false is
        // returned.
        var index = Attachments.ToList().FindIndex(draft => draft.Id == id);
        if (index < 0) return false;
        try
        {
            Attachments[index] = NewDraftItem(FileAttach.Make(editedPath));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Warning = ex.Message;
            return false;
        }
        ScheduleDraftSave();
        return true;
    }

    // ---- 草稿 ----

    /// <summary>把输入框（文字、引用、附件路径）存到当前会话名下。</summary>
    private void PersistDraft()
    {
        // Skipped while a restore or refill is writing the composer, and when no conversation owns
        // the draft. Only attachment paths are saved, not the loaded items.
        if (_restoringDraft) return;
        var owner = _draftOwnerId;
        if (string.IsNullOrEmpty(owner)) return;
        var draft = new ComposerDraft(Draft ?? string.Empty, ReplyQuote, Attachments.Select(item => item.Value.Path).ToList());
        _archive.SaveDraft(owner, draft);
    }

    /// <summary>换到某个会话：把它存着的草稿放回输入框。</summary>
    private void RestoreDraft(string ownerId)
    {
        // An empty id leaves no owner, so later PersistDraft calls save nothing. The owner is set
        // before the fields are written, so saves scheduled afterwards go to this conversation.
        _draftOwnerId = string.IsNullOrEmpty(ownerId) ? null : ownerId;
        var draft = _archive.Draft(ownerId ?? string.Empty);
        _restoringDraft = true;
        try
        {
            Draft = draft.Text;
            ReplyQuote = draft.Quote;
            // Attachments are cleared first, so items from the previous conversation never carry
            // over.
            Attachments.Clear();
            foreach (var item in FileAttach.Restore(draft.Paths)) Attachments.Add(NewDraftItem(item));
        }
        finally { _restoringDraft = false; }
        Raise(nameof(HasAttachments));
        RefreshComposer();
    }

    // ---- 删除消息 ----

    private bool CanDeleteMessage(MessageItem item)
        => item is not null && IsLiveConversation && _session.CanDeleteMessage(item.Source);

    /// <summary>先确认，再删（单聊按 Agent，群聊按群）。</summary>
    private void AskDeleteMessage(MessageItem item)
    {
        if (!CanDeleteMessage(item)) return;
        if (!MessageDialog.Confirm(Application.Current?.MainWindow, MessageDeleteCopy.Title, MessageDeleteCopy.Body,
                MessageDeleteCopy.Delete, MessageDeleteCopy.Cancel, true)) return;
        // A group chat passes no agent id and the group id; a single chat passes the agent id and
        // no group.
        _session.DeleteMessage(_selectedGroupId is null ? SelectedAgent?.Id : null, _selectedGroupId, item.Source);
        SyncMessages();
    }

    /// <summary>点开「需要你确认」的卡片：打开发卡的 Agent 并把那张卡片居中。</summary>
    private void OpenConfirmLink(ConfirmLink link)
    {
        if (link is null) return;
        OpenAgentById(link.SourceAgentId);
        // After switching to the agent, the card is looked up by message id. If it is not among
        // the loaded rows, a toast is shown instead of centering.
        var row = Rows.OfType<MessageItem>().FirstOrDefault(item => string.Equals(item.MessageId, link.CardId, StringComparison.Ordinal));
        if (row is not null) CenterRowRequested?.Invoke(row.Id);
        else Toast(QuoteJump.Missing);
    }

    // ---- 引用跳转 ----

    /// <summary>更早的一页到了：继续找引用的原消息；找到就高亮居中，翻够了还没有就说一句。</summary>
    private void ContinueQuoteJump()
    {
        if (_quoteJump is not { } jump) return;
        // A jump started in another conversation is abandoned once the user has moved.
        if (!string.Equals(jump.ConversationKey, ComposerKey, StringComparison.Ordinal))
        {
            _quoteJump = null;
            return;
        }
        var items = Rows.OfType<MessageItem>().ToList();
        // Searches only rows above the quoting row. If that row is gone, before becomes the row
        // count and the whole list is searched.
        var before = items.FindIndex(item => item.Id == jump.RowId);
        if (before < 0) before = items.Count;
        var found = QuoteJump.Find(items.Select(item => item.Text).ToList(), before, jump.Quote);
        if (found >= 0)
        {
            _quoteJump = null;
            var target = items[found];
            target.IsHighlighted = true;
            CenterRowRequested?.Invoke(target.Id);
            return;
        }
        // While the page budget lasts, one more older page is requested. When it arrives, this
        // method runs again with the counter increased.
        if (jump.Pages < QuoteJump.MaxOlderPages && CanLoadOlder)
        {
            jump.Pages++;
            _ = LoadOlderAsync();
            return;
        }
        _quoteJump = null;
        Toast(QuoteJump.Missing);
    }

    // ---- 停止 / 新对话 ----

    /// <summary>停掉这只 Agent 正在跑的那一轮。</summary>
    private async Task StopAsync()
    {
        var agentId = RequestTarget;
        // With no agent to target, nothing is sent.
        if (agentId.Length == 0) return;
        var stopped = await _session.AbortAgentAsync(agentId);
        if (!stopped) Toast(IsConnected ? "没能停下来，稍后再试" : "没连上服务器，停不下来");
        // The hold is cleared even if the stop failed, so the spinner reflects only real work from
        // here on.
        _workingHeldUntil = DateTimeOffset.MinValue;
        RaiseWorkPhase();
        UpdateBusyText();
    }

    public bool IsStartingNewConversation => _selectedGroupId is null && SelectedAgent is { } agent
        && _session.IsStartingNewConversation(agent.Id);

    /// <summary>给当前 Agent 开一段新对话。</summary>
    private async Task NewConversationAsync()
    {
        if (_selectedGroupId is not null || SelectedAgent is not { } agent) return;
        // Leaves any exchange or archive view first, so the new conversation opens in the live
        // pane.
        if (!IsLiveConversation)
        {
            ExchangePeerId = null;
            ViewArchive(null, true);
        }
        if (!string.Equals(_session.CurrentAgentId, agent.Id, StringComparison.Ordinal))
            await _session.FocusAsync(agent.Id);
        // 眼下这段先收进历史（侧栏「按助手看」里列得出来）；上一次新对话还没收尾时不再收一遍。
        // 用户一句没说（只有助手的话）时没有现成的标题，用助手的名字。
        var closing = _session.MessagesOf(agent.Id);
        // Skips archiving while a previous start is still pending. The title comes from the latest
        // session, or the agent's visible name when the user said nothing, and the sidebar is
        // re-synced only when Capture returned something.
        if (!_session.IsStartingNewConversation(agent.Id)
            && _archive.Capture(agent.Id, closing, DateTimeOffset.Now,
                ConversationArchive.SuggestedTitle(ConversationArchive.LatestSession(closing)) ?? _profiles.VisibleName(agent)) is not null)
            SyncConversations();
        var started = await _session.StartNewConversationAsync();
        // The warning wording depends on whether the connection is up.
        if (!started) Warning = IsConnected ? "新对话没能开始，请重试" : "连接恢复后再开始新对话";
        Raise(nameof(IsStartingNewConversation));
        NewConversationCommand.Refresh();
        RefreshComposer();
        SyncMessages();
    }

    /// <summary>侧栏某只 Bot 的「新对话」：先切过去，再开新对话。</summary>
    private async Task NewConversationForRowAsync(ConversationRow row)
    {
        // Ignores rows that are not bots. Switching selection and focusing happen before the new
        // conversation starts, because NewConversationAsync uses SelectedAgent.
        if (row is null || !IsBotRow(row)) return;
        if (!string.Equals(SelectedAgent?.Id, row.Id, StringComparison.Ordinal))
        {
            SelectRow(row.Id);
            await _session.FocusAsync(row.Id);
        }
        await NewConversationAsync();
    }

    /// <summary>新建的 Bot 还在排队：它的会话还没出现。</summary>
    public bool ShowsNewConversationStuck => _pendingAgentId is { } id
        && !Agents.Any(agent => string.Equals(agent.Id, id, StringComparison.OrdinalIgnoreCase));

    public string NewConversationStuck => ShowsNewConversationStuck ? "新 Bot 还没准备好，稍后再试" : string.Empty;

    // ---- 工作态 ----

    /// <summary>选中的 Agent 正在干活（心跳或流式消息）。</summary>
    public bool SelectedAgentWorking => _selectedGroupId is null && SelectedAgent is { } agent
        && (_session.IsAgentBusy(agent.Id) || _workingShown.Contains(agent.Id));

    /// <summary>
    /// Looked up by ComposerKey, so group keys get their work state too.
    /// </summary>
    private ConversationWork? SelectedWork => ComposerKey is { } key ? _session.WorkOf(key) : null;

    /// <summary>
    /// True if any of four things holds: the agent is busy or shown working, a message is
    /// streaming, the conversation's work phase is anything but "idle" (case-insensitive), or the
    /// hold time has not yet passed.
    /// </summary>
    public bool IsWorking => SelectedAgentWorking || IsStreaming
        || (SelectedWork is { } work && !string.Equals(work.Phase, "idle", StringComparison.OrdinalIgnoreCase))
        || DateTimeOffset.UtcNow < _workingHeldUntil;

    /// <summary>在等别的 Agent 回复。</summary>
    public bool ShowsWaiting => SelectedWork is { } work
        && string.Equals(work.Phase, "waiting_on", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The stop button appears only in single live chats, never in groups.
    /// </summary>
    public bool ShowsStopButton => IsLiveConversation && _selectedGroupId is null && IsWorking;

    /// <summary>转圈旁边的一句话：在等谁、在做什么。</summary>
    public string WorkingLabel
    {
        get
        {
            // Order of precedence: in phase waiting_on with peer name B the label is "等待 B 回复…".
            // Otherwise the work label wins, then the agent's activity label, then a generic text
            // while working.
            if (SelectedWork is { } work && !string.Equals(work.Phase, "idle", StringComparison.OrdinalIgnoreCase))
            {
                if (ShowsWaiting && !string.IsNullOrWhiteSpace(work.PeerName)) return $"等待 {work.PeerName} 回复…";
                if (work.Label.Length > 0) return work.Label;
            }
            if (SelectedAgent is { } agent && _activities.TryGetValue(agent.Id, out var activity) && activity.Label.Length > 0)
                return activity.Label;
            return IsWorking ? "正在处理…" : string.Empty;
        }
    }

    /// <summary>某只 Agent 的活动变了。</summary>
    private void UpdateActivity(string agentId, AgentActivity activity)
    {
        // Activity is stored for every agent, but only the selected agent's change raises
        // WorkingLabel.
        if (string.IsNullOrEmpty(agentId) || activity is null) return;
        _activities[agentId] = activity;
        if (string.Equals(agentId, SelectedAgent?.Id, StringComparison.Ordinal)) Raise(nameof(WorkingLabel));
    }

    private void UpdateBusyText()
    {
        Raise(nameof(IsWorking));
        Raise(nameof(WorkingLabel));
        Raise(nameof(ShowsWaiting));
        Raise(nameof(ShowsStopButton));
        AbortCommand?.Refresh();
    }

    // ---- 进度条 ----

    public bool HasProgressDetail => _progressDetail.Length > 0;

    public bool ProgressExpanded
    {
        get => _progressExpanded;
        set => Set(ref _progressExpanded, value);
    }

    /// <summary>按当前 Agent 的进度卡重建进度条。</summary>
    private void SyncProgress()
    {
        // Groups get no progress entries, so the bar empties there.
        var entries = SelectedAgent is { } agent && _selectedGroupId is null
            ? _session.ProgressFor(agent.Id)
            : Array.Empty<ProgressCardEntry>();
        var rows = ProgressRow.Flatten(entries.Where(entry => !entry.IsEmpty).ToList());
        // Rows are replaced only when they differ, so an unchanged bar is not cleared and
        // re-added.
        if (!ProgressRows.SequenceEqual(rows))
        {
            ProgressRows.Clear();
            foreach (var row in rows) ProgressRows.Add(row);
        }
        var running = rows.LastOrDefault(row => row.IsRunning && !row.IsHeader);
        var main = entries.FirstOrDefault(entry => !entry.IsSubagent && !entry.IsEmpty);
        // Headline is the text of the last running non-header row. Otherwise it counts non-header
        // rows: 5 rows with 3 done gives "3/5 步已完成", and no rows gives an empty string.
        ProgressHeadline = running?.Text ?? (rows.Count == 0 ? string.Empty : $"{rows.Count(row => row.IsDone && !row.IsHeader)}/{rows.Count(row => !row.IsHeader)} 步已完成");
        // Detail comes from the first non-empty entry that is not a subagent.
        ProgressDetail = main?.Markdown ?? string.Empty;
        UpForkCommand?.Refresh();
    }

    /// <summary>进度变了（或成员名单变了，子任务的名字要重新解析）。</summary>
    private void RebuildForkChips()
    {
        SyncProgress();
        UpdateBusyText();
    }

    /// <summary>回到这一轮开始的地方：最后一条自己发的消息居中。</summary>
    private void UpFork()
    {
        // Nothing happens when no user message is loaded.
        if (Rows.OfType<MessageItem>().LastOrDefault(item => item.IsUser) is { } start)
            CenterRowRequested?.Invoke(start.Id);
    }

    // ---- 身份保存的遮罩 / 已读 ----

    /// <summary>保存身份超过一小会儿还没回来，才盖上全屏遮罩（快的保存不闪一下）。</summary>
    private void MaybeRevealBlocking()
    {
        // Stopping the timer makes the reveal one-shot. The overlay appears only if the save is
        // still running and it is not already shown.
        _blockingReveal.Stop();
        if (!_personaSaving || _blockingOverlayVisible) return;
        _blockingOverlayVisible = true;
        Raise(nameof(ShowsBlockingOverlay));
        Raise(nameof(IsInteractive));
    }

    /// <summary>当前会话正对着用户（窗口在前、停在底部、看的是活对话）。</summary>
    private bool IsSummarioBlockedFocus => _windowActive && _isAtBottom && IsLiveConversation && ComposerKey is not null;

    /// <summary>停留够久：把当前会话的已读推进到最后一条消息。</summary>
    private void BlockingSummario()
    {
        if (ComposerKey is not { } key) return;
        var last = Rows.OfType<MessageItem>().LastOrDefault();
        if (last is null) return;
        // The read position is the last row's timestamp in Unix milliseconds, under a normalized
        // key.
        var readKey = ReadVisibility.NormalizeKey(key);
        var readMs = last.Source.Timestamp.ToUnixTimeMilliseconds();
        // Skips when the stored read is not marked unread and already at or past that time. For
        // example, stored 1000 and last 900 sends nothing, while a conversation marked unread is
        // always sent.
        if (_session.ReadOf(readKey) is { MarkedUnread: false } read && read.ReadMs >= readMs) return;
        _ = _session.SetConversationReadAsync(new ConversationRead(readKey, readMs, last.MessageId));
    }

    // ---- 协作记录 ----

    /// <summary>协作记录列表（「记录」）的视图。</summary>
    public ICollectionView ExchangeView => _exchangeView ??= CollectionViewSource.GetDefaultView(ExchangeItems);

    private void NoteCollaborationRuns()
    {
        // Recomputed on every call. The recheck timer is started only if not already running; it
        // is stopped in StopCollaborationRecheck.
        _collaborationAttributionPending = _exchange.Entries.Any(entry => entry.RunInFlight);
        if (_collaborationAttributionPending && !_collaborationRecheck.IsEnabled) _collaborationRecheck.Start();
    }

    private void StopCollaborationRecheck()
    {
        // After stopping, the call frames are rebuilt once more so the final attribution shows.
        _collaborationRecheck.Stop();
        RebuildCallVideoFrames();
    }

    /// <summary>一条协作有了结果：当前会话的转圈跟着更新，没完成的出异常提示（每条只提示一次）。</summary>
    private void NoteRelaySettled(ExchangeEntry entry)
    {
        // Waiting entries are skipped. HashSet.Add returns false for an id already handled, so
        // each entry is processed once, even when it settled while another agent was selected.
        if (entry.State == ExchangeState.Waiting || !_settledRelays.Add(entry.Id)) return;
        var selected = SelectedAgent?.Id;
        if (selected is null) return;
        if (!string.Equals(entry.FromAgentId, selected, StringComparison.Ordinal)
            && !string.Equals(entry.ToAgentId, selected, StringComparison.Ordinal)) return;
        RaiseWorkPhase();
        UpdateBusyText();
        // Only a failed incident sent by the selected agent raises the toast.
        if (entry.State == ExchangeState.Failed && entry.Incident && string.Equals(entry.FromAgentId, selected, StringComparison.Ordinal))
            Toast(ClientSession.IncidentNotice(entry.DisplayTo));
    }

    /// <summary>某只 Agent 又答完了一条：不在眼前时记一条未读。</summary>
    private void CountFinishedReplies(string agentId)
    {
        var last = _session.MessagesOf(agentId)
            .LastOrDefault(message => message.Role == MessageRole.Assistant && !message.IsStreaming && !message.IsError);
        if (last is null) return;
        if (_lastFinishedReply.TryGetValue(agentId, out var known) && known == last.Id) return;
        var first = !_lastFinishedReply.ContainsKey(agentId);
        _lastFinishedReply[agentId] = last.Id;
        if (first) return;   // 头一次只是记下基线，不算新回复
        // 新回复交给提醒：要不要弹、弹在托盘还是横幅，由 MessageAlerts 按前台/正在看的会话决定。
        Alerts?.Notify(new MessageAlertPolicy.Candidate(agentId, last.Id, NameOf(agentId) ?? agentId,
            last.Text, last.Timestamp, last.Attachments.Count));
        // Treated as read when the window is active, scrolled to the bottom, and showing this
        // agent's live single chat.
        var watching = _windowActive && _isAtBottom && string.Equals(agentId, SelectedAgent?.Id, StringComparison.Ordinal)
            && _selectedGroupId is null && IsLiveConversation;
        if (watching || UsesServerReads(agentId)) return;
        // Conversations using server reads keep no local count. Otherwise the count starts at 0
        // and grows by one per new reply.
        _unread[agentId] = _unread.GetValueOrDefault(agentId) + 1;
    }

    /// <summary>打开当前 Agent 与对方的协作往来；给的是门户链接（费用 / 能力页）就在浏览器里打开。</summary>
    private void OpenExchange(string? peerId)
    {
        if (string.IsNullOrEmpty(peerId)) return;
        // An absolute http or https URI opens in the browser. Any other value is treated as an
        // agent id.
        if (Uri.TryCreate(peerId, UriKind.Absolute, out var url) && (url.Scheme == Uri.UriSchemeHttps || url.Scheme == Uri.UriSchemeHttp))
        {
            if (!OpenBrowser(url.AbsoluteUri)) Toast("没能打开浏览器");
            return;
        }
        if (SelectedAgent is not { } agent) return;
        // An exchange with the selected agent itself is ignored.
        if (string.Equals(peerId, agent.Id, StringComparison.Ordinal)) return;
        _exchangeDivider = null;
        EnterExchange(agent.Id, peerId);
    }

    /// <summary>从某一次协作（分隔条）打开：只看那一次的往来。</summary>
    private void OpenExchange(string peerId, CollaborationDivider divider)
    {
        if (string.IsNullOrEmpty(peerId) || SelectedAgent is not { } agent) return;
        // Stores the divider so the view is limited to that one run. The plain overload clears it
        // instead.
        _exchangeDivider = divider;
        EnterExchange(agent.Id, peerId);
    }

    private void EnterExchange(string agentId, string peerId)
    {
        // The entering event fires before state changes. History is requested only when the server
        // supports the feature, with the current time in Unix milliseconds, and is not awaited.
        ExchangeEntering?.Invoke();
        _renderedExchangeKey = null;
        ExchangePeerId = peerId;
        if (_session.Supports("agent_exchange_history_v1"))
            _ = _session.RequestExchangeHistoryAsync(agentId, DateTimeOffset.Now.ToUnixTimeMilliseconds());
        SyncMessages();
        ScrollRequested?.Invoke(true);
    }

    /// <summary>从协作视图回到和这只 Agent 的对话。</summary>
    private void CloseExchange()
    {
        // The tab switches back even when no exchange is open. The returning and returned events
        // bracket the re-render.
        SelectedTab = MainTab.Conversation;
        if (_exchangePeerId is null) return;
        ExchangeReturning?.Invoke();
        _exchangeDivider = null;
        ExchangePeerId = null;
        _renderedExchangeKey = null;
        SyncMessages();
        ExchangeReturned?.Invoke();
        ScrollRequested?.Invoke(true);
    }

    /// <summary>对方不在名单里时，从协作记录里找它的名字。</summary>
    private string ExchangePeerLabel()
    {
        var id = _exchangePeerId;
        if (string.IsNullOrEmpty(id)) return string.Empty;
        // The first entry naming this id as sender or receiver with a non-blank name gives the
        // label. Without one, the raw id is shown.
        foreach (var entry in _exchange.Entries)
        {
            if (string.Equals(entry.FromAgentId, id, StringComparison.Ordinal) && entry.FromName.Trim().Length > 0) return entry.DisplayFrom;
            if (string.Equals(entry.ToAgentId, id, StringComparison.Ordinal) && entry.ToName.Trim().Length > 0) return entry.DisplayTo;
        }
        return id;
    }
}
