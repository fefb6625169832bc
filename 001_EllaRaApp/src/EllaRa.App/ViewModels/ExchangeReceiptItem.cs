using System;
using EllaRa.Core.Chat;

namespace EllaRa.App.ViewModels;

/// <summary>
/// A send that Grok accepted (有回执), shown as a row in the 记录 timeline. The receipt carries the
/// head line, the reason and the sent text, and can be resent.
/// </summary>
public sealed class ExchangeReceiptItem : Observable
{
    private bool _isDetailOpen;
    private readonly Action<ExchangeReceiptItem>? _detailChanged;

    public const string SendingMark = "\x01sending";

    public ExchangeReceiptItem(GrokReceipt receipt, string resendState, Action<ExchangeReceiptItem> resend,
        bool detailOpen = false, Action<ExchangeReceiptItem>? detailChanged = null)
    {
        Receipt = receipt;
        _isDetailOpen = detailOpen && HasDetail;
        _detailChanged = detailChanged;
        IsSending = resendState == SendingMark;
        ResendError = IsSending ? null : resendState;
        ResendCommand = new RelayCommand(() => resend(this), () => ShowsResend);
        ToggleDetailCommand = new RelayCommand(() => IsDetailOpen = !IsDetailOpen);
    }

    public GrokReceipt Receipt { get; }
    public string RelayId => Receipt.RelayId;
    public string Head => Receipt.Head;

    public string ReasonSuffix => string.IsNullOrEmpty(Receipt.Reason) ? string.Empty : " — " + Receipt.Reason;
    public string Tone => Receipt.Tone;

    /// <summary>送达的原话（点回执时展开）；没记下原话时为空。</summary>
    public string Detail => Receipt.Detail;
    public bool HasDetail => !string.IsNullOrWhiteSpace(Receipt.Detail);

    /// <summary>Show/hide the sent text. <see cref="_detailChanged"/> is told of every change.</summary>
    public bool IsDetailOpen
    {
        get => _isDetailOpen;
        set { if (Set(ref _isDetailOpen, value)) _detailChanged?.Invoke(this); }
    }

    /// <summary>True while the resend is in flight: the row shows 「发送中」 instead of a button, so a
    /// second click cannot resend the same body twice.</summary>
    public bool IsSending { get; }

    /// <summary>Why the last resend attempt failed, or null: the button comes back, this line says what
    /// went wrong, so a failed retry is told apart from no retry attempted.</summary>
    public string? ResendError { get; }
    public bool HasResendError => !string.IsNullOrEmpty(ResendError);

    /// <summary>Shown only when the receipt can be resent and no resend is in flight.</summary>
    public bool ShowsResend => Receipt.CanResend && !IsSending;
    public RelayCommand ResendCommand { get; }
    public RelayCommand ToggleDetailCommand { get; }

}
