using EllaRa.Core.Chat;
using EllaRa.Core.Protocol;

namespace EllaRa.App.ViewModels;

/// <summary>
/// 同一条消息的新状态落到已有的行上：流式增长的正文、发送 / 上传 / 排队 / 重试这些本地状态、
/// 问题卡和连接确认卡、协作对象、附件。行对象不换，绑定和展开态都保住。
/// </summary>
public sealed partial class MessageItem
{
    /// <summary>正在上传附件（有进度、还没失败或取消）。</summary>
    public bool ShowsUploading => _uploadPercent is not null && _delivery != MessageDelivery.Failed && !_isCancelled;

    /// <summary>吸收 <paramref name="m"/> 的最新状态，返回看得见的东西有没有变。</summary>
    public bool Absorb(ChatMessage m)
    {
        var changed = !ReferenceEquals(Source, m);
        Source = m;

        var text = DisplayTextOf(m);
        if (!string.Equals(_text, text, StringComparison.Ordinal))
        {
            Text = text;
            changed = true;
        }
        if (_isStreaming != m.IsStreaming)
        {
            IsStreaming = m.IsStreaming;
            changed = true;
        }
        if (_isError != m.IsError)
        {
            IsError = m.IsError;
            changed = true;
        }
        if (_timestamp != m.Timestamp)
        {
            _timestamp = m.Timestamp;
            Raise(nameof(Timestamp));
            changed = true;
        }
        var accepted = m.AcceptedAt is not null;
        if (_isAccepted != accepted)
        {
            _isAccepted = accepted;
            Raise(nameof(WaitingText));
            changed = true;
        }
        if (!string.Equals(_quote, m.Quote, StringComparison.Ordinal))
        {
            Quote = m.Quote;
            changed = true;
        }

        changed |= AbsorbDelivery(m);
        changed |= AbsorbCards(m);
        changed |= AbsorbRelay(m);
        changed |= SyncAttachments(m.Attachments);
        return changed;
    }

    /// <summary>发送、上传、排队、取消、失败、轮次重试——只在本地显示的那些状态。</summary>
    private bool AbsorbDelivery(ChatMessage m)
    {
        if (_delivery == m.Delivery
            && string.Equals(_failureReason, m.FailureReason, StringComparison.Ordinal)
            && _failureFinal == m.FailureFinal
            && _uploadPercent == m.UploadPercent
            && string.Equals(_uploadLabel, m.UploadLabel, StringComparison.Ordinal)
            && _isCancelled == m.IsCancelled
            && _isPendingUpstream == m.IsPendingUpstream
            && _turnRetry == m.TurnRetry)
        {
            return false;
        }

        _delivery = m.Delivery;
        _failureReason = m.FailureReason;
        _failureFinal = m.FailureFinal;
        _uploadPercent = m.UploadPercent;
        _uploadLabel = m.UploadLabel;
        _isCancelled = m.IsCancelled;
        _isPendingUpstream = m.IsPendingUpstream;
        _turnRetry = m.TurnRetry;

        Raise(nameof(ShowsSending)); Raise(nameof(SendingText));
        Raise(nameof(IsPendingUpstream)); Raise(nameof(ShowsQueued)); Raise(nameof(ShowsCancelled));
        Raise(nameof(ShowsSendFailed)); Raise(nameof(ShowsRetry)); Raise(nameof(SendFailedText));
        Raise(nameof(UploadPercent)); Raise(nameof(UploadLabel)); Raise(nameof(ShowsUploading));
        Raise(nameof(ShowsFooter));
        Raise(nameof(ShowsTurnRetry)); Raise(nameof(ShowsTurnRetryRow)); Raise(nameof(ShowsUnprocessed));
        Raise(nameof(ShowsTurnRetrying)); Raise(nameof(ShowsTurnResent));
        Raise(nameof(CanDelete));
        RetrySendCommand?.Refresh();
        DeleteCommand?.Refresh();
        return true;
    }

    /// <summary>问题卡和连接确认卡都由消息正文解析而来：正文变了才重建。</summary>
    private bool AbsorbCards(ChatMessage m)
    {
        if (string.Equals(_cardText, m.Text, StringComparison.Ordinal)) return false;
        var first = _cardText is null;
        _cardText = m.Text;

        var changed = false;
        if (IsQuestion)
        {
            ApplyCard(m.Question);
            changed = true;
        }

        var link = ConfirmLinkOf(m);
        if (!Equals(link, ConfirmLink))
        {
            ConfirmLink = link;
            Raise(nameof(ConfirmLink));
            Raise(nameof(IsConfirmLink));
            Raise(nameof(IsConfirmLinkPending));
            OpenConfirmLinkCommand?.Refresh();
            changed = true;
        }
        return changed && !first;
    }

    /// <summary>协作行：对象名单、等待态和尾巴。</summary>
    private bool AbsorbRelay(ChatMessage m)
    {
        var pending = m.RelayPending || m.Style == ChatMessageStyle.RelayWaiting;
        var changed = false;
        if (_isRelayPending != pending)
        {
            IsRelayPending = pending;
            changed = true;
        }

        if (!RelayPeers.Select(peer => peer.AgentId).SequenceEqual(m.RelayPeers.Select(peer => peer.Id), StringComparer.Ordinal))
        {
            RelayPeers = PeerItems(m);
            Raise(nameof(RelayPeers)); Raise(nameof(HasManyPeers)); Raise(nameof(HasOnePeer));
            Raise(nameof(StackedPeers)); Raise(nameof(RelayPeerLabel));
            OpenExchangeCommand?.Refresh();
            changed = true;
        }

        if (m.Collaboration is not null)
        {
            // 协作分隔就是这条消息本身带的，内容随消息原地更新：每次都让绑定重新读一遍。
            Raise(nameof(RelayTail)); Raise(nameof(HasRelayTail));
            Raise(nameof(IsRelayShimmer)); Raise(nameof(RelayPrefix)); Raise(nameof(RelayPeerLabel));
        }
        return changed;
    }
}
