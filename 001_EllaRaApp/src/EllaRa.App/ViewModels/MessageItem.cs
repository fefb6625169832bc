using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using EllaRa.App.Services;
using EllaRa.App.Views;
using EllaRa.Core.Chat;
using EllaRa.Core.LocalHost;
using EllaRa.Core.Protocol;
using EllaRa.Core.Ui;

namespace EllaRa.App.ViewModels;

/// <summary>
/// A chat message as the UI sees it. A thin wrapper over the wire <see cref="ChatMessage"/> — absorbed deltas
/// mutate the same instance, so the list row is live. The aggregation rules live in the portable
/// <see cref="EllaRa.Core.Chat.MessageAggregator"/> (tested there); here we surface the result as observable state,
/// including any attachments (tested in <see cref="AttachmentItem"/>), and the UI-only states — queued,
/// upload progress, send failure — which never touch the protocol model.
/// </summary>
public sealed partial class MessageItem : TranscriptRow
{
    private string _text;
    private bool _isStreaming;
    private bool _isError;
    private bool _isQueued;
    private bool _isPendingUpstream;
    private bool _isCancelled;
    private TurnRetryState _turnRetry;
    private MessageDelivery _delivery;
    private string _failureReason;
    private bool _failureFinal;
    private int? _uploadPercent;
    private string _uploadLabel;
    private bool _isAccepted;
    private bool _isStepsExpanded;
    private bool _isExpanded;
    private LongText.Folded _fold;
    private string _replyTo;
    private string _quote;
    private DateTimeOffset _timestamp;
    private bool _isHighlighted;
    private readonly MessageHooks _hooks;
    private readonly Func<string, (string Name, Uri Url)> _face;
    private readonly Action<string> _openPeer;

    public MessageItem(ChatRow.Message row, Action<MessageItem> quote = null,
        Action<MessageItem> retry = null, Func<string, (string Name, Uri Url)> face = null,
        Action<string> openExchange = null, MessageHooks hooks = null,
        Action<string, CollaborationDivider> openCollaboration = null)
        : base(row.RowId)
    {
        var m = row.Value;
        Source = m;
        _hooks = hooks ?? MessageHooks.None;
        _face = face;
        // The peer picker closes before anything opens. When a collaboration callback exists it
        // wins, and it gets the current Source.Collaboration rather than the one present at
        // construction.
        _openPeer = id => { IsPeerPickerOpen = false; if (openCollaboration != null) openCollaboration(id, Source.Collaboration); else openExchange?.Invoke(id); };
        // A per-message ExchangeShowsName overrides the run rule. Without it, the name shows only
        // on a row that does not continue the previous sender.
        _showsSenderName = m.ExchangeShowsName ?? !row.ContinuesSender;
        _text = DisplayTextOf(m);
        // The fold is recomputed with the same limits in the Text setter. Both places must change
        // together, or a row's fold would differ before and after its first delta.
        _fold = LongText.Fold(_text, 1600, 900);
        _isStreaming = m.IsStreaming;
        _isError = m.IsError;
        _timestamp = m.Timestamp;
        MessageId = m.Id;
        Role = m.Role;
        AgentLabel = m.AgentLabel;
        // A message with a FaceKey gets no avatar id or URL. FaceColorKey then colours the
        // monogram from the key instead.
        if (string.IsNullOrEmpty(m.FaceKey))
        {
            var fallback = AgentFace.Resolve(m.RelatedAgentId ?? m.SenderAgentId, m.AgentLabel, face);
            AvatarAgentId = fallback.AgentId;
            AvatarUrl = fallback.AvatarUrl;
        }
        else
        {
            AvatarAgentId = string.Empty;
            AvatarUrl = null;
        }
        IsSessionStart = m.Style == ChatMessageStyle.SessionStart;
        // Only local notices are parsed as call receipts. Any other role gets null, whatever its
        // text says.
        CallReceipt = Role == MessageRole.Local ? VoiceCallReceipt.TryParse(_text) : null;
        ToggleCallReceiptCommand = new RelayCommand(() => IsCallReceiptOpen = !IsCallReceiptOpen);
        IsPersonaAck = m.Style == ChatMessageStyle.PersonaAck;
        IsRelayCard = m.Style == ChatMessageStyle.RelayCard;
        IsRelayWaiting = m.Style == ChatMessageStyle.RelayWaiting;
        // A RelayWaiting row is always pending, even when the message's own flag is false.
        IsRelayPending = m.RelayPending || m.Style == ChatMessageStyle.RelayWaiting;
        IsRelaySummary = m.Style == ChatMessageStyle.RelaySummary;
        RelayPeers = PeerItems(m);
        OpenExchangeCommand = new RelayCommand(() =>
        {
            // One peer opens directly, and several toggle the picker. With no peers the picker is
            // forced closed, though the command's can-execute already rules that case out.
            if (RelayPeers.Count == 1) _openPeer(RelayPeers[0].AgentId);
            else IsPeerPickerOpen = !IsPeerPickerOpen && RelayPeers.Count > 1;
        }, () => openExchange != null && RelayPeers.Count > 0);
        // The time is shown in local time with an invariant-culture "HH:mm", so it reads the same
        // under any UI culture.
        TimeText = m.Timestamp.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
        DetailTimeText = ChatTime.Detailed(m.Timestamp);
        DividerText = "✅ 新会话开始 · " + ChatTime.Compact(m.Timestamp);
        IsQuestion = m.Style == ChatMessageStyle.Question;
        IsGroupLink = m.Style == ChatMessageStyle.GroupLink;
        var askerId = m.SenderAgentId;
        // The fallback order is hook name, then label, then raw id. When there is no sender id,
        // the result is the label or an empty string, never null.
        QuestionAskerName = askerId == null ? m.AgentLabel ?? string.Empty : _hooks.NameOf?.Invoke(askerId) ?? m.AgentLabel ?? askerId;
        OpenAgentCommand = new RelayCommand<string>(agentId =>
        {
            if (!string.IsNullOrEmpty(agentId))
                _hooks.OpenAgent?.Invoke(agentId);
        });
        SubmitCustomCommand = new RelayCommand(() =>
        {
            var answer = CustomAnswer.Trim();
            if (answer.Length == 0) return;
            CustomAnswer = string.Empty;
            AnswerQuestion([answer]);
        }, () => CanSubmitCustom);
        SubmitSelectionCommand = new RelayCommand(() =>
        {
            var answers = QuestionOptions.Where(option => option.IsSelected).Select(option => option.Label).ToList();
            if (answers.Count > 0) AnswerQuestion(answers);
        }, () => CanSubmitSelection);
        SkipQuestionCommand = new RelayCommand(SkipQuestion, () => IsQuestionPending);
        ConfirmLink = ConfirmLinkOf(m);
        OpenConfirmLinkCommand = new RelayCommand(() =>
        {
            if (ConfirmLink is { Pending: true }) _hooks.OpenConfirmLink?.Invoke(ConfirmLink);
        }, () => ConfirmLink is { Pending: true } && _hooks.OpenConfirmLink != null);
        var link = m.GroupLink;
        // Only the first three members get faces. Every face opens the group, and they use the
        // GroupLink of the message given here.
        GroupLinkFaces = link == null ? [] : link.Members
            .Take(3)
            .Select(id => new RelayPeerItem(id, _hooks.NameOf?.Invoke(id) ?? id, face?.Invoke(id).Url,
                new RelayCommand(() => _hooks.OpenGroup?.Invoke(link.GroupId))))
            .ToList();
        OpenGroupCommand = new RelayCommand(() =>
        {
            if (link != null) _hooks.OpenGroup?.Invoke(link.GroupId);
        }, () => link != null && _hooks.OpenGroup != null);
        // Absorb must run after the question commands above, because the question refresh path
        // calls their Refresh without a null check. The commands created below are still null
        // while it runs, which is why the setters that refresh them use ?.
        Absorb(m);
        CopyCommand = new RelayCommand(CopyThis);
        CopyMenuCommand = new RelayCommand(CopySelectionOrThis);
        QuoteCommand = new RelayCommand(() => quote?.Invoke(this), () => quote != null);
        SaveImagesCommand = new RelayCommand(SaveImages, () => HasImages);
        DeleteCommand = new RelayCommand(() => _hooks.DeleteMessage?.Invoke(this), () => CanDelete);
        ToggleStepsCommand = new RelayCommand(() => IsStepsExpanded = !IsStepsExpanded);
        RetrySendCommand = new RelayCommand(() => retry?.Invoke(this), () => retry != null);
        ExpandCommand = new RelayCommand(() =>
        {
            _isExpanded = true;
            Raise(nameof(DisplayText));
            // Expanding is one-way. Nothing sets _isExpanded back, so once shown in full the row
            // stays unfolded, even if the text changes later.
            Raise(nameof(ShowsFoldToggle));
        });
    }

    public string MessageId { get; }
    public override string ReadMessageId => MessageId;
    public MessageRole Role { get; }
    public ChatMessage Source { get; private set; }

    public bool IsHighlighted
    {
        get => _isHighlighted;
        set => Set(ref _isHighlighted, value);
    }

    private IReadOnlyList<RelayPeerItem> PeerItems(ChatMessage message) =>
        message.RelayPeers.Select(peer => new RelayPeerItem(peer.Id, _hooks.NameOf?.Invoke(peer.Id) ?? peer.Display,
            _face?.Invoke(peer.Id).Url, new RelayCommand(() => _openPeer(peer.Id)))).ToList();

    private static string DisplayTextOf(ChatMessage message) => message.Style switch
    {
        ChatMessageStyle.Question => message.Question?.Question ?? string.Empty,
        ChatMessageStyle.GroupLink => message.GroupLink?.Display ?? string.Empty,
        _ => ChatNoise.DisplayText(AttachmentCaption.Visible(message.Text, message.Attachments))
    };

    private bool _showsSenderName;

    /// <summary>The sender's name shows on the first row of a run from a different sender, not on every row of it.</summary>
    public bool ShowsSenderName
    {
        // Reading ANDs in ShowsAgentLabel, so setting this true on a user or notice row still
        // shows nothing.
        get => ShowsAgentLabel && _showsSenderName;
        set => Set(ref _showsSenderName, value);
    }

    /// <summary>The stable colour of this sender's monogram — matches their avatar across appearances.</summary>
    public string FaceColorKey
        => Source.FaceKey is { Length: > 0 } key ? key : AvatarAgentId;

    /// <summary>A user message says who sent it on the desktop, with the same monogram as the other members.</summary>
    public string SelfFaceLabel => Source.SelfFaceLabel;

    public bool ShowsSelfFace => IsUser && !string.IsNullOrWhiteSpace(Source.SelfFaceLabel);

    /// <summary>The sender's avatar above their name — only when the name itself shows, once per run of messages.</summary>
    public bool ShowsSenderAvatar => ShowsAgentLabel && (Source.ExchangeShowsAvatar ?? true);

    /// <summary>The conversation's members, for highlighting their mentions in sent text.</summary>
    public IReadOnlyList<MentionName> Mentions => _hooks.Mentions?.Invoke() ?? [];

    /// <summary>
    /// Capsules are looked up from the current Text and only for the user's own messages. The hook
    /// is invoked on every read.
    /// </summary>
    public IReadOnlyList<CapsuleChip> CapsuleNames => IsUser ? _hooks.CapsuleNames?.Invoke(Text) ?? [] : [];
    public RelayCommand<string> OpenAgentCommand { get; }

    // Question card (kind "question"). Asker + question for everyone; answer chips / custom box only for the
    // local user while pending; a terminal answered/skipped/expired marker for the document thereafter.
    private string _cardText;
    private QuestionCard _card;
    private QuestionStatus _cardStatus;
    public bool IsQuestion { get; }
    public string QuestionAskerName { get; }
    public string QuestionHeader => _card?.Header ?? string.Empty;
    public bool HasQuestionHeader => QuestionHeader.Length > 0;
    public string QuestionText => _card?.Question ?? string.Empty;
    public bool IsQuestionPending => IsQuestion && _cardStatus == QuestionStatus.Pending;
    public bool IsQuestionAnswered => IsQuestion && _cardStatus == QuestionStatus.Answered;
    public bool ShowsAnswerTarget => QuestionAnswerTarget.Shows(IsQuestionAnswered, AnswerTargetName);
    public string AnswerTargetName => QuestionAskerName;
    public string AnswerTargetSpeech => QuestionAnswerTarget.AccessibleName(AnswerTargetName);
    public bool IsQuestionClosed => IsQuestion && _cardStatus is QuestionStatus.Cancelled or QuestionStatus.Expired;
    public string QuestionClosedText => _cardStatus == QuestionStatus.Expired ? "已过期" : "已跳过";
    public bool IsMultiSelect => _card?.MultiSelect ?? false;
    public bool ShowsSubmitSelection => IsQuestionPending && IsMultiSelect;
    public bool CanSubmitSelection => ShowsSubmitSelection && QuestionOptions.Any(option => option.IsSelected);
    public bool AllowsCustomAnswer => IsQuestionPending && (_card?.AllowCustom ?? false);
    private string _customAnswer = string.Empty;
    public string CustomAnswer
    {
        get => _customAnswer;
        set
        {
            if (Set(ref _customAnswer, value ?? string.Empty))
            {
                Raise(nameof(HasCustomAnswer));
                Raise(nameof(CanSubmitCustom));
                SubmitCustomCommand.Refresh();
            }
        }
    }
    public bool HasCustomAnswer => _customAnswer.Trim().Length > 0;
    public bool CanSubmitCustom => AllowsCustomAnswer && HasCustomAnswer;
    public RelayCommand SubmitCustomCommand { get; }
    public RelayCommand SubmitSelectionCommand { get; }
    public RelayCommand SkipQuestionCommand { get; }

    public ObservableCollection<QuestionOptionItem> QuestionOptions { get; } = [];
    public ObservableCollection<QuestionOptionItem> ChosenOptions { get; } = [];

    private void ApplyCard(QuestionCard card)
    {
        _card = card;
        // A null card counts as Pending, but IsQuestion gates every derived flag, so a
        // non-question row still shows no chips.
        _cardStatus = card?.EffectiveStatus(ChatTime.Now()) ?? QuestionStatus.Pending;
        // The local selection carries over to the rebuilt options.
        var preselected = QuestionOptions.Where(o => o.IsSelected).Select(o => o.Label).ToHashSet(StringComparer.Ordinal);
        QuestionOptions.Clear();
        ChosenOptions.Clear();
        if (card == null) { RaiseQuestionState(); return; }
        for (var i = 0; i < card.Options.Count; i++)
        {
            var option = card.Options[i];
            var item = new QuestionOptionItem(QuestionCard.Letter(i), option.Label, option.Description, Choose)
            {
                IsSelected = preselected.Contains(option.Label)
            };
            item.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(QuestionOptionItem.IsSelected))
                {
                    Raise(nameof(CanSubmitSelection));
                    SubmitSelectionCommand.Refresh();
                }
            };
            QuestionOptions.Add(item);
        }
        // Terminal answered: show what was chosen as a read-only chip (one of the options or free text).
        if (_cardStatus == QuestionStatus.Answered)
        {
            foreach (var answer in card.Answers)
            {
                // An answer that matches no option label exactly (ordinal) becomes a chip with an
                // empty letter, which is how free-text answers appear.
                var index = card.Options.ToList().FindIndex(option => string.Equals(option.Label, answer, StringComparison.Ordinal));
                ChosenOptions.Add(index < 0
                    ? new QuestionOptionItem(string.Empty, answer) { IsChosen = true }
                    : new QuestionOptionItem(QuestionCard.Letter(index), card.Options[index].Label, card.Options[index].Description) { IsChosen = true });
            }
        }
        RaiseQuestionState();
    }

    private void RaiseQuestionState()
    {
        Raise(nameof(QuestionHeader)); Raise(nameof(HasQuestionHeader)); Raise(nameof(QuestionText));
        Raise(nameof(IsQuestionPending)); Raise(nameof(IsQuestionAnswered));
        Raise(nameof(ShowsAnswerTarget)); Raise(nameof(AnswerTargetName)); Raise(nameof(AnswerTargetSpeech));
        Raise(nameof(IsQuestionClosed)); Raise(nameof(QuestionClosedText));
        Raise(nameof(IsMultiSelect)); Raise(nameof(ShowsSubmitSelection)); Raise(nameof(CanSubmitSelection));
        Raise(nameof(AllowsCustomAnswer)); Raise(nameof(CanSubmitCustom));
        SubmitCustomCommand.Refresh(); SubmitSelectionCommand.Refresh(); SkipQuestionCommand.Refresh();
    }

    private void Choose(QuestionOptionItem item)
    {
        if (!IsQuestionPending) return;
        if (IsMultiSelect) { item.IsSelected = !item.IsSelected; return; }
        AnswerQuestion([item.Label]);
    }

    private void AnswerQuestion(IReadOnlyList<string> answers)
    {
        // The id is taken from the card before ApplyCard replaces _card with the answered copy.
        var questionId = _card?.Id;
        if (_card is not { } card || !IsQuestionPending) return;
        // The card is marked answered locally before the hook runs. Once the status is no longer
        // Pending, a repeated tap or submit returns at the guard above, and the hook is not called
        // again.
        ApplyCard(card.WithStatus(QuestionStatus.Answered, answers));
        _hooks.AnswerQuestion?.Invoke(questionId, answers);
    }

    private void SkipQuestion()
    {
        var questionId = _card?.Id;
        if (_card is not { } card || !IsQuestionPending) return;
        ApplyCard(card.WithStatus(QuestionStatus.Cancelled, null));
        _hooks.CancelQuestion?.Invoke(questionId);
    }

    private void RefreshQuestionExpiry()
    {
        // Pending cards are re-applied only when the clock has moved them past Pending. The
        // rebuild then happens once, on the tick that crosses expiry, not on every tick.
        if (_card is { } card && _cardStatus == QuestionStatus.Pending && card.EffectiveStatus(ChatTime.Now()) != QuestionStatus.Pending)
            ApplyCard(card);
    }

    /// <summary>The Bot's request to confirm a connection — present only on a "confirm_link" message.</summary>
    public ConfirmLink ConfirmLink { get; private set; }

    private static ConfirmLink ConfirmLinkOf(ChatMessage message)
        => message.Kind == "confirm_link"
            ? ConfirmLink.Parse(message.Id, message.Text, message.SenderAgentId) : null;

    public bool IsConfirmLink => ConfirmLink != null;
    public bool IsConfirmLinkPending => ConfirmLink is { Pending: true };

    /// <summary>The destination behind <see cref="ConfirmLink"/>'s link — open the URL the Bot supplied, never
    /// one chosen locally.</summary>
    public RelayCommand OpenConfirmLinkCommand { get; }

    public bool IsGroupLink { get; }
    public IReadOnlyList<RelayPeerItem> GroupLinkFaces { get; }

    /// <summary>Open the group's detail page — the card's action and its whole surface double as the entry.</summary>
    public RelayCommand OpenGroupCommand { get; }

    /// <summary>The Bot behind this reply — pinned above the bubble when it differs from the last one shown in the
    /// conversation (group conversations interleave several Bots).</summary>
    public string AgentLabel { get; }

    /// <summary>Whether <see cref="AgentLabel"/> is worth showing — only assistant messages carry one, and the
    /// scene's own noise (session markers, notices) never. The label therefore says who's talking, not what just
    /// happened in the run.</summary>
    public bool ShowsAgentLabel => IsAssistant && !string.IsNullOrWhiteSpace(AgentLabel);
    public string AvatarAgentId { get; }
    public Uri AvatarUrl { get; }

    public DateTimeOffset Timestamp => _timestamp;

    public string Text
    {
        get => _text;
        private set
        {
            if (Set(ref _text, value))
            {
                _fold = LongText.Fold(value, 1600, 900);
                Raise(nameof(HasText));
                Raise(nameof(ShowsWaiting));
                Raise(nameof(ShimmerAnimates));
                Raise(nameof(DisplayText));
                Raise(nameof(ShowsFoldToggle));
                Raise(nameof(FoldText));
                Raise(nameof(IsImageOnly));
            }
        }
    }

    public bool HasText => _text.Length > 0;

    /// <summary>
    /// What the bubble shows: the whole text once expanded, otherwise the fold's head. The copy and quote paths
    /// read <see cref="Text"/>, never this — folding is a display decision only.
    /// </summary>
    public string DisplayText => _isExpanded || !_fold.IsFolded ? _text : _fold.Head;

    /// <summary>The "显示更多" affordance: only while folded, only once expanded-state says no — and never on a
    /// streaming row, whose text is still growing past the fold anyway.</summary>
    public bool ShowsFoldToggle => _fold.IsFolded && !_isExpanded && !IsStreaming;

    /// <summary>Honest about how much moved out of sight — nothing is deleted, only folded.</summary>
    public string FoldText => $"已省略 {_fold.Omitted} 个字符 · 展开";

    public RelayCommand ExpandCommand { get; }

    /// <summary>The raw envelope id this message replies to — the backlink's jump target.</summary>
    public string ReplyTo
    {
        get => _replyTo;
        set { if (Set(ref _replyTo, value)) { Raise(nameof(BackLink)); Raise(nameof(ShowsBackLink)); } }
    }

    /// <summary>The quoted text from the extension's "quote this → ask" entries. On a user message it's the
    /// snapshot the chip strip shows, and the backlink quotes that passage.</summary>
    public string Quote
    {
        get => _quote;
        set { if (Set(ref _quote, value)) { Raise(nameof(BackLink)); Raise(nameof(ShowsBackLink)); } }
    }

    /// <summary>The passage a row points back to, bounded to one line — the quoted passage for a user, the reply
    /// target for anyone else.</summary>
    public string BackLink => MessageQuote.BackLinkExcerpt(IsUser ? _quote : _replyTo);

    /// <summary>Whether there's a backlink to draw and jump by.</summary>
    public bool ShowsBackLink => (IsUser || IsAssistant) && !string.IsNullOrEmpty(BackLink);

    public bool IsStreaming
    {
        get => _isStreaming;
        private set
        {
            if (Set(ref _isStreaming, value))
            {
                Raise(nameof(ShowsCaret));
                Raise(nameof(ShowsWaiting));
                Raise(nameof(ShimmerAnimates));
                Raise(nameof(ShowsStepList));
                Raise(nameof(ShowsStepSummary));
                Raise(nameof(StepSummary));
                Raise(nameof(ShowsFoldToggle));
                Raise(nameof(CanAct));
                Raise(nameof(CanDelete));
                DeleteCommand?.Refresh();
            }
        }
    }

    public bool IsError
    {
        get => _isError;
        private set => Set(ref _isError, value);
    }

    public bool IsQueued
    {
        get => _isQueued;
        set { if (Set(ref _isQueued, value)) { Raise(nameof(ShowsQueued)); Raise(nameof(ShowsFooter)); } }
    }

    public bool ShowsSending => _delivery == MessageDelivery.Queued;
    public string SendingText =>
        _delivery == MessageDelivery.Queued && !string.IsNullOrWhiteSpace(_failureReason)
            ? _failureReason
            : "发送中…";

    /// <summary>
    /// The relay handed the message off but no reply has come back yet. Local-only: the wire model is untouched.
    /// </summary>
    public bool IsPendingUpstream => _isPendingUpstream;

    /// <summary>
    /// A cancelled message never shows as queued, even if the queued flags are still set.
    /// </summary>
    public bool ShowsQueued => (IsQueued || _isPendingUpstream) && !_isCancelled;

    public bool ShowsCancelled => _isCancelled;

    public bool ShowsSendFailed => _delivery == MessageDelivery.Failed;
    /// <summary>
    /// A failure marked final hides the retry affordance but keeps the failure text.
    /// </summary>
    public bool ShowsRetry => ShowsSendFailed && !_failureFinal;
    public string SendFailedText => string.IsNullOrWhiteSpace(_failureReason) ? "发送失败" : _failureReason;
    public int UploadPercent => _uploadPercent ?? 0;
    /// <summary>
    /// With no percent yet the label reads 0%. An explicit label replaces the computed one
    /// entirely.
    /// </summary>
    public string UploadLabel => _uploadLabel ?? $"正在上传 {UploadPercent}%";

    /// <summary>
    /// The footer: queue/send/upload/cancel state first, then a user message's turn-retry state.
    /// </summary>
    public bool ShowsFooter =>
        ShowsQueued || ShowsSending || ShowsSendFailed || ShowsUploading || ShowsCancelled ||
        (IsUser && _turnRetry is TurnRetryState.Unprocessed or TurnRetryState.Retrying or TurnRetryState.Retried);

    /// <summary>The conflict banner's attempt count; a one-shot repair turn stays silent.</summary>
    public bool ShowsTurnRetry => IsNotice && _turnRetry == TurnRetryState.Failed;

    /// <summary>The notice row for a turn that is being retried or was resent.</summary>
    public bool ShowsTurnRetryRow => IsNotice && _turnRetry is TurnRetryState.Failed or TurnRetryState.Retrying or TurnRetryState.Retried;

    /// <summary>The user message that was preserved but did not run.</summary>
    public bool ShowsUnprocessed => IsUser && _turnRetry == TurnRetryState.Unprocessed;

    public bool ShowsTurnRetrying => _turnRetry == TurnRetryState.Retrying;

    public bool ShowsTurnResent => _turnRetry == TurnRetryState.Retried;

    /// <summary>
    /// Resend this message; available only when the conversation supplies a retry.
    /// </summary>
    public RelayCommand RetrySendCommand { get; }

    public bool IsUser => Role == MessageRole.User;
    public bool IsAssistant => Role == MessageRole.Assistant;
    public bool IsNotice => Role is MessageRole.Local or MessageRole.System;

    /// <summary>The desktop voice-call receipt " · 工作流 · 结果" — only for a notice carrying readable lines; null
    /// for every other message and for a call that produced none (mirrors <see cref="StepSummary"/>).</summary>
    public VoiceCallReceipt CallReceipt { get; }
    public bool IsCallReceipt => CallReceipt != null;
    public string CallReceiptTitle => CallReceipt?.Title ?? string.Empty;
    public IReadOnlyList<VoiceCallReceipt.Line> CallReceiptLines => CallReceipt?.Lines ?? [];
    public bool HasCallReceiptLines => CallReceiptLines.Count > 0;
    public bool IsCallReceiptEmpty => IsCallReceipt && !HasCallReceiptLines;

    private bool _isCallReceiptOpen;
    /// <summary>Expanded/collapsed — collapsed shows the header only; tapped again folds it back.</summary>
    public bool IsCallReceiptOpen
    {
        get => _isCallReceiptOpen;
        set { if (Set(ref _isCallReceiptOpen, value)) Raise(nameof(CallReceiptHint)); }
    }
    public string CallReceiptHint => IsCallReceiptOpen ? "收起文字记录" : "查看文字记录";
    public RelayCommand ToggleCallReceiptCommand { get; }
    public bool IsSessionStart { get; }
    public bool IsPersonaAck { get; }
    public bool IsRelayCard { get; }
    public bool IsRelayWaiting { get; }
    private bool _isRelayPending;
    public bool IsRelayPending
    {
        get => _isRelayPending;
        private set => Set(ref _isRelayPending, value);
    }
    public IReadOnlyList<CollaborationTail> RelayTail => Source.Collaboration?.Tail ?? [];
    public bool HasRelayTail => RelayTail.Count > 0;
    public bool IsRelayShimmer => Source.Collaboration?.Shimmer ?? false;
    /// <summary>
    /// When no collaboration prefix exists, the bubble's display text stands in, so a relay row is
    /// never blank.
    /// </summary>
    public string RelayPrefix => Source.Collaboration?.Prefix ?? DisplayText;
    public string RelayPeerLabel => Source.Collaboration is { } c
        ? RelayPeers.Count == 1 ? RelayPeers[0].DisplayName : $"{RelayPeers.Count} 个 Bot"
        : string.Empty;
    public bool IsRelaySummary { get; }
    public bool IsRelayRow => IsRelayCard || IsRelayWaiting;
    public IReadOnlyList<RelayPeerItem> RelayPeers { get; private set; }
    public bool HasManyPeers => RelayPeers.Count > 1;
    public bool HasOnePeer => RelayPeers.Count == 1;
    public IReadOnlyList<RelayPeerItem> StackedPeers => RelayPeers.Take(3).ToList();
    public RelayCommand OpenExchangeCommand { get; }
    private bool _isPeerPickerOpen;
    public bool IsPeerPickerOpen
    {
        get => _isPeerPickerOpen;
        set => Set(ref _isPeerPickerOpen, value);
    }
    public string DividerText { get; }

    public bool ShowsCaret => IsStreaming && HasText;
    public bool ShowsWaiting => IsStreaming && !HasText;
    public bool ShimmerAnimates => ShowsWaiting && SystemParameters.ClientAreaAnimation;

    public string WaitingText
    {
        get
        {
            // The elapsed time is measured from the message timestamp. After one minute it
            // overrides every other wording. Example: 3 min 40 s reads "仍在工作 · 3 分钟".
            var elapsed = DateTimeOffset.Now - _timestamp;
            if (elapsed >= TimeSpan.FromMinutes(1))
                return $"仍在工作 · {Math.Max(1, (int)elapsed.TotalMinutes)} 分钟";
            // Once steps exist or the turn was accepted, the Bot is treated as working rather than
            // still being waited for.
            if (HasSteps || _isAccepted)
                return "正在工作";
            if (IsPersonaAck)
                return "正在以新身份回应";
            if (IsRelaySummary)
                return HasOnePeer ? $"正在整理 {RelayPeers[0].DisplayName} 的回复" : "正在整理协作结果";
            // A labelled assistant row is waiting on its Bot. A row without a label has not yet
            // been picked up by any Bot.
            return ShowsAgentLabel ? "正在等待回复" : "已发送，等待 Bot 接手";
        }
    }

    /// <summary>
    /// What this desktop did while the reply was being written, shown above it as the user watches.
    /// Local-only — the wire model stays chat-shaped.
    /// </summary>
    public ObservableCollection<LocalStep> Steps { get; } = [];

    public bool HasSteps => Steps.Count > 0;

    /// <summary>Shown while the turn runs, or once the user expands it.</summary>
    public bool ShowsStepList => HasSteps && (IsStreaming || _isStepsExpanded);

    /// <summary>One quiet line for a finished turn, expandable to the same list.</summary>
    public bool ShowsStepSummary => HasSteps && !IsStreaming;

    /// <summary>
    /// Example: five steps with two failures read "在这台电脑上做了 5 步，2 步没成"; with no failures the second
    /// clause is omitted.
    /// </summary>
    public string StepSummary
    {
        get
        {
            var failed = Steps.Count(step => !step.Ok);
            var actions = $"在这台电脑上做了 {Steps.Count} 步";
            return failed == 0 ? actions : $"{actions}，{failed} 步没成";
        }
    }

    public bool IsStepsExpanded
    {
        get => _isStepsExpanded;
        set { if (Set(ref _isStepsExpanded, value)) Raise(nameof(ShowsStepList)); }
    }

    public RelayCommand ToggleStepsCommand { get; }

    /// <summary>Add one step as it happens — streaming to whoever is watching, not dumped when the turn ends.</summary>
    public void AddStep(LocalStep step)
    {
        Steps.Add(step);
        Raise(nameof(HasSteps));
        Raise(nameof(ShowsStepList));
        Raise(nameof(ShowsStepSummary));
        Raise(nameof(StepSummary));
    }

    /// <summary>Re-render the live clock while the reply hasn't arrived — how long it has been, never idle copy.</summary>
    public void TickWaiting()
    {
        // Expiry is checked on every tick, even on rows that are not waiting, so a question card
        // can expire on screen without any new message.
        RefreshQuestionExpiry();
        if (ShowsWaiting) Raise(nameof(WaitingText));
    }

    public bool HasActions => !IsNotice && !IsSessionStart && !IsRelayRow;
    /// <summary>
    /// Actions stay off while streaming, so copy and quote never act on a half-written reply.
    /// </summary>
    public bool CanAct => HasActions && !IsStreaming;

    public RelayCommand CopyCommand { get; }
    public RelayCommand CopyMenuCommand { get; }
    public RelayCommand QuoteCommand { get; }
    public RelayCommand SaveImagesCommand { get; }

    public bool HasImages => Attachments.Any(item => item.IsImage);
    /// <summary>Context-menu delete is local history cleanup.</summary>
    public bool CanDelete => _hooks.CanDeleteMessage?.Invoke(this) ?? false;
    public RelayCommand DeleteCommand { get; }

    /// <summary>
    /// One image goes straight into the save dialog; several go into a folder picker and are written under
    /// uniquified names — screenshots routinely arrive as N copies of 屏幕截图.png, and the dialog would overwrite the
    /// second with the first.
    /// </summary>
    private void SaveImages()
    {
        var images = Attachments.Where(item => item.IsImage).ToList();
        switch (images.Count)
        {
            case 0: break;
            // A single image goes through the attachment's own save command and its file dialog.
            // The folder path below is for two or more.
            case 1: images[0].SaveImageCommand.Execute(null); break;
            default: _ = SaveImagesToFolderAsync(images); break;
        }
    }

    private static async Task SaveImagesToFolderAsync(List<AttachmentItem> images)
    {
        var owner = Application.Current?.MainWindow;
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "下载原图",
            Multiselect = false
        };
        if (DownloadsFolder.CustomIfUsable() is { } remembered) dialog.InitialDirectory = remembered;
        if (dialog.ShowDialog(owner) != true || string.IsNullOrEmpty(dialog.FolderName)) return;

        var folder = dialog.FolderName;
        var names = ImageBatchSave.TargetNames(images.Select(item => item.Name));
        // A failed write shouldn't stop the rest: one unreadable file among nine is eight saved and one reported.
        var failed = 0;
        for (var i = 0; i < images.Count; i++)
        {
            // ConfigureAwait(true) keeps the loop on the UI thread, which MessageDialog with its
            // owner window needs.
            var cache = await images[i].ResolveQuietlyAsync().ConfigureAwait(true);
            // When the cached file cannot be resolved, that image counts as a failure and the loop
            // continues.
            if (cache == null) { failed++; continue; }
            // The target names are unique within the batch, but overwrite is true, so a file of
            // the same name already in the folder is replaced.
            try { File.Copy(cache, Path.Combine(folder, names[i]), true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            { failed++; }
        }
        // The message is shown only when something failed. Example: one failure out of nine reads
        // "有 1 张图片没能保存到这里，其余已保存。"
        if (failed > 0)
            MessageDialog.Notify(owner, "保存失败",
                failed == images.Count
                    ? "这些图片没能保存到这里。"
                    : $"有 {failed} 张图片没能保存到这里，其余已保存。");
    }

    public string TimeText { get; }
    public string DetailTimeText { get; }

    // Attachments — the collection is never replaced, because bindings hold references to the built items
    // (which carry transfer state). Absorb mutates it in place.
    public ObservableCollection<AttachmentItem> Attachments { get; } = [];

    public bool HasAttachments => Attachments.Count > 0;

    /// <summary>True for the common model-output case: pictures and no prose, so the bubble should not draw its
    /// own background.</summary>
    public bool IsImageOnly => !HasText && Attachments.Count > 0 && Attachments.All(item => item.ShowsImage);

    // Attachment rows keep stable objects while the same file is still at the same position: the first mismatch
    // drops that row and everything after it, and the rest are rebuilt from the incoming list.
    private bool SyncAttachments(IReadOnlyList<ChatAttachment> incoming)
    {
        var changed = false;
        for (var index = 0; index < incoming.Count; index++)
        {
            // Removing from the end until the row at index matches drops that row and every row
            // after it. Example: rows [a, b, c] with incoming [a, x, c] leave [a]; then x and c
            // are rebuilt, so c loses its loaded state even though its name never moved.
            while (index < Attachments.Count && Attachments[index].Name != incoming[index].Name)
            {
                Attachments.RemoveAt(Attachments.Count - 1);
                changed = true;
            }
            if (index < Attachments.Count) continue;

            // Siblings reads the live collection, so it always reflects later syncs.
            // ThumbnailArrived re-raises IsImageOnly because ShowsImage can flip after load.
            var item = new AttachmentItem(incoming[index]) { Siblings = () => Attachments };
            item.ThumbnailArrived += () => Raise(nameof(IsImageOnly));
            Attachments.Add(item);
            item.BeginLoad();
            changed = true;
        }
        // Trailing rows that the incoming list no longer has are dropped last. An empty incoming
        // list therefore clears every row.
        while (Attachments.Count > incoming.Count) { Attachments.RemoveAt(Attachments.Count - 1); changed = true; }

        if (changed)
        {
            Raise(nameof(HasAttachments));
            Raise(nameof(HasImages));
            Raise(nameof(IsImageOnly));
            SaveImagesCommand?.Refresh();
        }
        return changed;
    }

    private void CopySelectionOrThis()
    {
        var selected = MessageSelection.Current.Take(MessageId);
        // "Copy" with a live selection in this message copies what was selected.
        if (selected is { Length: > 0 }) { CopyToClipboard(selected); return; }
        CopyThis();
    }

    private void CopyThis()
    {
        // The text, every attachment's local file, the first thumbnail image, and the rendered-markdown fragment
        // ride one DataObject.
        var paths = new List<string>(Attachments.Count);
        BitmapSource image = null;
        foreach (var attachment in Attachments)
        {
            if (attachment.LocalPath is { Length: > 0 } path) paths.Add(path);
            // Only the first attachment whose thumbnail is a BitmapSource supplies the image.
            // Attachments without a local path add no file.
            image ??= attachment.Thumbnail as BitmapSource;
        }
        CopyToClipboard(MessageClipboard.Build(Text, paths), image);
    }

    internal static void CopyToClipboard(string text)
        => CopyToClipboard(MessageClipboard.Build(text, []), null);

    internal static void CopyToClipboard(MessageClipboard.Payload payload, BitmapSource image)
    {
        // If there is no text, no files and no image, the clipboard is left untouched rather than
        // cleared.
        if (payload.IsEmpty && image == null) return;
        var data = new DataObject();
        if (payload.Text.Length > 0) data.SetText(payload.Text);
        if (payload.Files.Count > 0)
        {
            var files = new System.Collections.Specialized.StringCollection();
            foreach (var path in payload.Files) files.Add(path);
            data.SetFileDropList(files);
        }
        if (image != null) data.SetImage(image);
        // The HTML fragment is added only when the payload has text or files, so an image-only
        // copy carries just the bitmap.
        if (!payload.IsEmpty) data.SetText(payload.CfHtml, TextDataFormat.Html);
        // SetDataObject is one one-shot COM write and WPF does not retry its transient clipboard failures.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            // copy: true asks the system to keep the data after this process exits.
            try { Clipboard.SetDataObject(data, copy: true); }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or OutOfMemoryException)
            {
                // Retries block the calling thread for up to about 400 ms in total. After five
                // failures the copy is dropped without notice.
                System.Threading.Thread.Sleep(80);
                continue;
            }
            return;
        }
    }
}
