using EllaRa.Core.Chat;
using EllaRa.Core.Protocol;

namespace EllaRa.App.ViewModels;

/// <summary>The callbacks a template-share row uses to reach the outside world.
/// Missing hooks leave the matching action unable to help, without failing.</summary>
public sealed record BotTemplateCardHooks(
    Action<BotTemplateShareCard>? Confirm = null,
    Func<string, bool>? CopyLink = null,
    Func<BotTemplateShareCard, Task<bool>>? Update = null,
    Func<BotTemplateShareCard, Task<bool>>? Delete = null,
    Func<BotTemplateShareCard, Task<bool>>? Publish = null,
    Action<BotTemplateCardRow>? Details = null,
    Func<string, Uri?>? AvatarOf = null)
{
    /// <summary>No callbacks, ever — the row still renders, it just does nothing.</summary>
    public static readonly BotTemplateCardHooks None = new();
}

/// <summary>
/// One bot-template-share transcript row. The row owns only per-message UI
/// state; when the published card changes, the timeline absorbs the new
/// version into this same card.
/// </summary>
public sealed class BotTemplateCardRow : TranscriptRow
{
    private readonly BotTemplateCardHooks _hooks;
    private ChatMessage _message;
    private BotTemplateShareCard _card;
    private bool _busy;
    private bool _confirmingDelete;
    private string? _failure;
    private string? _copied;

    public BotTemplateCardRow(ChatMessage message, BotTemplateCardHooks hooks, string? rowId = null) : base(rowId ?? message.Id)
    {
        _hooks = hooks;
        _message = message;
        // Only messages carrying a template share can back this row; anything else throws.
        _card = message.BotTemplateShare ?? throw new ArgumentException("不是模板卡那一行", nameof(message));
        ConfirmCommand = new RelayCommand(() => _hooks.Confirm?.Invoke(_card), () => IsDraft && !_busy);
        CopyLinkCommand = new RelayCommand(CopyLink, () => IsPublished && HasShareUrl);
        UpdateCommand = new AsyncCommand(UpdateAsync, () => IsPublished && !_busy);
        DeleteCommand = new AsyncCommand(DeleteAsync, () => IsPublished && !_busy);
        CancelDeleteCommand = new RelayCommand(() => { _confirmingDelete = false; RaiseAll(); }, () => _confirmingDelete);
        PublishCommand = new AsyncCommand(PublishAsync, () => IsDraft && !_busy);
        DetailsCommand = new RelayCommand(() => _hooks.Details?.Invoke(this), () => IsDraft);
    }

    /// <summary>The share card id, the durability record's key.</summary>
    public string CardId => _card.Id;

    public override string ReadMessageId => _message.Id;

    public string AgentId => _card.AgentId;

    public BotTemplateShareCard Card => _card;

    /// <summary>Whether this draft still carries the rendered app exchange.</summary>
    public bool IsGrokDraft => IsDraft && _card.PreviewJson is not null;

    /// <summary>Whether the draft has no preview and uses the older card layout.</summary>
    public bool IsLegacyLayout => !IsGrokDraft;

    /// <summary>The small “未发布” mark pinned over old unpublished cards.</summary>
    public string DraftPill => "未发布";

    /// <summary>The owner's avatar (see <see cref="MessageRow.AvatarUrl"/>).</summary>
    public Uri? AvatarUrl => _hooks.AvatarOf?.Invoke(_card.AgentId);

    /// <summary>
    /// Falls back from the share name to the agent name, then to a fixed label when both are empty.
    /// </summary>
    public string Title => _card.Name.Length > 0 ? _card.Name : _card.AgentName.Length > 0 ? _card.AgentName : "Bot 模板";

    public string Summary => _card.Summary;

    public bool HasSummary => Summary.Trim().Length > 0;

    /// <summary>The author's note from the preview step — a draft-only nicety, hidden once the share is a live link.</summary>
    public string Note => _card.Note;

    /// <summary>
    /// The note shows only on drafts without a preview; published or preview drafts hide it.
    /// </summary>
    public bool HasNote => Note.Length > 0 && IsDraft && !IsGrokDraft;

    public bool IsDraft => _card.Status == BotTemplateShareStatus.Draft;

    public bool IsPublished => _card.Status == BotTemplateShareStatus.Published;

    public bool IsDeleted => _card.Status == BotTemplateShareStatus.Deleted;

    /// <summary>Mirrors the skill-share card's link convention.</summary>
    public string? ShareUrl => _card.ShareUrl;

    public bool HasShareUrl => !string.IsNullOrEmpty(_card.ShareUrl);

    /// <summary>The published state's plain-founder headline.</summary>
    public string Headline => IsDeleted
        ? "分享链接已删除"
        : IsPublished
            ? "已发布 · " + _card.ScopeLabel + (_card.Version > 1 ? $" · 第 {_card.Version} 版" : string.Empty)
            : _card.TemplateId is null ? "草稿 · 等你确认发布" : "新版本草稿 · 等你确认";

    public bool ShowsLink => IsPublished && HasShareUrl;

    /// <summary>
    /// This is gated on IsPublished, so an absorbed deleted card hides the confirmation even if the
    /// flag lingers.
    /// </summary>
    public bool ConfirmingDelete => _confirmingDelete && IsPublished;

    /// <summary>Edit/View/Delete: shown once published, and not while confirming a delete.</summary>
    public bool ShowsActions => IsPublished && !_confirmingDelete;

    public bool IsBusy => _busy;

    /// <summary>
    /// Precedence is failure, then the copy result, then the in-flight text. A stale copy message
    /// never hides an error.
    /// </summary>
    public string StatusText => _failure
                                ?? _copied
                                ?? (_busy ? (IsDraft ? "正在发布…" : "正在处理…") : string.Empty);

    public bool HasStatus => StatusText.Length > 0;

    public bool IsFailed => _failure is not null;

    public RelayCommand ConfirmCommand { get; }

    public AsyncCommand PublishCommand { get; }

    public RelayCommand DetailsCommand { get; }

    public RelayCommand CopyLinkCommand { get; }

    public AsyncCommand UpdateCommand { get; }

    public AsyncCommand DeleteCommand { get; }

    public RelayCommand CancelDeleteCommand { get; }

    /// <summary>
    /// Takes a newer publish/update/delete of the same share in place. Returns
    /// <see langword="true"/> when visible state changed.
    /// </summary>
    public bool Absorb(ChatMessage message)
    {
        // Only the very same message with the very same text is skipped outright. Any other
        // message is checked for a share card and compared by card below.
        if (ReferenceEquals(message, _message) && ReferenceEquals(message.Text, _message.Text))
        {
            return false;
        }
        var candidate = message.BotTemplateShare;
        if (candidate is null)
        {
            return false;
        }

        // The message and card are swapped in even when the card compares equal, so later commands
        // act on the newest instance. Only a real change resets the per-row UI state and raises
        // notifications.
        var changed = candidate != _card;
        _message = message;
        _card = candidate;
        if (changed)
        {
            // This is what ends a successful publish. PublishAsync leaves the row busy after
            // delivery until the new card version arrives here, or until Fail is called.
            _busy = false;
            _failure = null;
            _copied = null;
            _confirmingDelete = false;
            RaiseAll();
        }

        return changed;
    }

    /// <summary>Shows publish failure and clears the in-flight mark.</summary>
    public void Fail(string message)
    {
        _busy = false;
        _failure = message;
        RaiseAll();
    }

    private void CopyLink()
    {
        if (ShareUrl is null)
        {
            return;
        }

        // An earlier failure is cleared so the copy result can show, since failure outranks it in
        // StatusText.
        _failure = null;
        _copied = _hooks.CopyLink?.Invoke(ShareUrl) == true ? "链接已复制" : "复制不了，手动选中链接复制吧。";
        RaiseAll();
    }

    public async Task PublishAsync()
    {
        if (_hooks.Publish is not { } publish || _busy || !IsDraft)
        {
            return;
        }

        _busy = true;
        _failure = null;
        _copied = null;
        RaiseAll();
        // ConfigureAwait(true) resumes on the captured context, so the state changes and Raise
        // calls after the await run where the binding expects them.
        var delivered = await publish(_card).ConfigureAwait(true);
        // A delivered publish keeps the row busy on purpose. Only a failed delivery clears it
        // here.
        if (!delivered)
        {
            _busy = false;
            _failure = "没连上中心，稍后再试。";
            RaiseAll();
        }
    }

    private async Task UpdateAsync()
    {
        if (_hooks.Update is not { } update)
        {
            return;
        }

        _busy = true;
        _failure = null;
        _copied = null;
        RaiseAll();
        var delivered = await update(_card).ConfigureAwait(true);
        // Unlike publish, update clears the busy mark as soon as the hook returns, whatever the
        // outcome.
        _busy = false;
        if (!delivered)
        {
            _failure = "没连上中心，稍后再试。";
        }

        RaiseAll();
    }

    private async Task DeleteAsync()
    {
        // Delete takes two presses. The first only arms the confirmation and clears stale
        // messages, and the second actually calls the hook.
        if (!_confirmingDelete)
        {
            _confirmingDelete = true;
            _failure = null;
            _copied = null;
            RaiseAll();
            return;
        }

        if (_hooks.Delete is not { } delete)
        {
            return;
        }

        _busy = true;
        RaiseAll();
        var delivered = await delete(_card).ConfigureAwait(true);
        _busy = false;
        // Confirmation is dropped after the attempt whether or not it was delivered. A failure
        // shows its message instead.
        _confirmingDelete = false;
        if (!delivered)
        {
            _failure = "没连上中心，稍后再试。";
        }

        RaiseAll();
    }

    /// <summary>
    /// Every derived property and command depends on the card or the flags, so all are raised
    /// together. A new bound property must be added here or it will go stale.
    /// </summary>
    private void RaiseAll()
    {
        Raise(nameof(Card));
        Raise(nameof(IsGrokDraft));
        Raise(nameof(IsLegacyLayout));
        Raise(nameof(DraftPill));
        Raise(nameof(AvatarUrl));
        Raise(nameof(Title));
        Raise(nameof(Summary));
        Raise(nameof(HasSummary));
        Raise(nameof(Note));
        Raise(nameof(HasNote));
        Raise(nameof(IsDraft));
        Raise(nameof(IsPublished));
        Raise(nameof(IsDeleted));
        Raise(nameof(ShareUrl));
        Raise(nameof(HasShareUrl));
        Raise(nameof(Headline));
        Raise(nameof(ShowsLink));
        Raise(nameof(ConfirmingDelete));
        Raise(nameof(ShowsActions));
        Raise(nameof(IsBusy));
        Raise(nameof(StatusText));
        Raise(nameof(HasStatus));
        Raise(nameof(IsFailed));
        ConfirmCommand.Refresh();
        PublishCommand.Refresh();
        DetailsCommand.Refresh();
        CopyLinkCommand.Refresh();
        UpdateCommand.Refresh();
        DeleteCommand.Refresh();
        CancelDeleteCommand.Refresh();
    }
}
