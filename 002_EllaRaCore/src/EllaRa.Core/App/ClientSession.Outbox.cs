using EllaRa.Core.Chat;
using EllaRa.Core.Net;
using EllaRa.Core.Protocol;

namespace EllaRa.Core.App;

// 发件箱泵与附件上传。
public sealed partial class ClientSession
{
    /// <summary>
    /// 发件箱泵：只在 Ready 时工作。过期条目判失败；已发出且在同一连接里等满自结算窗口的按已发出销账；
    /// 其余到了重试时间的条目在锁下预留（记 token、计次），锁外逐条交给 SendReservedAsync 发出。
    /// 每个 Agent 同时在途的不超过 OutboxPolicy.MaxInFlightPerAgent 条。最后排下一次重试。
    /// </summary>
    private async Task FlushOutboxAsync(string? agentId = null)
    {
        if (Phase != ConnectionPhase.Ready) return;
        var now = _clock();
        var expired = new List<(string AgentId, string Id)>();
        var selfSettled = new List<(string AgentId, string Id)>();
        var reserved = new List<(PendingSend Item, long Token)>();
        // Pending, InFlightIds and ReservationTokens change only under _gate. Settling and sending
        // happen after the lock is released, because they raise events and await.
        lock (_gate)
        {
            List<string> targets = agentId is { Length: > 0 }
                ? (_agents.ContainsKey(agentId) ? [agentId] : [])
                : [.. _agents.Keys];
            foreach (var key in targets)
            {
                var state = _agents[key];
                for (var i = 0; i < state.Pending.Count; i++)
                {
                    var item = state.Pending[i];
                    if (OutboxPolicy.Expired(item, now))
                    {
                        expired.Add((key, item.Id));
                        continue;
                    }
                    if (state.InFlightIds.Contains(item.Id))
                    {
                        // An in-flight item is never resent here. It is only booked as Sent once
                        // SelfSettled holds for the current connection epoch.
                        if (OutboxPolicy.SelfSettled(item, now, _connectionEpoch)) selfSettled.Add((key, item.Id));
                        continue;
                    }
                    // InFlightIds grows with each reservation, so the cap counts items reserved
                    // earlier in this same pass as well as older ones.
                    if (state.InFlightIds.Count >= OutboxPolicy.MaxInFlightPerAgent) continue;
                    if (OutboxPolicy.ReadyAt(item) > now) continue;
                    // Each reservation gets a fresh token. ReservationTokens keeps only the latest
                    // token per id.
                    var token = ++_reservationSeq;
                    item = item with
                    {
                        Attempts = item.Attempts + 1,
                        LastAttemptAt = now,
                        TransmittedAt = now,
                        TransmittedConnectionEpoch = _connectionEpoch,
                    };
                    state.Pending[i] = item;
                    state.InFlightIds.Add(item.Id);
                    state.ReservationTokens[item.Id] = token;
                    reserved.Add((item, token));
                }
            }
        }
        foreach (var (owner, id) in expired)
        {
            Raise(Diagnostic, "发件箱：" + id + " 排队超过 24 小时，判为发送失败");
            Settle(id, owner, MessageDelivery.Failed);
        }
        foreach (var (owner, id) in selfSettled)
            Settle(id, owner, MessageDelivery.Sent);
        // Sends run one after another, in reservation order.
        foreach (var (item, token) in reserved)
            await SendReservedAsync(item, token);
        ScheduleOutboxRetry();
    }

    /// <summary>
    /// 以 <paramref name="agentId"/> 的名义上传一条消息的附件，返回与 <paramref name="files"/> 对应的服务端 id；
    /// 没有附件时返回空表，任何一个没传上去返回 null（原因记在气泡上）。传输中途断网时先调
    /// <paramref name="onNetworkLost"/>，由调用方决定是否转离线排队。上传进度写在 <paramref name="local"/> 气泡上。
    /// </summary>
    private async Task<IReadOnlyList<string>?> TryUploadAsync(string agentId, IReadOnlyList<DraftAttachment> files,
        CancellationToken cancellationToken, ChatMessage? local = null, Action? onNetworkLost = null)
    {
        // An empty list, not null: having nothing to upload counts as success.
        if (files.Count == 0) return [];
        string? token;
        lock (_gate) token = _session?.Token;
        if (_attachments is null || string.IsNullOrEmpty(token))
        {
            NoteUploadFailure(local, "还没登录，附件暂时传不了", final: true);
            return null;
        }
        IProgress<AttachmentUploadProgress>? progress = local is null ? null
            : new Progress<AttachmentUploadProgress>(step =>
            {
                lock (_gate)
                {
                    // Progress<T> posts reports asynchronously, so a completed report can land
                    // after the bar was cleared. It is dropped instead of showing a full bar
                    // again.
                    if (local.UploadPercent is null && step.SentBytes >= step.TotalBytes) return;
                    local.UploadPercent = step.Percent;
                    local.UploadLabel = step.Label;
                }
                Raise(MessagesChanged, agentId);
            });
        if (local is not null)
            lock (_gate) local.UploadPercent = 0;
        try
        {
            var ids = await _attachments.UploadAsync(token, agentId, files, progress, cancellationToken)
                .ConfigureAwait(false);
            ClearUploadState(local, null);
            return ids;
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Reached for every error except a cancellation requested through cancellationToken.
            // Any other OperationCanceledException, such as a timeout, counts as a failure.
            var offline = exception is AttachmentUploadException { Offline: true } or HttpRequestException;
            if (offline) onNetworkLost?.Invoke();
            var final = exception is AttachmentUploadException { Retryable: false };
            // Clear first, because ClearUploadState also resets FailureReason to null before the
            // failure is noted.
            ClearUploadState(local, null);
            NoteUploadFailure(local, offline ? "没连上网络，附件没传上去" : exception.Message, final);
            Raise(Diagnostic, "附件上传失败：" + exception.Message);
            return null;
        }
        catch (OperationCanceledException)
        {
            ClearUploadState(local, "附件上传已取消");
            return null;
        }
    }

    // 上传结束（成功、失败或取消）后收起气泡上的进度条。
    private void ClearUploadState(ChatMessage? local, string? reason)
    {
        if (local is null) return;
        lock (_gate)
        {
            local.UploadPercent = null;
            local.UploadLabel = null;
            local.FailureReason = reason;
        }
    }
}
