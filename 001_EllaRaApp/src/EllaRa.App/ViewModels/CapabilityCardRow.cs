/*
 * Drives one credential card in the chat. It wraps the center's CredentialCard and derives every
 * shown flag and text from the card's effective status plus a local phase (Idle, Waiting, Timeout,
 * Busy, Failed); the commands' can-execute checks read the same state. Three inputs move it:
 * Absorb takes a resent message and re-runs ApplyCard, Tick re-reads the time-dependent status and
 * times out a stalled authorization, and the commands call the hooks and advance the phase. Every
 * phase change goes through SetPhase, which raises all derived properties and refreshes the
 * commands. The constructor subscribes to the shared logo cache, and Detach undoes that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using EllaRa.App.Services;
using EllaRa.Core.Chat;
using EllaRa.Core.Protocol;

namespace EllaRa.App.ViewModels;

/// 聊天里的凭据卡行。
/// 展开态的几种变体：
/// 未填（授权按钮 / 各项输入 / 添加按钮）、等待授权、回来重试、安全保存中、
/// 保存失败（详细文本保留着让用户改一改）、安全保存完成（出折叠完成控件）。
/// 折叠行显示机械状态。
/// 完成态折叠行不跟主要动作命令，避免把
/// 「已授权/已添加/已保持私密」误读为再次保存或添加能力。过期状态不显示主要动作命令。
/// 状态判定单一来源是 `CredentialCard`。
/// header 与内部瞬时按钮分开：这里只保留稳定的 <c>ShowsHeaderButton</c> /
/// <c>HeaderCommand</c>，等待授权时不放主要动作。
public sealed class CapabilityCardRow : TranscriptRow
{
    /// 预览占位卡用的标记。
    private const string PreviewSentinel = "credential-card-gateway";

    // 等待授权回跳的上限，过了退回可重试状态。
    private static readonly TimeSpan AuthWaitMax = TimeSpan.FromMinutes(10);

    /// 强调色 `#0ea5e9`。
    /// 凭据卡的色条 / 图标底 / 标题色用它；跟 ACTION 卡的琥珀系区分开。
    private static readonly Color Accent = Color.FromRgb(0x0E, 0xA5, 0xE9);

    private readonly CapabilityCardHooks _hooks;
    private ChatMessage _message;
    private CredentialCard _card;
    /// <summary>
    /// Local expanded-state phase; it only matters while IsOpen is true.
    /// </summary>
    private CapabilityCardPhase _phase;
    private string? _failure;
    /// <summary>
    /// DateTime.UtcNow ticks stamped when Waiting began; Tick compares against it.
    /// </summary>
    private long _waitingSince;
    /// <summary>
    /// Last status seen by Tick or ApplyCard, so a status change is handled once.
    /// </summary>
    private CredentialStatus _lastStatus;

    public CapabilityCardRow(ChatMessage message, CapabilityCardHooks hooks, string? rowId = null)
        : base(rowId ?? message.Id)
    {
        _hooks = hooks;
        _message = message;
        // Rows can only be built from a message that carries a credential card.
        _card = message.Credential ?? throw new ArgumentException("不是凭据卡那一行", nameof(message));

        Tint = Freeze(new SolidColorBrush(Accent));
        // Same accent at 14% opacity for the icon background. Both brushes are frozen, so they
        // cannot be modified afterwards.
        TintSoft = Freeze(new SolidColorBrush(Accent) { Opacity = 0.14 });
        Fields = [];
        // Authorize is also the retry path, so it stays enabled after Timeout or Failed but not
        // while Waiting or Busy.
        AuthorizeCommand = new RelayCommand(Authorize, () =>
            IsAuth && IsOpen && _phase is CapabilityCardPhase.Idle or CapabilityCardPhase.Timeout or CapabilityCardPhase.Failed);
        // While Waiting, the same Authorize action is reachable only through this command, which
        // reopens the link.
        ReopenCommand = new RelayCommand(Authorize, () => IsAuth && IsOpen && _phase == CapabilityCardPhase.Waiting);
        InstallCommand = new AsyncCommand(InstallAsync,
            () => IsInstall && IsOpen && _phase is CapabilityCardPhase.Idle or CapabilityCardPhase.Failed);
        SaveCommand = new AsyncCommand(SaveAsync,
            () => IsInputs && IsOpen && _phase is CapabilityCardPhase.Idle or CapabilityCardPhase.Failed
                && Fields.All(static field => field.IsFilled));
        // Dismiss only reports the card id; the phase and status change only when the center's
        // update comes back.
        DismissCommand = new RelayCommand(() => _hooks.Dismiss?.Invoke(RequestId), () => IsOpen);

        // The cache is a shared instance, so the row stays subscribed until Detach is called.
        LogoCache.Shared.Loaded += OnLogoLoaded;
        // initial: true means there is no previous card, so no values are carried and the phase is
        // not reset.
        ApplyCard(initial: true);
    }

    /// 卡的 cardId——授权回跃、保存、忽略都要认它。
    public string RequestId => _card.Id;

    // 读回判据套消息 id，不套主体文本：凭据卡那条多半根本没有正文。
    public override string ReadMessageId => _message.Id;
    public string Key => _card.Key;

    /// 展示名用中心给的。
    public string Title => _card.Name;
    public string Summary => _card.Summary;
    public bool HasSummary => Summary.Trim().Length > 0;
    public string Note => _card.Note;
    /// <summary>
    /// The note is only shown while the card is open, and it replaces the headline.
    /// </summary>
    public bool HasNote => Note.Length > 0 && IsOpen;

    public bool IsAuth => _card.Mode == CredentialMode.Auth;
    public bool IsInputs => _card.Mode == CredentialMode.Inputs;
    public bool IsInstall => _card.Mode == CredentialMode.Install;

    /// <summary>
    /// The first character of the title, or "?" when the title is empty.
    /// </summary>
    public string Initial => Title.Length > 0 ? Title[..1] : "?";

    /// 中心给的 `icon` 以 `http(s)` 开头时才是品牌 logo 的 URL，其余不当图片用。
    public string? LogoUrl => _card.Icon is { } icon
        && icon.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? icon : null;

    /// <summary>
    /// Resolve can return no image before loading finishes; OnLogoLoaded re-raises these properties
    /// when it arrives.
    /// </summary>
    public ImageSource? Logo => LogoUrl is { } url ? LogoCache.Shared.Resolve(url) : null;
    public bool HasLogo => Logo is not null;
    public bool ShowsInitial => !HasLogo;

    /// 色条 / 图标底 / 标题色。没有 logo 时首字母占位也用这条色。
    public Brush Tint { get; }

    /// 图标底。
    public Brush TintSoft { get; }

    /// 输入型卡的各项输入。
    public IReadOnlyList<CapabilityCardField> Fields { get; private set; }

    /// 本进程里用户是否对这张卡点过授权 / 添加 / 保存。
    public bool ActedOn { get; private set; }

    /// 现在的状态（派生时钟，过了自然日自己变 <see cref="CredentialStatus.Expired"/>）。
    public CredentialStatus Status => _card.EffectiveStatus(ChatTime.Now());

    public bool IsIdle => IsOpen && _phase == CapabilityCardPhase.Idle;
    public bool IsWaiting => IsOpen && _phase == CapabilityCardPhase.Waiting;
    public bool IsTimeout => IsOpen && _phase == CapabilityCardPhase.Timeout;
    public bool IsBusy => IsOpen && _phase == CapabilityCardPhase.Busy;
    public bool IsFailed => IsOpen && _phase == CapabilityCardPhase.Failed;

    /// 安全保存 / 已授权 / 已添加终态。
    public bool IsDone => CredentialCard.IsSettled(Status);

    /// 过期或用户关闭都下沉成低调折叠，不聊天正文重复卡片 header。
    public bool IsClosed => Status is CredentialStatus.Cancelled or CredentialStatus.Expired;

    /// 还在要你接手的那一刻。
    public bool IsOpen => !IsDone && !IsClosed;
    /// <summary>
    /// Input-mode cards have no header button, and it is hidden while Waiting so the user is not
    /// offered a second open.
    /// </summary>
    public bool ShowsHeaderButton => IsOpen && (IsAuth || IsInstall) && _phase != CapabilityCardPhase.Waiting;
    public ICommand HeaderCommand => IsInstall ? InstallCommand : AuthorizeCommand;

    // ---- 头部文案 ----

    public bool ShowsHeadline => IsOpen && !HasNote;
    /// <summary>
    /// For an input card with 3 fields this reads "需要你填 3 项凭据".
    /// </summary>
    public string Headline => IsAuth
        ? (_card.AuthExpired ? "授权已失效，需要重新授权" : "需要你本人授权")
        : IsInstall ? "还没添加到你的账号" : $"需要你填 {Fields.Count} 项凭据";

    /// <summary>
    /// Idle and closed cards yield an empty string, which makes HasStatus false.
    /// </summary>
    public string StatusText => IsOpen ? _phase switch
    {
        CapabilityCardPhase.Waiting => $"正在等待「{Title}」授权…",
        CapabilityCardPhase.Timeout => $"「{Title}」授权未完成。",
        CapabilityCardPhase.Busy => IsInstall ? "正在添加…" : "正在保存…",
        CapabilityCardPhase.Failed => _failure ?? "没成功，再试一次。",
        _ => string.Empty,
    } : string.Empty;

    public bool HasStatus => StatusText.Length > 0;

    // ---- 折叠 header ----

    public string DoneText => Status switch
    {
        CredentialStatus.Authorized => $"「{Title}」已授权，助手接着干刚才的事。",
        CredentialStatus.Installed => $"「{Title}」已添加，助手接着干刚才的事。",
        _ => $"「{Title}」的凭据已安全保存并保持私密，助手接着干刚才的事。",
    };
    public string DoneMark => Status switch
    {
        CredentialStatus.Authorized => "已授权",
        CredentialStatus.Installed => "已添加",
        _ => "已保存",
    };

    public string ClosedText => Status == CredentialStatus.Expired
        ? $"「{Title}」的凭据卡已过期，需要的话让助手再发一次。"
        : $"你关掉了「{Title}」的凭据卡。";
    public string ClosedMark => Status == CredentialStatus.Expired ? "已过期" : "已关闭";

    /// 主要按钮的文字；授权超时或失败后改为「重试」。
    public string PrimaryLabel => IsAuth
        ? (_phase is CapabilityCardPhase.Timeout or CapabilityCardPhase.Failed ? "重试" : "授权")
        : (IsInstall ? "添加" : "安全保存");

    // ---- 命令 ----

    public RelayCommand AuthorizeCommand { get; }
    public RelayCommand ReopenCommand { get; }
    public AsyncCommand InstallCommand { get; }
    public AsyncCommand SaveCommand { get; }
    public RelayCommand DismissCommand { get; }

    // ---- 由列表调用 ----

    /// 中心可能重发；只有内容变化时吸收，避免清掉当前的输入 / 授权中 / 重试状态。
    public bool Absorb(ChatMessage message)
    {
        // The exact same message object with the same text reference is a no-op.
        if (ReferenceEquals(message.Text, _message.Text) && ReferenceEquals(message, _message))
        {
            return false;
        }

        // A message without a card is ignored, and the current card stays.
        if (message.Credential is not { } card)
        {
            return false;
        }

        // The message reference is always updated, but the card is re-applied only when the text
        // differs by ordinal comparison. So a resend with identical text keeps typed values and
        // the current phase untouched.
        var contentChanged = !string.Equals(message.Text, _message.Text, StringComparison.Ordinal);
        _message = message;
        if (contentChanged)
        {
            var previous = _card;
            _card = card;
            ApplyCard(initial: false, previous: previous);
            return true;
        }

        return false;
    }

    public void Fail(string message)
    {
        // Timeout and Failed are left alone, so a late failure does not overwrite an earlier one
        // or a timeout.
        if (_phase is CapabilityCardPhase.Idle or CapabilityCardPhase.Waiting or CapabilityCardPhase.Busy)
        {
            SetPhase(CapabilityCardPhase.Failed, message);
        }
    }

    /// 每次机械刷新进来一下：状态自然日翻页都落地到这里。
    /// 卡的展开态是本地状态机，机械刷新是另一个输入源。
    public void Tick(long nowTicks)
    {
        var status = Status;
        // For example, a pending card that passes its expiry day flips to Expired here without any
        // new message arriving.
        if (status != _lastStatus)
        {
            _lastStatus = status;
            if (!IsOpen)
            {
                // Closing wipes typed values and resets the phase, so nothing entered stays in a
                // card that can no longer be saved.
                foreach (var field in Fields)
                {
                    field.Value = string.Empty;
                }

                SetPhase(CapabilityCardPhase.Idle, null);
            }
            else
            {
                RaiseAll();
            }
        }

        // 浏览器被带走又没回跳时，别一直转；10 分钟后退回可重试状态，
        // 但保留点过按钮这个事实。
        if (IsOpen && _phase == CapabilityCardPhase.Waiting
            && nowTicks - _waitingSince > AuthWaitMax.Ticks)
        {
            SetPhase(CapabilityCardPhase.Timeout, null);
        }
    }

    /// 解除对 logo 缓存的订阅。
    public void Detach() => LogoCache.Shared.Loaded -= OnLogoLoaded;

    /// 预览用：直接把卡摆到某个展开阶段。
    public void AssumePhaseForPreview(CapabilityCardPhase phase, string? failure = null)
    {
        if (phase == CapabilityCardPhase.Waiting)
        {
            // Stamping the start keeps a previewed Waiting card from timing out at the next Tick.
            _waitingSince = DateTime.UtcNow.Ticks;
        }

        SetPhase(phase, failure ?? (phase == CapabilityCardPhase.Failed ? "中心没有收下这些值，检查后再试一次。" : null));
    }

    // ---- 内部 ----

    private void ApplyCard(bool initial, CredentialCard? previous = null)
    {
        // Identity is the id, agent id, key and mode together.
        var same = previous is not null
            && previous.Id == _card.Id
            && previous.AgentId == _card.AgentId
            && previous.Key == _card.Key
            && previous.Mode == _card.Mode;
        // Values are carried only when the previous card was the same subject, still in input
        // mode, open, and pending at the current time.
        var freshInputs = same && IsInputs && IsOpen
            && previous!.IsPending(ChatTime.Now());
        var previousFields = Fields;

        // 同一张卡重发时，已经填的字按 (name, secret) 沿用；
        // 新卡家族、或上一张卡已经不在等待时，全部归零。
        List<CapabilityCardField> fields = [];
        if (IsInputs)
        {
            foreach (var input in _card.Inputs)
            {
                // A field is matched by name and secret flag; a renamed field, or one that changed
                // between secret and plain, starts empty.
                var carried = freshInputs
                    ? previousFields.FirstOrDefault(field =>
                        field.Name == input.Name && field.IsSecret == input.Secret)
                    : null;
                // If the input and provider are unchanged, the old object is reused with its
                // reveal state. Otherwise a new field is built with the carried value copied in.
                var field = carried is { } c && c.Matches(input, _card.Name)
                    ? c
                    : new CapabilityCardField(input, _card.Name, _hooks.OpenBrowser, () => RefreshCommands())
                    {
                        Value = carried?.Value ?? string.Empty,
                        SubmitCommand = SaveCommand,
                    };
                fields.Add(field);
            }
        }

        // Compared by field object reference. When every field was reused, the old list stays and
        // no Fields change is raised.
        var fieldsChanged = !previousFields.SequenceEqual(fields);
        Fields = fieldsChanged ? fields : previousFields;
        // Fields dropped from the list are blanked so their typed values do not linger in orphaned
        // objects.
        foreach (var previousField in previousFields)
        {
            if (!Fields.Contains(previousField))
            {
                previousField.Value = string.Empty;
            }
        }

        if (fieldsChanged)
        {
            Raise(nameof(Fields));
        }

        // Syncing here keeps the next Tick from treating this applied card as a status change.
        _lastStatus = Status;

        // 「同一项」按 (requestId, agentId, key, mode) 认。
        bool sameSubject = previous is not null
            && previous.Id == _card.Id
            && previous.AgentId == _card.AgentId
            && previous.Key == _card.Key
            && previous.Mode == _card.Mode;

        // 换了另一项能力，或卡已不再打开 → 展开态重置。
        if (!initial && (!sameSubject || !IsOpen))
        {
            _phase = CapabilityCardPhase.Idle;
            _failure = null;

            // 换了另一项时，点过的事实不属于新卡；同一项只是折回去时保留。
            if (!sameSubject)
            {
                ActedOn = false;
            }
        }
        else if (_phase == CapabilityCardPhase.Failed && IsAuth && _card.AuthUrl is not null)
        {
            // 重发带来了授权链接，之前的失败已经过时，退回待授权。
            _phase = CapabilityCardPhase.Idle;
            _failure = null;
        }

        if (!IsOpen)
        {
            // Same cleanup as in Tick, so a resend that closes the card also drops typed values.
            foreach (var field in Fields)
            {
                field.Value = string.Empty;
            }
        }

        RaiseAll();
    }

    private void Authorize()
    {
        var raw = _card.AuthUrl;
        // Only absolute http or https links are opened; anything else goes to Failed, using the
        // card's reason if it gives one.
        if (raw is null || !Uri.TryCreate(raw, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            ActedOn = true;

            // 链接不可用，但「用户触碰过」已经是事实，照样报上去。
            _hooks.Opened?.Invoke(RequestId);
            SetPhase(CapabilityCardPhase.Failed, _card.AuthReason ?? "中心还没给出授权链接，稍后再点一次。");
            return;
        }

        ActedOn = true;
        var url = uri.ToString();
        // A missing browser hook counts as failure. In that case Opened is not reported and the
        // URL is shown for copying.
        if (!(_hooks.OpenBrowser?.Invoke(url) ?? false))
        {
            SetPhase(CapabilityCardPhase.Failed, $"打不开浏览器，把这个地址贴进浏览器完成授权：{url}");
            return;
        }

        // Reopening while already Waiting keeps the original timestamp, so the 10-minute limit
        // counts from the first open.
        if (_phase != CapabilityCardPhase.Waiting)
        {
            _waitingSince = DateTime.UtcNow.Ticks;
            SetPhase(CapabilityCardPhase.Waiting, null);
        }

        // Opened is reported after the browser call; its task result is not awaited.
        _hooks.Opened?.Invoke(RequestId);
    }

    private async Task InstallAsync()
    {
        ActedOn = true;
        SetPhase(CapabilityCardPhase.Busy, null);
        // Install sends an empty value map. A missing Save hook counts as failure.
        var ok = _hooks.Save is not null
            && await _hooks.Save(RequestId, new Dictionary<string, string>());
        // On success the phase stays Busy until a card update closes the card and ApplyCard or
        // Tick resets it.
        if (!ok)
        {
            SetPhase(CapabilityCardPhase.Failed, "还没连上中心，稍后再试。");
        }
    }

    private async Task SaveAsync()
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var field in Fields)
        {
            // Values are trimmed and blank ones are left out, so fields " abc " and "" send only
            // {first name: "abc"}. With duplicate names the later field wins.
            var v = field.Value.Trim();
            if (v.Length > 0)
            {
                values[field.Name] = v;
            }
        }

        // 全是空白就不提交。
        if (values.Count == 0)
        {
            return;
        }

        ActedOn = true;
        SetPhase(CapabilityCardPhase.Busy, null);
        var ok = _hooks.Save is not null && await _hooks.Save(RequestId, values);
        if (!ok)
        {
            SetPhase(CapabilityCardPhase.Failed, "还没连上中心，稍后再试。");
        }
    }

    private void SetPhase(CapabilityCardPhase phase, string? failure)
    {
        // Every phase change raises every derived property and refreshes the commands, because
        // nearly all of them read _phase.
        _phase = phase;
        _failure = failure;
        RaiseAll();
    }

    private void RaiseAll()
    {
        Raise(nameof(Title)); Raise(nameof(Summary)); Raise(nameof(HasSummary));
        Raise(nameof(Note)); Raise(nameof(HasNote));
        Raise(nameof(IsAuth)); Raise(nameof(IsInputs)); Raise(nameof(IsInstall));
        Raise(nameof(Initial)); Raise(nameof(Logo)); Raise(nameof(HasLogo)); Raise(nameof(ShowsInitial));
        Raise(nameof(Status)); Raise(nameof(IsIdle)); Raise(nameof(IsWaiting)); Raise(nameof(IsTimeout));
        Raise(nameof(IsBusy)); Raise(nameof(IsDone)); Raise(nameof(IsClosed));
        Raise(nameof(IsFailed)); Raise(nameof(IsOpen));
        Raise(nameof(ShowsHeaderButton)); Raise(nameof(HeaderCommand));
        Raise(nameof(Headline)); Raise(nameof(ShowsHeadline));
        Raise(nameof(StatusText)); Raise(nameof(HasStatus));
        Raise(nameof(DoneText)); Raise(nameof(DoneMark));
        Raise(nameof(ClosedText)); Raise(nameof(ClosedMark));
        Raise(nameof(PrimaryLabel));
        // Can-execute checks depend on the phase and status, so commands are refreshed after each
        // raise.
        RefreshCommands();
    }

    private void RefreshCommands()
    {
        AuthorizeCommand.Refresh();
        ReopenCommand.Refresh();
        InstallCommand.Refresh();
        SaveCommand.Refresh();
        DismissCommand.Refresh();
    }

    private void OnLogoLoaded(string url)
    {
        // The cache event is shared by all rows, so only a load for this row's own URL re-raises.
        if (url == LogoUrl)
        {
            Raise(nameof(Logo));
            Raise(nameof(HasLogo));
            Raise(nameof(ShowsInitial));
        }
    }

    private static Brush Freeze(Brush brush)
    {
        // A frozen brush cannot be changed afterwards and can be shared across threads.
        brush.Freeze();
        return brush;
    }
}
