/*
 * Sends a user message into a group chat of agents, and defines the small row and item types the
 * views bind to. The send path checks the group, picks relay targets (one mentioned member or
 * every member), and appends the user message plus one streaming placeholder per target to the
 * archived group. It records each pending relay in _groupPending by key and refreshes the UI, then
 * sends the relays through the session. AccountDeviceItem and DeviceShareOption hold per-device
 * sharing checkboxes: SyncOptions builds or refreshes the options from the agent list and device
 * state, and a user toggle reports back through the supplied callback.
 */
using System.Collections.ObjectModel;
using System.Windows;
using EllaRa.App.Views;
using EllaRa.Core.Chat;
using EllaRa.Core.Protocol;
using EllaRa.Platform.Windows;
using EllaRa.Core.Workspace;

namespace EllaRa.App.ViewModels;

public sealed partial class MainViewModel : Observable, ISelectionToolbarHost
{
    /// <summary>
    /// Returns false with Warning set when the group is gone, attachments are present, fewer than
    /// two members resolve, interop is off, or no relay can be formed. Returns true only after
    /// every relay has been sent.
    /// </summary>
    private async Task<bool> ModelSetupAndSendGroupAsync(string groupId, IReadOnlyList<DraftAttachment> files, string text)
    {
        var group = _archive.Group(groupId);
        if (group == null)
        {
            Warning = "这个群聊已经不在了";
            return false;
        }
        if (files.Count > 0)
        {
            Warning = "群聊暂不支持附件，请先移除附件后发送";
            return false;
        }
        // Member ids with no matching entry in Agents are dropped, so the count check below counts
        // only resolvable agents.
        var members = group.MemberAgentIds
            .Select(id => Agents.FirstOrDefault(agent => agent.Id == id))
            .OfType<AgentSummary>()
            .ToList();
        if (members.Count < 2)
        {
            Warning = "群聊成员不足，请重新创建群聊";
            return false;
        }
        if (!InteropEnabled)
        {
            Warning = "当前账号暂未开启 Agent 互通";
            return false;
        }
        // If the trimmed text mentions a member, only that member is targeted and the mention's
        // remaining text becomes the body. Otherwise all members are targeted with the whole
        // trimmed text.
        var mention = GroupChat.MentionTarget(text.Trim(), members, _profiles.VisibleName);
        var targets = mention.HasValue ? new List<AgentSummary> { mention.Value.Item1 } : members;
        string? body = mention.HasValue ? mention.Value.Item2 : null;
        body ??= text.Trim();
        var relayPrompt = GroupChat.RelayPrompt(group.Name, members.Select(_profiles.VisibleName).ToList(), body);
        var now = DateTimeOffset.Now;
        var relays = new List<(string Key, string AgentId, AgentSummary Target, string MessageId)>();
        foreach (var target in targets)
        {
            // Each relay goes out from a different member than its target: the first one in list
            // order whose id differs. A target with no such member is skipped.
            var sender = members.FirstOrDefault(member => member.Id != target.Id);
            if (sender == null) continue;
            var key = "grp-" + Guid.NewGuid().ToString("N");
            relays.Add((key, sender.Id, target, "group-pending-" + key));
        }
        if (relays.Count == 0)
        {
            Warning = "群聊成员不足，请重新创建群聊";
            return false;
        }
        var messages = group.Messages.ToList();
        messages.Add(new ChatMessage
        {
            Id = "group-user-" + Guid.NewGuid().ToString("N"),
            Role = MessageRole.User,
            Text = text,
            Timestamp = now
        });
        foreach (var relay in relays)
        {
            // Placeholders are stamped 1 ms after the user message so they are strictly later than
            // it. They start empty and streaming, labelled with the target's visible name.
            messages.Add(new ChatMessage
            {
                Id = relay.MessageId,
                Role = MessageRole.Assistant,
                Text = string.Empty,
                Timestamp = now.AddMilliseconds(1.0),
                IsStreaming = true,
                AgentLabel = _profiles.VisibleName(relay.Target)
            });
            // Records which group, placeholder id and label each relay key belongs to.
            _groupPending[relay.Key] = (groupId, relay.MessageId, _profiles.VisibleName(relay.Target));
        }
        // The archive is saved, the draft cleared and the UI refreshed before any send. This lets
        // the placeholders appear first; the sends then run one at a time in target order.
        _archive.SaveGroup(group with { Messages = messages, UpdatedAt = now });
        _archive.ClearDraft(GroupChat.DraftKey(groupId));
        RaiseGroupState();
        SyncMessages();
        ScrollRequested?.Invoke(true);
        foreach (var relay in relays)
        {
            await _session.SendGroupRelayAsync(groupId, relay.Key, relay.AgentId, relay.Target.Id, relayPrompt);
        }
        return true;
    }

    private enum VoicePolishPhase { None, Waiting, Polishing, Undoable }
}

public sealed record CallCaptionRow(string Text, bool IsUser);

public sealed record CallTaskRow(string TaskId, string Request, bool IsWorking, bool IsDone, bool IsError)
{
    /// <summary>
    /// Any row that is neither working nor done reads as failed. IsError is not consulted.
    /// </summary>
    public string StateText => IsWorking ? "进行中" : IsDone ? "已完成" : "失败";
}

public sealed record ModelGroup(string Provider, IReadOnlyList<ModelOption> Items);

public sealed class AccountDeviceItem : Observable
{
    private readonly Action<AccountDeviceItem> _toggle;
    private WorkspaceDevice _device;
    private bool _showsShare;
    private bool _isShareExpanded;
    private RelayCommand? _toggleShare;
    private string _shareSummary = string.Empty;
    public ObservableCollection<DeviceShareOption> ShareOptions { get; } = [];

    public AccountDeviceItem(WorkspaceDevice device, Action<AccountDeviceItem> toggle)
    {
        _device = device;
        _toggle = toggle;
    }

    public WorkspaceDevice Device
    {
        get => _device;
        set => Set(ref _device, value);
    }

    public string DeviceId => _device.DeviceId;
    public bool ShowsShare
    {
        get => _showsShare;
        // ShowsShareOptions depends on both ShowsShare and IsShareExpanded, so a real change to
        // either one raises it.
        set { if (Set(ref _showsShare, value)) Raise(nameof(ShowsShareOptions)); }
    }

    public bool IsShareExpanded
    {
        get => _isShareExpanded;
        set { if (Set(ref _isShareExpanded, value)) Raise(nameof(ShowsShareOptions)); }
    }

    public bool ShowsShareOptions => ShowsShare && IsShareExpanded;
    public string ShareTitle => "共享给助手";
    public string ShareDetail => "勾选后，这个助手被它的其他归属人使用时，也能操作这台电脑。";
    public string ShareNoAgents => "你名下还没有助手。";
    public string ShareSummary
    {
        get => _shareSummary;
        set => Set(ref _shareSummary, value);
    }
    public bool ShowsNoShareAgents => ShareOptions.Count == 0;
    /// <summary>
    /// The command is created once on first access and passes this item to the owner's toggle
    /// callback.
    /// </summary>
    public RelayCommand ToggleShareCommand => _toggleShare ??= new RelayCommand(() => _toggle(this));

    internal void SyncOptions(IReadOnlyList<AgentSummary> agents, Action<DeviceShareOption, bool> onChanged)
    {
        // Options are rebuilt only when the count or the ordinal order of agent ids differs. For
        // example, options [a,c] against agents [a,b] triggers a rebuild, while [a,b] against
        // [a,b] keeps the existing objects and only refreshes them.
        if (ShareOptions.Count != agents.Count ||
            !ShareOptions.Zip(agents).All(pair => string.Equals(pair.First.AgentId, pair.Second.Id, StringComparison.Ordinal)))
        {
            ShareOptions.Clear();
            foreach (var agent in agents) ShareOptions.Add(new DeviceShareOption(agent.Id, agent.DisplayName, onChanged));
            Raise(nameof(ShowsNoShareAgents));
        }
        foreach (var (option, agent) in ShareOptions.Zip(agents))
        {
            option.Name = agent.DisplayName;
            // Sync updates the checkbox from the device's state without invoking the change
            // callback.
            option.Sync(_device.IsSharedWith(agent.Id));
        }
    }
}

public sealed class DeviceShareOption : Observable
{
    private readonly Action<DeviceShareOption, bool> _changed;
    private string _name;
    private bool _isShared;

    public DeviceShareOption(string agentId, string name, Action<DeviceShareOption, bool> changed)
    {
        AgentId = agentId;
        _name = name;
        _changed = changed;
    }

    public string AgentId { get; }
    public string Name
    {
        get => _name;
        set => Set(ref _name, value);
    }

    public bool IsShared
    {
        get => _isShared;
        // Only a real change coming through the setter invokes the callback, with the new value.
        set { if (Set(ref _isShared, value)) _changed(this, value); }
    }

    internal void Sync(bool shared)
    {
        // Writes the field directly and raises IsShared itself, so a refresh from device state
        // never calls back into the share handler.
        if (_isShared == shared) return;
        _isShared = shared;
        Raise(nameof(IsShared));
    }
}

public sealed record LibraryRow(string Title, string Detail, string Url)
{
    /// <summary>
    /// False for both null and empty Url.
    /// </summary>
    public bool HasUrl => !string.IsNullOrEmpty(Url);
}
