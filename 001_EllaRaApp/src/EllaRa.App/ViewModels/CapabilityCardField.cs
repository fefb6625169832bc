/*
 * Holds one input box of a credential card: fixed labels built from the CapabilityInput and the
 * provider name, the typed value, a reveal toggle and a help link that belong to this field alone.
 * The owning row passes a callback that runs only when the value flips between blank and
 * non-blank, so the save gate is re-checked without firing on every keystroke. Toggling reveal
 * leaves a one-shot focus request for the view to collect after it swaps controls. Matches lets
 * the row keep this whole object across a resend.
 */
using System;
using System.Windows.Input;
using EllaRa.Core.Protocol;

namespace EllaRa.App.ViewModels;

/// 凭据卡里的一项输入框（name/title/secret 形状的 `CapabilityInput`）。
/// 密码样式默认遮住、可显示；「去生成…↗」是各项自己的帮助链接。
/// 状态挂在展示项这一层——同一张卡重发时，展示项可以留着，
/// 不跟着文本一起被丢掉。
public sealed class CapabilityCardField : Observable
{
    /// <summary>
    /// Callback from the owning row, run only on blank/non-blank flips of Value.
    /// </summary>
    private readonly Action _changed;
    private readonly Func<string, bool>? _openBrowser;
    private readonly CapabilityInput _input;
    private readonly string _provider;
    private string? _helpProblem;
    private bool _isRevealed;
    /// <summary>
    /// One-shot flag set by ToggleReveal and cleared by TakeFocusRequest.
    /// </summary>
    private bool _focusAfterSwap;
    private string _value = string.Empty;

    public CapabilityCardField(CapabilityInput input, string provider, Func<string, bool>? openBrowser, Action changed)
    {
        _changed = changed;
        _openBrowser = openBrowser;
        _input = input;
        _provider = provider;
        Name = input.Name;
        Title = input.Title;
        Description = input.Description;
        IsSecret = input.Secret;
        // 占位文本一律「粘贴你的{title}」。
        Placeholder = "粘贴你的" + input.Title;
        HelpUrl = input.HelpUrl;
        // With a help URL, provider "P" and title "T", the label reads "去P生成T ↗". Without a URL it
        // is empty, and HasHelp hides it.
        HelpLabel = HelpUrl is null ? string.Empty : $"去{provider}生成{input.Title} ↗";

        OpenHelpCommand = new RelayCommand(OpenHelp, () => HelpUrl is not null);
        // Reveal only applies to secret fields, so the command is disabled for plain ones.
        ToggleRevealCommand = new RelayCommand(ToggleReveal, () => IsSecret);
    }

    /// 在输入框里按回车时提交整张卡用的命令。
    public ICommand? SubmitCommand { get; init; }

    /// 眼睛。显示是各项自己的状态，各项彼此独立。
    public bool IsRevealed
    {
        get => _isRevealed;
        private set
        {
            // Set reports whether the value changed, so the derived mask and tooltip are raised
            // only on a real flip.
            if (Set(ref _isRevealed, value))
            {
                Raise(nameof(ShowsMasked));
                Raise(nameof(RevealTip));
            }
        }
    }

    /// 密码样式且未显示 → 走遮罩。
    public bool ShowsMasked => IsSecret && !_isRevealed;

    public string RevealTip => _isRevealed ? "隐藏" : "显示";

    public ICommand ToggleRevealCommand { get; }

    private void ToggleReveal()
    {
        _focusAfterSwap = true;
        IsRevealed = !_isRevealed;
    }

    /// 遮罩与明文切换时控件换了一个，焦点会丢——换过来后取一次这个请求，
    /// 把光标捡回输入框。
    internal bool TakeFocusRequest()
    {
        // Reading clears the request, so a second call returns false until the next toggle.
        var wanted = _focusAfterSwap;
        _focusAfterSwap = false;
        return wanted;
    }

    /// 输入项和 provider 都没变时原样沿用本项（含已填值与已显示）；
    /// provider 变了要重做——占位和帮助文案带着它。
    internal bool Matches(CapabilityInput input, string provider) =>
        _input == input && _provider == provider;

    public string? HelpUrl { get; }
    public bool HasHelp => HelpUrl is not null;
    public string HelpLabel { get; }
    public ICommand OpenHelpCommand { get; }

    /// 打不开浏览器时这一项自己摆一句——
    /// 只有链接画在哪个框下面哪个框才知道打不开谁。
    public string? HelpProblem
    {
        get => _helpProblem;
        private set
        {
            if (Set(ref _helpProblem, value))
            {
                Raise(nameof(HasHelpProblem));
            }
        }
    }

    public bool HasHelpProblem => _helpProblem is not null;

    private void OpenHelp()
    {
        if (HelpUrl is null)
        {
            return;
        }

        // A missing browser callback counts as a failure, so the user still gets the address to
        // copy.
        var opened = _openBrowser?.Invoke(HelpUrl) ?? false;
        // Success clears any earlier problem text, so a retry that works removes the message.
        HelpProblem = opened ? null : "打不开浏览器，把这个地址贴进浏览器：" + HelpUrl;
    }

    public string Name { get; }

    /// 展示名。
    public string Title { get; }
    public string Description { get; }
    /// <summary>
    /// Whitespace-only descriptions count as absent.
    /// </summary>
    public bool HasDescription => Description.Trim().Length > 0;
    public bool IsSecret { get; }
    public bool IsPlain => !IsSecret;
    public string Placeholder { get; }

    /// 用户填的值；空与非空切换时通知保存门禁。
    public string Value
    {
        get => _value;
        set
        {
            // Filled-ness is judged on the trimmed text, both before and after the change.
            var wasFilled = _value.Trim().Length > 0;
            // Null is stored as empty. If the text did not change, nothing is raised.
            if (!Set(ref _value, value ?? string.Empty))
            {
                return;
            }

            var nowFilled = _value.Trim().Length > 0;
            // For example, "" to " " stays unfilled and "a" to "ab" stays filled, so neither
            // notifies; " " to "x" raises IsFilled and runs the row callback.
            if (nowFilled != wasFilled)
            {
                Raise(nameof(IsFilled));
                _changed();
            }
        }
    }

    /// 保存门禁：去掉空白后非空。
    public bool IsFilled => _value.Trim().Length > 0;
}
