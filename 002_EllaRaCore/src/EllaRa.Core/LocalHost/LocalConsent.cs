namespace EllaRa.Core.LocalHost;

/// <summary>
/// One local operation the assistant wants to perform, described in the terms a person sees.
/// </summary>
public sealed record LocalConsentRequest(LocalMethod Method, string Detail, bool Sensitive, string? Via = null)
{
    /// <summary>
    /// <c>"local"</c> if the request arrived on this computer, <c>"remote"</c> if it came over a
    /// relay–keyed client. Only a remote request is ever answerable from another device.
    /// </summary>
    public bool IsRemote => string.Equals(Via, "remote", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only a request that cannot be remembered reaches the prompt in Authorize; a rememberable one
    /// passes once the switch is on.
    /// </summary>
    public string Title => LocalMethods.Title(Method);
    public string DetailLabel => LocalMethods.DetailLabel(Method);

    /// <summary>
    /// Whether "remember for this chat" is offered. Sensitive requests and command runs are never
    /// offered a remember option at all — they ask on every single use.
    /// </summary>
    public bool CanRemember => !Sensitive && Method != LocalMethod.ExecRun;
}

/// <summary>
/// Where remote control over the local tools is stored between restarts. The default is one bool
/// in the app's preferences file.
/// </summary>
public interface ILocalToolPreference
{
    bool ToolsEnabled { get; set; }
}

/// <summary>
/// Starts false and lives only as long as the process, so the switch is back off after a restart.
/// </summary>
public sealed class InMemoryToolPreference : ILocalToolPreference
{
    public bool ToolsEnabled { get; set; }
}

/// <summary>
/// The first-time grant: ask the person, on this computer only, whether a remote device may take
/// control of the local tools. One dialog up front, so no per-call prompt for a typical session.
/// </summary>
public interface ILocalGrantPrompt
{
    /// <summary>Blocks until answered. True means control is now enabled.</summary>
    bool AskGrant();
}

/// <summary>
/// Decides whether a local operation may run. The switch comes first, with a one-time grant dialog
/// when it is off. Then a request that cannot be remembered is put to the per-use prompt.
/// Switch-exempt methods skip both.
/// </summary>
public sealed class LocalConsentGate
{
    /// <summary>Never on by default; the value is restored at launch.</summary>
    public LocalConsentGate(
        ILocalToolPreference? preference = null,
        ILocalConsentPrompt? prompt = null,
        ILocalGrantPrompt? grantPrompt = null,
        Func<DateTimeOffset>? clock = null)
    {
        // With no preference handed in, the switch starts off and is not kept across restarts.
        this.preference = preference ?? new InMemoryToolPreference();
        this.prompt = prompt;
        this.grantPrompt = grantPrompt;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    private readonly ILocalToolPreference preference;
    private readonly ILocalConsentPrompt? prompt;
    private readonly ILocalGrantPrompt? grantPrompt;
    private readonly Func<DateTimeOffset> clock;
    private Task<bool>? grantInFlight;
    private readonly HashSet<LocalMethod> remembered = new();
    private readonly Lock gate = new();
    /// <summary>
    /// MinValue puts the first grant outside any cooldown: now minus MinValue is far beyond two
    /// minutes.
    /// </summary>
    private DateTimeOffset grantDeniedAt = DateTimeOffset.MinValue;

    /// <summary>
    /// For the host tests, where there is no one to ask.
    /// Shared instance: it never accretes state, so reusing it is safe and keeps reference identity meaningful.
    /// </summary>
    public static LocalConsentGate Unguarded { get; } = new LocalConsentGate(
        preference: new InMemoryToolPreference { ToolsEnabled = true },
        prompt: AlwaysAllow.Instance);

    private sealed class AlwaysAllow : ILocalConsentPrompt
    {
        public static readonly AlwaysAllow Instance = new();

        /// <summary>
        /// AllowOnce is the one answer Authorize lets through.
        /// </summary>
        public ConsentDecision Ask(LocalConsentRequest request) => ConsentDecision.AllowOnce;
    }

    /// <summary>
    /// Raised on the calling thread just before the denial is thrown.
    /// </summary>
    public event Action<LocalMethod>? Blocked;
    public event Action<bool>? ToolsEnabledChanged;

    /// <summary>A refused grant dialog is not re-asked inside this window.</summary>
    public static readonly TimeSpan GrantDenyCooldown = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Whether a remote device may use the local hands at all. True: requests go to the prompt and
    /// the remember set. False: every request is refused. Changing the value forgets everything and
    /// is persisted by the preference handed in at construction.
    /// </summary>
    public bool ToolsEnabled
    {
        get => preference.ToolsEnabled;
        set
        {
            // Setting the same value is a no-op: no session reset and no event.
            if (preference.ToolsEnabled == value) return;
            preference.ToolsEnabled = value;
            // Reset before the event, so a handler already sees an empty session.
            ResetSession();
            ToolsEnabledChanged?.Invoke(value);
        }
    }

    /// <summary>
    /// Forget what was granted for this chat. Called after a reply is delivered, on an abort, on a
    /// new chat, and when the app gains or regains focus. An approval is per chat, never ambient.
    /// </summary>
    public void ResetSession()
    {
        lock (gate) remembered.Clear();
    }

    /// <summary>
    /// Returns silently if the operation may proceed, otherwise throws a denial the model can read.
    /// Always called from the thread the request arrived on — never marshalled to the UI.
    /// </summary>
    public void Authorize(LocalConsentRequest request)
    {
        if (LocalMethods.IsSwitchExempt(request.Method)) return;

        // The grant is only tried while the switch is off.
        if (!ToolsEnabled && !TryGrant(request))
        {
            Blocked?.Invoke(request.Method);
            throw LocalOpException.Denied("这台电脑还没允许助手使用本机工具，请在客户端里打开");
        }

        // No prompt configured, or any answer but AllowOnce (AllowForSession included), is a
        // denial.
        if (!request.CanRemember && (prompt is null || prompt.Ask(request) != ConsentDecision.AllowOnce))
        {
            Blocked?.Invoke(request.Method);
            throw LocalOpException.Denied("这次操作没有得到允许");
        }
    }

    /// <summary>
    /// A request made on this computer with tools off: ask once here. A remote request never raises
    /// the dialog. One grant dialog covers the whole session — reading, writing, running and starting
    /// apps — never one per call. A refusal is remembered briefly so a stream of calls does not
    /// stack up dialogs; the gate does not latch, so a later approval works.
    /// </summary>
    private bool TryGrant(LocalConsentRequest request)
    {
        // A remote request, a gate without a grant prompt, or a method that needs no grant gets no
        // dialog and is refused.
        if (grantPrompt is null || request.IsRemote || !RequiresGrant(request.Method)) return false;

        // A dialog blocks for however long the person takes, on a thread the cowork is already
        // waiting on for this call; a queued call must not start a second one while the first is
        // open. They share one asking.
        Task<bool> asking;
        // Only the call that started the dialog clears it and records a refusal; joiners just wait
        // for its answer.
        bool mine = false;
        lock (gate)
        {
            if (grantInFlight is null)
            {
                // The cooldown is checked only when no dialog is open; a call arriving while one
                // is open always waits for it.
                if (this.clock() - grantDeniedAt < GrantDenyCooldown) return false;

                var ask = grantPrompt;
                // The dialog runs on a pool thread; every asking call, this one included, blocks
                // on the shared task below.
                grantInFlight = Task.Run(() =>
                {
                    bool granted = ask.AskGrant();
                    // Set here, not after the await: a waiting call must find the answer however it
                    // is scheduled, not only once its own awaiting code runs.
                    if (granted) ToolsEnabled = true;
                    return granted;
                });
                mine = true;
            }
            asking = grantInFlight;
        }

        bool granted;
        // Blocks outside the lock, so queued calls can still reach the shared task and join it.
        try { granted = asking.GetAwaiter().GetResult(); }
        catch (Exception) { granted = false; }

        if (mine)
        {
            lock (gate)
            {
                grantInFlight = null;
                if (!granted) grantDeniedAt = this.clock();
            }
        }
        // The switch is read again: a grant only counts if tools are still on when this returns.
        return granted && ToolsEnabled;
    }

    /// <summary>Whether an operation needs the remote-control grant.</summary>
    public static bool RequiresGrant(LocalMethod method) => method switch
    {
        LocalMethod.ConsentRequest or LocalMethod.CanvasAsk => false,
        _ => true,
    };
}
