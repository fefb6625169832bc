/*
 * Drives the registration page. It loads the server's register options once, lets the user verify
 * an invite, validates the form and submits it through AuthClient. Until the options arrive, the
 * layout properties read from RegisterOptions.Unknown, and LoadOptionsAsync raises them when a
 * resolved result lands. Submitting cleans and validates the input and insists that a non-empty
 * invite has been verified, checking it on the spot if not. It then sets IsBusy around the network
 * call and moves to the done state with the server's notice or the default one.
 */
using EllaRa.Core.Net;
using EllaRa.Core.Protocol;

namespace EllaRa.App.ViewModels;

/// <summary>
///     注册页。两条呈现路径：邀请注册显示邀请码，自助注册不要求邀请码。
/// </summary>
public sealed class RegisterViewModel : Observable
{
    private const string DefaultDoneNotice = "你的账号正在等待管理员审批，审批通过后就能用它登录。";
    private readonly AuthClient _auth;
    private RegisterOptions? _options;

    /// <summary>
    /// Holds the pending or finished options request so BeginLoadOptions starts at most one; it is
    /// cleared when the fetch comes back unresolved and set to a completed task by the preview
    /// seed.
    /// </summary>
    private Task? _optionsLoad;

    private bool _inviteValid;
    private bool _busy;
    private bool _done;
    private string _invite = string.Empty;
    private string _username = string.Empty;
    private string _email = string.Empty;
    private string _realName = string.Empty;
    private string _password = string.Empty;
    private string _confirmPassword = string.Empty;
    private string _error = string.Empty;

    private string _doneNotice = DefaultDoneNotice;
    private string _inviteNotice = string.Empty;

    public RegisterViewModel(AuthClient auth)
    {
        _auth = auth;
        // Both predicates read IsBusy, which SubmitAsync sets only around the register call; while
        // either command runs, AsyncCommand's own running flag disables that command alone.
        RegisterCommand = new AsyncCommand(SubmitAsync, () => !IsBusy);
        CheckInviteCommand = new AsyncCommand(CheckInviteAsync, () => !IsBusy);
    }

    /// <summary>故意没有公开 getter——界面只知道“是不是空的”，和登录页一样。</summary>
    public string Password
    {
        private get => _password;
        set
        {
            _password = value;
            Raise(nameof(IsPasswordEmpty));
        }
    }

    public bool IsPasswordEmpty => _password.Length == 0;
    /// <summary>
    /// Unlike Password, setting this raises nothing; it is only read when submitting.
    /// </summary>
    public string ConfirmPassword { private get => _confirmPassword; set => _confirmPassword = value; }

    /// <summary>密码规则的说明。</summary>
    public static string PasswordHint => "至少 10 个字符，需包含字母、数字、符号中的至少两类";

    private RegisterOptions Options => _options ?? RegisterOptions.Unknown;

    /// <summary>界面排版跟着这些选项走；选项没到之前用 RegisterOptions.Unknown。</summary>
    public bool IsInviteRequired => Options.InviteRequired;

    public string InviteLabel => Options.InviteLabel;
    public string Intro => Options.Intro;

    public string DoneNotice
    {
        get => _doneNotice;
        private set => Set(ref _doneNotice, value);
    }

    public string Invite
    {
        get => _invite;
        set
        {
            if (Set(ref _invite, value))
            {
                // 核验过的那一张请先失效——显示“已核验”但其实在提交别的码。
                SetInviteNotice(string.Empty, false);
            }
        }
    }

    public string Username { get => _username; set => Set(ref _username, value); }

    public string Email { get => _email; set => Set(ref _email, value); }

    public string RealName { get => _realName; set => Set(ref _realName, value); }

    public string Error
    {
        get => _error;
        private set
        {
            if (Set(ref _error, value))
            {
                Raise(nameof(HasError));
            }
        }
    }

    public bool HasError => Error.Length > 0;

    /// <summary>邀请码下面的一行说明；有失败和成功两种颜色，所以由 HasInviteNotice 单独拉动可见性。</summary>
    public string InviteNotice
    {
        get => _inviteNotice;
        private set
        {
            if (Set(ref _inviteNotice, value))
            {
                Raise(nameof(HasInviteNotice));
            }
        }
    }

    public bool HasInviteNotice => InviteNotice.Length > 0;
    public bool IsInviteValid { get => _inviteValid; private set => Set(ref _inviteValid, value); }

    public bool IsBusy
    {
        get => _busy;
        private set
        {
            if (Set(ref _busy, value))
            {
                Raise(nameof(IsIdle));
                // The commands see IsBusy only through their predicates, so they have to be told
                // to re-query CanExecute each time it flips.
                RegisterCommand.Refresh();
                CheckInviteCommand.Refresh();
            }
        }
    }

    public bool IsIdle => !IsBusy;

    // 注册不会签发令牌——走完这里人还得回登录。
    public bool IsDone
    {
        get => _done;
        private set
        {
            if (Set(ref _done, value))
            {
                Raise(nameof(IsForm));
            }
        }
    }

    public bool IsForm => !IsDone;

    public AsyncCommand RegisterCommand { get; }
    public AsyncCommand CheckInviteCommand { get; }

    /// <summary>用户放弃注册、要回到登录页时触发。</summary>
    public event Action? Cancelled;

    public void Cancel()
    {
        Cancelled?.Invoke();
    }

    public void BeginLoadOptions()
    {
        if (_optionsLoad != null)
        {
            return;
        }

        _optionsLoad = LoadOptionsAsync();
    }

    /// <summary>回到登录页之后再进来不该带着上一次填过的邀请码和报错。</summary>
    public void Reset()
    {
        // Invite is cleared through its setter, which also drops the verification; the options and
        // their load task are kept, so coming back does not fetch them again.
        Invite = string.Empty;
        Username = string.Empty;
        Email = string.Empty;
        RealName = string.Empty;
        Password = string.Empty;
        ConfirmPassword = string.Empty;
        Error = string.Empty;
        SetInviteNotice(string.Empty, false);
        DoneNotice = DefaultDoneNotice;
        IsDone = false;
    }

    private async Task LoadOptionsAsync()
    {
        var options = await _auth.FetchRegisterOptionsAsync(CancellationToken.None);
        if (!options.IsResolved)
        {
            // 没拿到就清掉，下次还能再请求。
            _optionsLoad = null;
            return;
        }

        // These properties are computed from _options and have no setters, so each one is raised
        // by hand.
        _options = options;
        Raise(nameof(IsInviteRequired));
        Raise(nameof(InviteLabel));
        Raise(nameof(Intro));
    }

    /// <summary>供预览用：让卡片停在想要的一帧上。</summary>
    internal void SeedForPreview(
        string inviteNotice = "",
        bool inviteValid = false,
        string error = "",
        bool busy = false,
        bool done = false,
        RegisterOptions? options = null,
        string? doneNotice = null)
    {
        // Options passed to the preview are applied directly and mark the load as finished, so a
        // later BeginLoadOptions returns early.
        if (options != null)
        {
            _options = options;

            // 选项已经给了——别再去请求服务器了。
            _optionsLoad = Task.CompletedTask;
            Raise(nameof(IsInviteRequired));
            Raise(nameof(InviteLabel));
            Raise(nameof(Intro));
        }

        SetInviteNotice(inviteNotice, inviteValid);
        DoneNotice = doneNotice ?? DefaultDoneNotice;
        Error = error;
        IsBusy = busy;
        IsDone = done;
    }

    private void SetInviteNotice(string notice, bool valid)
    {
        IsInviteValid = valid;
        InviteNotice = notice;
    }

    private async Task CheckInviteAsync()
    {
        // When RegisterForm.InviteToken yields an empty string, the notice is cleared without
        // asking the server.
        if (RegisterForm.InviteToken(Invite).Length == 0)
        {
            SetInviteNotice(string.Empty, false);
            return;
        }

        // A null company means the server rejected the invite; a name is shown in the notice and
        // marks the invite as verified.
        var company = await _auth.CheckInviteAsync(Invite, CancellationToken.None);
        SetInviteNotice(
            company == null ? "邀请链接无效或已停用" : $"你正在申请加入「{company}」",
            company != null);
    }

    private async Task SubmitAsync()
    {
        // Clear the last error first so a submission that now passes does not keep showing it.
        Error = string.Empty;

        // 清洗逻辑和登录页共用 LoginInput 的。
        var input = LoginInput.CleanRegistration(Username, Email, RealName, Password, ConfirmPassword);

        // Validation runs on the cleaned values, except Invite, which goes in as typed; a non-null
        // result is the message to show.
        var problem = RegisterForm.Validate(
            Invite,
            input.Username,
            input.Email,
            input.RealName,
            input.Password,
            IsInviteRequired,
            input.ConfirmPassword);
        if (problem != null)
        {
            Error = problem;
            return;
        }

        // Example: the user typed an invite but never pressed check, so IsInviteValid is false and
        // the check runs here; a null company leaves it false and submission stops.
        if (RegisterForm.InviteToken(Invite).Length > 0 && !IsInviteValid)
        {
            await CheckInviteAsync();
            if (!IsInviteValid)
            {
                // 必须真的核验过，否则一个从没用过的码也会放行。
                Error = "请先核验公司邀请码";
                return;
            }
        }

        // Busy is set only after validation and the invite check, so those early returns never
        // leave the form disabled.
        IsBusy = true;
        try
        {
            var doneNotice = await _auth.RegisterAsync(
                Invite, input.Username, input.Email, input.RealName, input.Password, CancellationToken.None);
            // A null notice from the server falls back to the default waiting-for-approval text.
            DoneNotice = doneNotice ?? DefaultDoneNotice;
            IsDone = true;
        }
        catch (AuthException exception)
        {
            // The message becomes the form error and the form stays open for another try.
            Error = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
