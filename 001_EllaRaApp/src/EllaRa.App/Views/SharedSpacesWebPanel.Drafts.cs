/*
 * Handles actions on shared workspaces in an admin dialog: permanent deletion, a manual sync
 * retry, and the invite picker used while a space is still a draft. Each server action sends a
 * POST through _api and checks the reply with BodyOk. On failure it restores the pressed button
 * and shows an error notice. On success it shows a confirmation and calls RefreshShares.
 * InviteState holds one picker session, and ApplyDraftInvites copies a finished draft session into
 * the panel's draft fields.
 */
using System.Media;
using System.Text.Json.Nodes;
using System.Windows.Automation;
using System.Windows.Media.Animation;
using EllaRa.App.ViewModels;
using EllaRa.Core.App;
using EllaRa.Core.Protocol;
using EllaRa.Platform.Windows;
using Border = System.Windows.Controls.Border;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Duration = System.Windows.Duration;
using FontFamily = System.Windows.Media.FontFamily;
using Grid = System.Windows.Controls.Grid;
using Panel = System.Windows.Controls.Panel;
using ProgressBar = System.Windows.Controls.ProgressBar;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBox = System.Windows.Controls.TextBox;
using TextChangedEventArgs = System.Windows.Controls.TextChangedEventArgs;

namespace EllaRa.App.Views;

public partial class SharedSpacesWebPanel : DialogPanel
{
    // 角色 → 展示中文，与 WebShareMemberRoles 对齐。
    private static readonly IReadOnlyList<(string Id, string Name)> RoleOptions =
    [
        ("leader", "总负责人"),
        ("member", "成员"),
        ("observer", "旁观"),
    ];

    // 空间收件箱只有成员和旁观两档。
    private static readonly IReadOnlyList<(string Id, string Name)> BoxRoleOptions =
    [
        ("member", "成员"),
        ("observer", "旁观"),
    ];

    internal static bool s_motion = true;
    /// <summary>
    /// All animations share one cubic ease-out: entering takes 180 ms, leaving takes 120 ms and
    /// slides take 200 ms.
    /// </summary>
    private static readonly IEasingFunction EaseOut = new CubicEase { EasingMode = EasingMode.EaseOut };
    private static readonly Duration EnterTime = new(TimeSpan.FromMilliseconds(180));
    private static readonly Duration ExitTime = new(TimeSpan.FromMilliseconds(120));
    private static readonly Duration SlideTime = new(TimeSpan.FromMilliseconds(200));
    /// <summary>
    /// WPF treats the comma list as a fallback, using Segoe MDL2 Assets where Segoe Fluent Icons is
    /// not installed.
    /// </summary>
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    private async Task DestroyAsync(WebShare share, Button? pressed)
    {
        // restore is called only when the request fails; on success the button keeps its busy
        // label while RefreshShares runs.
        var restore = pressed is null ? null : Busy(pressed, "删除中…");
        var reply = await _api("POST", $"/api/admin/shared-workspaces/{share.Id}/destroy", null, null);
        if (!BodyOk(reply))
        {
            restore?.Invoke();
            ShowNotice(false, "删除失败：" + ErrorOf(reply));
            return;
        }
        ShowNotice(true, $"已彻底删除「{share.Title}」");
        // The selection is cleared before refreshing because the selected share no longer exists.
        _selectedId = null;
        RefreshShares();
    }

    /// <summary>这是用户排障入口：让用户能手动触发一次 sync。</summary>
    private async Task RetrySyncAsync(long nodeId, Button? pressed = null)
    {
        // The flag is set before the first await, so a second press during the request returns
        // here at once; the finally block clears it even if the call throws.
        if (_retryingSync) return;
        _retryingSync = true;
        var restore = pressed is null ? null : Busy(pressed, "同步中…");
        try
        {
                var reply = await _api("POST", "/api/admin/shared-workspaces/sync", null, new JsonObject { ["node_id"] = nodeId });
            if (!BodyOk(reply))
            {
                restore?.Invoke();
                // 两种坏法：server 顶层带 error、或 sync 字段带 error。
                var reason = Json.String((reply.Data as JsonObject)?["error"])
                    ?? Json.String(((reply.Data as JsonObject)?["sync"] as JsonObject)?["error"])
                    ?? reply.Error ?? $"HTTP {reply.Status}";
                ShowNotice(false, "还是没同步上：" + reason);
                return;
            }
            ShowNotice(true, "已重新同步");
            RefreshShares();
        }
        finally
        {
            _retryingSync = false;
        }
    }

    private void OpenDraftInvites()
    {
        OpenDraftInvitePicker();
    }

    private void ApplyDraftInvites(InviteState done)
    {
        // The draft invites are cleared first so that agents removed in the picker do not linger;
        // each picked agent id is then mapped to its person id.
        _draftInvites.Clear();
        foreach (var (agentId, personId) in done.Picked)
            _draftInvites[agentId] = personId;
        _draftInviteMode = done.Mode;
        _draftPeople = done.People;
        RefreshDraftInvites();
    }

    private void OnQueryTextChanged(object sender, TextChangedEventArgs e)
    {
        OnSearchChanged();
    }

    private void DetachRefreshHook(object? sender, EventArgs e)
    {
        // Removing OnPushed stops model refreshes from calling back into this panel once it is
        // detached.
        _model.SpacesWebRefreshHook -= OnPushed;
    }

    private sealed class InviteState
    {
        public IReadOnlyList<WebDirectoryPerson> People { get; set; } = [];
        /// <summary>无 Share 表示创建空间时的选人模式。
        /// 那时还没有 share，点「选好了」不发请求，把结果交回创建表单。</summary>
        public WebShare? Share { get; init; }
        public long DraftNodeId { get; init; }
        public Action<InviteState>? OnDraftDone { get; init; }
        public bool IsDraft => Share is null;
        public bool Loading { get; set; } = true;
        public string? LoadError { get; set; }
        /// <summary>
        /// Keys are agent ids compared ordinally, so ids that differ only in case count as separate
        /// agents; values are person ids.
        /// </summary>
        public Dictionary<string, long> Picked { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// The access mode starts as "rw" and is handed back with the picks through
        /// ApplyDraftInvites.
        /// </summary>
        public string Mode { get; set; } = "rw";
        public long? PersonId { get; set; }

        public TextBox Query { get; } = new();
        public StackPanel PeopleHost { get; } = new();
        public Border AgentsHost { get; } = new();
        public bool Busy { get; set; }
        public (bool Ok, string Text)? Message { get; set; }
        public Border FooterHost { get; } = new();
    }

    /// <summary>
    /// Unless given, a seat has the "member" role, no badge, no group, and is not faded.
    /// </summary>
    private readonly record struct Seat(string Agent, string? Badge = null, bool Faded = false, string Role = "member", string? Group = null);
}
