/*
 * Exposes gateway credential management to the settings view. SettingsCredentials bundles
 * delegates for listing entries, subscribing to changes, clearing by key, refreshing, managing and
 * opening a browser. Each CredentialRow wraps one entry and reads its armed and clearing state
 * from the owning SettingsWindow by Entry.Key, and it sends its commands back to that window.
 * Because rows store none of that state themselves, the owner must call Refresh after the state
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EllaRa.App.ViewModels;

namespace EllaRa.App.Views;

/// <summary>
/// Subscribe takes a change callback and returns an IDisposable for that subscription. Clear takes
/// an entry key and reports success as a bool.
/// </summary>
public sealed record SettingsCredentials(
    Func<IReadOnlyList<Core.Capabilities.CredentialEntry>> List,
    Func<Action, IDisposable> Subscribe,
    Func<string, Task<bool>> Clear,
    Func<Task<bool>> Refresh,
    Action<string> Manage,
    Func<string, bool> OpenBrowser);

/// One gateway credential's renderer. Status is derived from the snapshot the gateway
/// sent (re-read on every refresh); the button names the destination gateway.
public sealed class CredentialRow(Core.Capabilities.CredentialEntry entry, SettingsWindow owner)
    : Observable
{
    public Core.Capabilities.CredentialEntry Entry { get; } = entry;

    public string Title => Entry.Title;

    /// <summary>
    /// While the owner reports this key as clearing, a progress text replaces the state and detail
    /// pair.
    /// </summary>
    public string Status => IsClearing
        ? "正在删除…"
        : $"{Entry.StateText} · {Entry.Detail}";

    public bool IsReady => Entry.IsReady;

    public string ActionLabel => Entry.ActionLabel;

    public bool HasAction => Entry.ActionLabel is not null && !IsArmed;

    public bool CanClear => Entry.CanClear && !IsArmed;

    public bool IsArmed => owner.IsCredentialArmed(Entry.Key);

    public bool IsClearing => owner.IsCredentialClearing(Entry.Key);

    /// <summary>
    /// Act and Arm are disabled while this entry's key is clearing. Their predicates are rechecked
    /// when Refresh calls Act.Refresh and Arm.Refresh.
    /// </summary>
    public RelayCommand Act { get; } = new(
        () => owner.ActOnCredential(entry),
        () => !owner.IsCredentialClearing(entry.Key));

    public RelayCommand Arm { get; } = new(
        () => owner.ArmCredential(entry.Key),
        () => !owner.IsCredentialClearing(entry.Key));

    public AsyncCommand Confirm { get; } = new(() => owner.ConfirmClearCredentialAsync(entry), null);

    public RelayCommand Cancel { get; } = new(owner.DisarmCredential, null);

    /// <summary>
    /// Every bound property here is computed from the entry or from owner state, so none of them
    /// notifies on its own. This method re-raises each one.
    /// </summary>
    internal void Refresh()
    {
        Raise(nameof(Status));
        Raise(nameof(HasAction));
        Raise(nameof(CanClear));
        Raise(nameof(IsArmed));
        Raise(nameof(IsClearing));
        Act.Refresh();
        Arm.Refresh();
    }
}

// ════════════════════════════ 账户 ════════════════════════════

/// <summary>Read-only view of the host's login state.</summary>
public sealed record SettingsAccount(
    string Name,
    string Email,
    string Status,
    Core.Protocol.ClientEntitlement Entitlement,
    int KnownAgents);
