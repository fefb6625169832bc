using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EllaRa.App.Services;
using EllaRa.App.ViewModels;
using EllaRa.Core.Capabilities;
using EllaRa.Core.Protocol;

namespace EllaRa.App.Views;

/// <summary>
/// One card in the capability market. Each constructor sets exactly one of IsLocal, IsCurated or
/// IsPublic, and most derived flags branch on that.
/// </summary>
public sealed class CapabilityRow : Observable
{
    private readonly MainViewModel _model;
    private readonly CapabilityMarketViewModel _market;
    private readonly string _aliases;
    private readonly string _publisher;
    private bool _isBusy;

    // A laptop glyph for the local machine.
    private const string LaptopGlyph = "M3.5,3.5 H12.5 V10 H3.5 Z M1.5,12.5 H14.5";
    // Two linked figures drawn as line strokes, so it reads as Interop.
    private const string InteropGlyph = "M6,7.5 m-2.6,0 a2.6,2.6 0 1 0 5.2,0 a2.6,2.6 0 1 0 -5.2,0 M1.5,14 C1.5,11.4 3.5,10 6,10 C8.5,10 10.5,11.4 10.5,14 M10.6,4.6 A2.4,2.4 0 0 1 10.6,9.2 M12,10.4 C13.6,10.9 14.5,12.1 14.5,14";
    private const string PendingAuthLabel = "等你在浏览器里登录并点「允许」 · 完成后这里自动变成已添加";
    private const string ExpiredAuthLabel = "授权已失效 · 点「重新授权」在浏览器里再登录一次就恢复";
    private const string OauthInstalledLabel = "已添加 · 用你自己的账号授权，这个账号名下的助手都能用";
    private const string OauthAddLabel = "点添加后在浏览器里登录对方账号授权 · 令牌只存平台，客户端和助手都拿不到";
    private readonly string _stateLabel;

    public IReadOnlyList<CapabilityInput> Inputs { get; } = Array.Empty<CapabilityInput>();
    public IReadOnlyList<string> InputsSet { get; } = Array.Empty<string>();

    private CapabilityRow(MainViewModel model, string key, string title, string subtitle,
        bool ready, string stateLabel, string tint, string glyph)
    {
        _model = model;
        Key = key;
        Title = title;
        Subtitle = subtitle;
        IsLocal = true;
        // Frozen geometry is immutable and can be shared by every render of the row.
        var geometry = System.Windows.Media.Geometry.Parse(glyph);
        geometry.Freeze();
        Glyph = geometry;
        ChipKey = "local";
        Installed = ready;
        _stateLabel = stateLabel;
        Byline = "本机";
        SourceLabel = "本机";
        Initial = title[..1];
        Tint = Brush(tint);
        TintSoft = Brush(tint, 0.14);
        _aliases = string.Empty;
        _publisher = string.Empty;

        // Only the tools row can execute this. The interop row's action and open are both inert.
        ActionCommand = new AsyncCommand(() => { model.SettingsCommand.Execute("thispc"); return Task.CompletedTask; },
            () => IsLocalTools);
        OpenCommand = new RelayCommand(() => { if (IsLocalTools) model.SettingsCommand.Execute("thispc"); });
        if (IsLocalTools)
        {
            // The pill has only two states (开启 / 未开启), so a second switch here
            // would say the same thing twice; "管理" drills into the 设置 › 电脑 page,
            // where the permission details live.
            model.PropertyChanged += (_, e) =>
            {
                // Only the tools row reads model state live in StateLabel. Every other label is
                // fixed at construction, so this is the one notification needed.
                if (e.PropertyName == nameof(MainViewModel.ToolsEnabled)) Raise(nameof(StateLabel));
            };
        }
    }

    private CapabilityRow(CapabilityItem item, CapabilityMarketViewModel market)
    {
        _market = market;
        Key = item.Key;
        Title = item.Name;
        Subtitle = item.Summary;
        IsCurated = true;
        IsSkill = item.IsSkill;
        IsMine = item.Mine;
        HasMcp = !item.IsSkill;
        HasSkills = item.IsSkill;
        SkillCount = item.IsSkill ? 1 : 0;
        ChipKey = item.IsSkill ? "mine" : "featured";
        // Installed needs both flags, so an installed but disabled entry reads as not added.
        Installed = item.Installed && item.Enabled;
        Installable = item.Installable;
        Inputs = item.Inputs;
        InputsSet = item.InputsSet;
        Oauth = item.Oauth;
        AuthState = item.AuthState;
        // Reason is null whenever the row can be added, is added, or is the user's own. Otherwise
        // it explains why the row is inert.
        Reason = item.Installable || Installed || item.Mine ? null : "暂未开放";
        // MCP vs 个人技能 (yours) vs 公司技能 — see CapabilitySourceCopy.
        SourceLabel = CapabilitySourceCopy.ForCurated(item.IsSkill, item.Mine);
        Byline = SourceLabel;
        DocUrl = item.DocUrl;
        Initial = item.Name[..1];
        // Route the `icon` field by shape: an http address is a logo, a short string
        // that is neither a path nor a Font Awesome class stays an emoji, and
        // anything else falls back to the generated initial badge.
        LogoUrl = item.Icon is { } logo && logo.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? logo : null;
        Emoji = item.Icon is { Length: <= 4 } emoji && !emoji.Contains('/')
            && !emoji.StartsWith("fa", StringComparison.Ordinal) ? emoji : null;
        var tintValue = item.IsSkill ? "#F59E0B" : "#0EA5E9";
        Tint = Brush(tintValue);
        TintSoft = Brush(tintValue, 0.14);
        // The order of this chain decides the copy. Mine wins over everything. Pending and expired
        // auth come before the installed branch because AwaitsAuth and AuthExpired both imply
        // Installed. Both read Installed and AuthState, so this block must stay below those
        // assignments.
        _stateLabel = item.Mine ? "你自己写的技能 · 这个账号名下的助手都能用"
            : AwaitsAuth ? PendingAuthLabel
            : AuthExpired ? ExpiredAuthLabel
            : Installed
                ? (Oauth ? OauthInstalledLabel
                    : NeedsInputs ? "已添加 · 凭证存在平台保险柜，这个账号名下的助手都能用"
                    : "已添加 · 这个账号名下的助手都能用")
                : Oauth ? OauthAddLabel
                : NeedsInputs ? "填你自己的凭证后添加 · 只存平台保险柜，客户端和助手都看不到原文"
                : string.Equals(item.Auth, "platform", StringComparison.OrdinalIgnoreCase) ? "公司统一接入，添加即用"
                : "免登录，添加即用";
        _aliases = string.Empty;
        _publisher = string.Empty;
        // The busy flag is set before the await, so CanExecute turns false and a second click
        // cannot start a second request.
        ActionCommand = new AsyncCommand(async () =>
        {
            IsBusy = true;
            await market.ActAsync(this);
        }, () => !_isBusy && (Installable || Installed));
        ReconfigureCommand = new AsyncCommand(async () =>
        {
            IsBusy = true;
            await market.ReconfigureAsync(this);
        }, () => !_isBusy);
        RemoveCommand = new RelayCommand(() => market.ArmRemove(this), () => !_isBusy);
        ConfirmRemoveCommand = new AsyncCommand(async () =>
        {
            IsBusy = true;
            await market.ConfirmRemoveAsync(this);
        }, () => !_isBusy);
        CancelRemoveCommand = new RelayCommand(() => market.CancelRemove(this), () => !_isBusy);
        OpenCommand = new RelayCommand(() => market.Open(this));
    }

    internal CapabilityRow(PublicCapabilityItem item, CapabilityMarketViewModel market)
    {
        _market = market;
        Key = item.Key;
        Title = item.Name;
        Subtitle = item.Summary;
        IsPublic = true;
        HasMcp = item.HasMcp;
        HasSkills = item.HasSkills;
        SkillCount = item.Skills.Count;
        // An unknown category falls back to "mcp" so every public row lands in a chip.
        ChipKey = CapabilityMarketViewModel.CuratedCategories.Any(c => c.Key == item.Category)
            ? item.Category
            : "mcp";
        Installed = item.Installed && item.Enabled;
        // The request flag is dropped once installed, so 已申请 never sits beside 已添加.
        Requested = item.Requested && !Installed;
        Installable = item.Installable;
        Inputs = item.Inputs;
        InputsSet = item.InputsSet;
        Oauth = item.Oauth;
        AuthState = item.AuthState;
        Reason = Installed ? null : item.Reason;
        // Unified rule (see CapabilitySourceCopy).
        SourceLabel = CapabilitySourceCopy.ForPublic(item.IsCursorBundle);
        _publisher = item.Publisher;
        _aliases = item.Aliases;
        Byline = CapabilitySourceCopy.Byline(item.Publisher, SourceLabel);
        DocUrl = item.DocUrl;
        // Unlike the other constructors, an empty name gives "?" instead of slicing.
        Initial = item.Name.Length == 0 ? "?" : item.Name[..1];

        // Logo: the entry's own icon address.
        LogoUrl = item.Icon;
        Hub = item.Hub;

        AvatarUrl = item.Hub?.AvatarUrl;
        var hub = item.Hub;
        if (hub is not null)
        {
            // The panel search also reaches the owner, the original name and the
            // slug, stored whitespace-joined.
            _aliases = string.Join(' ', new[] { item.Aliases, hub.Owner, hub.OriginalName, hub.Slug }
                .Where(part => !string.IsNullOrEmpty(part)));
            // A shelf skill comes from ClawHub, so its source reads as ClawHub 精选.
            SourceLabel = "ClawHub 精选";
            Byline = hub.Reference + " · ClawHub";
        }

        var tintValue = item.IsCursorBundle ? "#8B5CF6" : "#0EA5E9";
        Tint = Brush(tintValue);
        TintSoft = Brush(tintValue, 0.14);

        // The same order as the curated chain, with a requested state added. An upstream Reason
        // wins over the default add copy, and the default applies only when Reason is null. Reason
        // is already null for installed rows.
        _stateLabel = AwaitsAuth ? PendingAuthLabel
            : AuthExpired ? ExpiredAuthLabel
            : Installed
                ? (Oauth ? OauthInstalledLabel
                    : NeedsInputs ? "已添加 · 凭证存在平台保险柜，这个账号名下的助手都能用"
                    : "已添加 · 这个账号名下的助手都能用")
                : Requested ? "已申请 · 管理员允许后自动开通"
                : item.Reason
                    ?? (Oauth ? OauthAddLabel
                        : NeedsInputs ? "填你自己的密钥后添加 · 只存平台保险柜，客户端和助手都看不到原文"
                        : "免登录，添加即用");
        ActionCommand = new AsyncCommand(async () =>
        {
            IsBusy = true;
            await market.ActAsync(this);
        }, () => !_isBusy && HasAction);
        ReconfigureCommand = new AsyncCommand(async () =>
        {
            IsBusy = true;
            await market.ReconfigureAsync(this);
        }, () => !_isBusy);
        RemoveCommand = new RelayCommand(() => market.ArmRemove(this), () => !_isBusy);
        ConfirmRemoveCommand = new AsyncCommand(async () =>
        {
            IsBusy = true;
            await market.ConfirmRemoveAsync(this);
        }, () => !_isBusy);
        CancelRemoveCommand = new RelayCommand(() => market.CancelRemove(this), () => !_isBusy);
        OpenCommand = new RelayCommand(() => market.Open(this));
    }

    public string Key { get; }
    public string Title { get; }
    public string Subtitle { get; }
    public string Byline { get; }
    /// <summary>Where the capability comes from — always shown, so a
    /// third-party "公开开放" entry can never read as a 公司精选 pick and vice versa.</summary>
    public string SourceLabel { get; }
    /// <summary>The card caption: the plane (bold, always visible) · what it is.</summary>
    public string RowLine => CapabilitySourceCopy.RowLine(Subtitle, SourceLabel);
    /// <summary>The state pill. The local row's pill reports the AI's own access, but
    /// the permissions themselves live behind 管理 — this line names the two levels
    /// (enable on the PC page, pick the range behind 管理) instead of dangling a
    /// switch that duplicates it.</summary>
    public string StateLabel => IsLocalTools
        ? (_model?.ToolsEnabled == true
            ? "已开启 · 在设置的电脑页管理权限和可编辑范围"
            : "未开启 · 在设置的电脑页选择范围后开启")
        : _stateLabel;
    /// <summary>The entry's "查看说明" destination. Null for docUrl-less records —
    /// those show no link at all.</summary>
    public string? DocUrl { get; }
    /// <summary>A github address reads "查看源码 ↗"; any other address shows
    /// "查看说明 ↗" rather than promising the source.</summary>
    public string DocLinkLabel => DocUrl is { } u && u.Contains("github.com", StringComparison.OrdinalIgnoreCase)
        ? "查看源码 ↗" : "查看说明 ↗";
    public bool HasDocUrl => DocUrl is { Length: > 0 };
    public bool IsLocal { get; }
    public bool IsSkill { get; }
    public bool IsMine { get; }
    public bool IsCurated { get; }
    public bool IsPublic { get; }
    /// <summary>Categorization key: <c>local</c> for local rows, a curated
    /// item's category (<c>featured</c>/<c>mine</c>), or a public row's category —
    /// always one of the known categories, falling back to <c>mcp</c> for anything
    /// unrecognized so every row lands in at least one chip and the panel.</summary>
    public string ChipKey { get; }
    /// <summary>Whether the entry carries an MCP unit — the basis for appearing in the
    /// MCP 市场 panel (the two-layer carrier dissolved).</summary>
    public bool HasMcp { get; }
    /// <summary>Whether the entry ships package skills (a composite shows in both
    /// panels once it has both units).</summary>
    public bool HasSkills { get; }
    public int SkillCount { get; }
    /// <summary>MCP 市场 panel membership: local / MCP-bearing entries only — a pure
    /// skill package never shows here.</summary>
    public bool InMcpPanel => IsLocal || (IsCurated && !IsSkill ? true : IsPublic && HasMcp);
    /// <summary>技能市场 panel membership: package skills, both the shopper's own and
    /// the company's published ones (by-name install model).</summary>
    public bool InSkillPanel => (IsSkill && (IsMine || Installed)) || (IsPublic && HasSkills);
    /// <summary>The one-letter fallback badge — used when no logo, emoji or glyph
    /// resolved.</summary>
    public string Initial { get; }
    /// <summary>Curated row's short emoji icon, drawn on the badge.</summary>
    public string? Emoji { get; }
    /// <summary>
    /// An emoji yields to a resolved logo. Logo can turn non-null after LogoArrived, so HasEmoji is
    /// re-raised there.
    /// </summary>
    public bool HasEmoji => Emoji is not null && Logo is null;
    /// <summary>The local rows' line glyph.</summary>
    public System.Windows.Media.Geometry? Glyph { get; }
    public bool HasGlyph => Glyph is not null;
    /// <summary>Row 2's leading mark: a raster logo for entries
    /// that have one (the org's studio icon, a proxied skills.sh/GitHub avatar),
    /// else the category glyph. Both panels draw the same glyph squircle.</summary>
    public string? LogoUrl { get; }
    /// <summary>ClawHub metadata — set only on shelf skills (s:clawhub:* rows).
    /// Drives the from-ClawHub 详情卡: avatar, @owner, the four-number stat strip
    /// (stars / downloads / version / updated), license, audit chip and the
    /// 看看上面怎么写 ↗ link. Null everywhere else.</summary>
    public SkillHubInfo? Hub { get; }
    /// <summary>Whether this row is a from-ClawHub shelf skill (drives the
    /// from-ClawHub 详情卡). Local/seeded skill rows render the generic fallback.</summary>
    public bool IsShelfSkill => Hub is not null;
    /// <summary>The ClawHub handle, e.g. <c>@owner/skill-name</c>.</summary>
    public string Handle => Hub?.Handle ?? string.Empty;
    public string OwnerName => Hub?.OwnerName ?? string.Empty;
    /// <summary>
    /// An empty owner name gives "?". Otherwise the first character is uppercased with invariant
    /// rules.
    /// </summary>
    public string OwnerInitial => OwnerName.Length == 0 ? "?" : OwnerName[..1].ToUpperInvariant();
    public string OriginalRef => Hub?.Reference ?? string.Empty;
    /// <summary>The author's original skill name when it differs from the displayed
    /// (safe) one — the explicit original-name row.</summary>
    public string OriginalName => Hub?.OriginalName ?? string.Empty;
    /// <summary>Whether to render the "原始名称" column — hidden when the name is the
    /// author's own so a clean package doesn't wear an empty strip.</summary>
    public bool HasOriginalName => OriginalName.Length > 0
        && !string.Equals(OriginalName, Title, StringComparison.Ordinal);
    public string? HubUrl => Hub?.Url;
    public bool HasHubUrl => !string.IsNullOrEmpty(HubUrl);
    public string DownloadsText => Hub is { } h ? SkillHub.FormatDownloads(h.Downloads) : string.Empty;
    /// <summary>
    /// The invariant culture keeps the star count free of locale digit grouping.
    /// </summary>
    public string StarsText => Hub is { } h ? h.Stars.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
    /// <summary>
    /// Example: "1.2" gives "v1.2", and an empty version gives "—".
    /// </summary>
    public string VersionText => Hub is { Version.Length: > 0 } h ? "v" + h.Version : "—";
    /// <summary>Relative, locale-free "N 天前" of the skill's last update on ClawHub.</summary>
    public string UpdatedText => Hub is { } h && SkillHub.FormatUpdated(h.Updated, DateTimeOffset.UtcNow) is { Length: > 0 } updated
        ? updated : "—";
    /// <summary>Short license chip, e.g. <c>MIT</c> — or a muted "未注明" when ClawHub
    /// reports none.</summary>
    public string LicenseText => Hub is { License.Length: > 0 } h ? h.License : "未注明";
    /// <summary>正向信任 copy only — "通过"/"待审查", never on a 未通过 list
    /// (the quality dimension stays the platform's security governance).</summary>
    public string AuditText => Hub is { AuditPassed: true } ? "通过" : "待审查";
    /// <summary>Whether ClawHub says this package PASSED its security scan — drives
    /// the green pass chip. False (yellow "待审查") is the honest answer for a
    /// brand-new package whose scan hasn't run yet.</summary>
    public bool AuditPassed => Hub is { AuditPassed: true };
    public string TopicsText => Hub is { Topics.Count: > 0 } h ? string.Join("  ", h.Topics.Select(topic => "#" + topic)) : string.Empty;
    public bool HasTopics => TopicsText.Length > 0;
    /// <summary>The 类别 column value on the from-ClawHub 详情卡 — the platform's
    /// curated category label, "其他" when the chip key has none.</summary>
    public string CategoryLabel => CapabilityMarketViewModel.CuratedCategories
        .FirstOrDefault(c => c.Key == ChipKey).Label ?? "其他";
    /// <summary>The publisher's own avatar URL — present only on public rows whose
    /// package carries one.</summary>
    public string? AvatarUrl { get; }
    /// <summary>
    /// Resolve may give null while the fetch is still running. LogoArrived re-raises this property
    /// once it lands.
    /// </summary>
    public ImageSource? OwnerAvatar => AvatarUrl is null ? null : LogoCache.Shared.Resolve(AvatarUrl);
    public bool HasOwnerAvatar => OwnerAvatar is not null;
    /// <summary>The initial badge yields to a publisher avatar when one
    /// resolved — a failed/empty avatar keeps every fallback.</summary>
    public bool ShowsOwnerInitial => !HasOwnerAvatar;
    public ImageSource? Logo => LogoUrl is null ? null : LogoCache.Shared.Resolve(LogoUrl);
    public bool HasLogo => Logo is not null;
    public bool ShowsInitial => !HasLogo && !HasEmoji && Glyph is null;
    /// <summary>Rows without a logo ride the category-glyph squircle (local tools,
    /// 个人技能 / 公司技能 rows) — so every card's leading
    /// element answers in that one language instead of a generated letter.</summary>
    public bool ShowsIcon => HasLogo || !InSkillPanel || InMcpPanel;
    public Brush Tint { get; }
    public Brush TintSoft { get; }

    /// <summary>
    /// The key is compared exactly, so only the row built with "local:tools" counts.
    /// </summary>
    public bool IsLocalTools => IsLocal && Key == "local:tools";
    public bool Installed { get; }
    public bool Requested { get; }
    public bool Installable { get; }
    public string? Reason { get; }
    /// <summary>True when the platform declared inputs to collect on add.</summary>
    public bool NeedsInputs => Inputs.Count > 0;
    /// <summary>Which credentials are filled in (installed) or still needed (not yet added).</summary>
    public string InputsSummary
    {
        get
        {
            // No declared inputs means no summary line at all.
            if (!NeedsInputs) return string.Empty;
            if (Installed)
            {
                // Example: inputs api_key ("API Key") and secret ("Secret") with InputsSet
                // ["api_key"] give "已填写：API Key". Before install, every title is listed.
                var set = new HashSet<string>(InputsSet, StringComparer.Ordinal);
                var filled = Inputs.Where(i => set.Contains(i.Name)).Select(i => i.Title).ToList();
                return filled.Count == 0 ? "还没有填凭证" : "已填写：" + string.Join("、", filled);
            }
            return "需要填：" + string.Join("、", Inputs.Select(i => i.Title));
        }
    }
    public bool ShowsReconfigure => Installed && NeedsInputs && !IsLocal;
    public AsyncCommand ReconfigureCommand { get; }
    public bool Oauth { get; }
    /// <summary>The platform-owned auth state of an installed OAuth row —
    /// pending (authorize page open) or expired (token dead); null everywhere else.</summary>
    public CapabilityAuthState? AuthState { get; }
    /// <summary>Installed but still completing the browser OAuth consent (hosted flow) —
    /// not a ✓已添加 yet; the row shows 去授权 instead (pending is polled away while the
    /// market card is open).</summary>
    public bool AwaitsAuth => Installed && AuthState?.IsPending == true;
    /// <summary>Installed but the token is dead (refresh rejected) — the row shows
    /// 重新授权.</summary>
    public bool AuthExpired => Installed && AuthState?.IsExpired == true;
    /// <summary>Pending OR expired — both need a 去授权/重新授权 action, and the explanation
    /// line says so.</summary>
    public bool NeedsAuth => AwaitsAuth || AuthExpired;
    /// <summary>The page to reopen for 去授权/重新授权.</summary>
    public string? AuthUrl => NeedsAuth ? AuthState?.Url : null;
    public string? ActionTip => AuthExpired
        ? "在浏览器里重新登录并点「允许」后自动恢复"
        : AwaitsAuth ? "在浏览器里登录并点「允许」，完成后这里自动变成「✓ 已添加」" : Reason;
    /// <summary>✕ 移除 for an installed OAuth row that still needs authorization.
    /// Two-tap inline confirm.</summary>
    public bool ShowsRemove => NeedsAuth && !IsLocal;
    /// <summary>
    /// This asks the market on every read rather than caching, so it is always current once
    /// RaiseRemoveConfirm fires.
    /// </summary>
    public bool IsConfirmingRemove => _market.IsRemoveArmed(Key);
    public bool ShowsRemoveArm => ShowsRemove && !IsConfirmingRemove;
    public bool ShowsRemoveConfirm => ShowsRemove && IsConfirmingRemove;
    public RelayCommand RemoveCommand { get; }
    public AsyncCommand ConfirmRemoveCommand { get; }
    public RelayCommand CancelRemoveCommand { get; }
    /// <summary>
    /// The market calls this when the armed row changes. These three values are computed from
    /// market state, so nothing else raises them.
    /// </summary>
    internal void RaiseRemoveConfirm()
    {
        Raise(nameof(IsConfirmingRemove));
        Raise(nameof(ShowsRemoveArm));
        Raise(nameof(ShowsRemoveConfirm));
    }
    public bool HasReason => Reason is not null;
    /// <summary>
    /// Local rows other than local:tools never have an action. ShowsSoonMark is the non-local
    /// complement of this.
    /// </summary>
    public bool HasAction => IsLocalTools || (!IsLocal && (Installable || Installed || Requested || IsRequestable));
    /// <summary>Public entries that aren't installable/installed because the company
    /// hasn't reviewed them yet get a "申请" (request) option instead of an inert
    /// "不可用".</summary>
    public bool IsRequestable => IsPublic && !Installable && !Installed
        && Reason?.Contains("未经公司审核", StringComparison.Ordinal) == true;
    /// <summary>
    /// Precedence: local tools, then busy ("…"), expired, pending, installed, requested,
    /// installable, requestable. IsBusy raises this property because the busy branch sits near the
    /// top.
    /// </summary>
    public string ActionLabel => IsLocalTools
        ? "管理"
        : _isBusy ? "…"
        : AuthExpired
            ? "重新授权"
        : AwaitsAuth
            ? "去授权"
        : Installed
            ? "移除"
            : Requested
                ? "撤回申请"
                : Installable
            ? "添加"
                    : IsRequestable
                        ? "申请"
            : "不可用";
    public bool ShowsInstalledMark => Installed && !IsLocal && !NeedsAuth;
    /// <summary>A local 申请 sits in 我的请求, so the row shows the
    /// "已申请" chip (not 已添加 and not an Add pill) until the platform syncs it.</summary>
    public bool ShowsRequestedMark => Requested && !Installed;
    /// <summary>Installed rows show the green "✓ 已添加" mark; locally-requested rows
    /// the "已申请" chip; installable rows the blue add pill — and a row
    /// with nothing to do at all (no permission yet, not installed, nothing requestable)
    /// shows no pill, just the honest explanation line.</summary>
    public bool ShowsAddButton => IsLocalTools || (HasAction && (!Installed || NeedsAuth) && !Requested);
    public bool ShowsSoonMark => !IsLocal && !HasAction;
    public AsyncCommand ActionCommand { get; }
    public RelayCommand OpenCommand { get; }
    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            // The equality guard skips redundant notifications. The null-conditional calls cover
            // local rows, whose constructor never assigns these commands. ActionCommand is set by
            // every constructor.
            if (_isBusy == value) return;
            _isBusy = value;
            Raise(nameof(IsBusy));
            Raise(nameof(ActionLabel));
            ReconfigureCommand?.Refresh();
            RemoveCommand?.Refresh();
            ConfirmRemoveCommand?.Refresh();
            CancelRemoveCommand?.Refresh();
            ActionCommand.Refresh();   // CanExecute includes !_isBusy
        }
    }

    /// <summary>The background logo fetch finished: the image chain and the badge
    /// resolution (24-A) both read rendered properties, and the chip/panel tile
    /// caches key on the resolved logo — drop them here and the next render
    /// re-reads from the now-warm cache (silent refresh, no requery).</summary>
    public void LogoArrived()
    {
        // Every property derived from Logo or OwnerAvatar is raised, since all of them read the
        // cache afresh.
        Raise(nameof(Logo));
        Raise(nameof(HasLogo));
        Raise(nameof(HasEmoji));
        Raise(nameof(ShowsInitial));
        Raise(nameof(ShowsIcon));
        Raise(nameof(OwnerAvatar));
        Raise(nameof(HasOwnerAvatar));
        Raise(nameof(ShowsOwnerInitial));
    }
    /// <summary>
    /// The search reaches the title, the aliases (which include the ClawHub owner, original name
    /// and slug), the subtitle, the key, the chip label and the publisher.
    /// </summary>
    public double? Score(string query)
        => CapabilitySearch.ScoreEntry(query, Title, _aliases, Subtitle,
            Key, ChipLabel(ChipKey), _publisher);
    private static string ChipLabel(string chipKey)
        => CapabilityMarketViewModel.CuratedCategories.FirstOrDefault(c => c.Key == chipKey).Label ?? chipKey;

    public static List<CapabilityRow> Build(MainViewModel model, CapabilityMarketViewModel market)
    {
        // The two local rows are always present and always first.
        var rows = new List<CapabilityRow>
        {
            new(model, "local:tools", "本机能力", "读取普通文件，在授权范围内修改文件和执行受限命令。客户端需要保持运行。",
                model.ToolsEnabled, "权限和可编辑范围统一在设置的电脑页管理。", "#3B82F6",
                LaptopGlyph),
            // Agent-to-agent collaboration.
            new(model, "local:interop", "Agent 互通", "让同一账号下的 Agent 互相委派和协同完成任务，也是群聊的底座。",
                model.InteropEnabled, model.InteropEnabled
                    ? "已开通 · 输入框的 @ 和「创建群聊」都能用了"
                    : "当前账号暂未开启 Agent 互通", "#8B5CF6",
                InteropGlyph),
        };
        // The catalog is split into two passes. The conditions are exact complements, so each item
        // appears once, and Where keeps the upstream order within each group.
        if (model.SupportsCapabilityCatalog)
        {
            var catalog = model.Catalog;
            // 已添加 entries surface first, regardless of upstream ordering.
            rows.AddRange(catalog.Where(item => item.Installed && item.Enabled)
                .Select(item => new CapabilityRow(item, market)));
            rows.AddRange(catalog.Where(item => !item.Installed || !item.Enabled)
                .Select(item => new CapabilityRow(item, market)));
        }
        if (model.SupportsPublicCatalog)
        {
            // The curated platform catalog is the reviewed copy of the same upstream
            // item, and the public catalog re-lists it; listing both produced
            // duplicated entries. Keep one entry per identity and let the curated,
            // platform-reviewed copy win — its name, icon and review status are the
            // canonical ones.
            var curated = new HashSet<string>(rows.Select(row => row.Key), StringComparer.Ordinal);
            rows.AddRange(model.PublicCatalog
                .Where(item => !curated.Contains(item.Key))
                .Select(item => new CapabilityRow(item, market)));
        }

        // The fake rows are appended last, after all real catalogs.
        if (TestEmptySummary)
            rows.AddRange(EmptySummaryFakes(market));

        return rows;
    }

    /// <summary>Test-only seam (test profile only, used just to QA the app-card three-line
    /// hierarchy): two fake entries with an EMPTY summary, one 公司 and one
    /// 第三方 (unreviewed), so the app card's empty-summary line can be screenshotted
    /// in both source lanes without fabricating accounts on a live server.
    /// Not a production feature.</summary>
    private static bool TestEmptySummary { get; } = EllaRa.Core.Storage.AppPaths.Profile.IsTest
        && Environment.GetEnvironmentVariable("ELLARA_TEST_EMPTY_SUMMARY")?.Trim() == "1";

    private static IEnumerable<CapabilityRow> EmptySummaryFakes(CapabilityMarketViewModel market)
    {
        // A living company row may have no admin summary yet,
        // and the layout must stay whole before the admin writes text.
        yield return new CapabilityRow(new CapabilityItem(
            "qa-empty:curated", "QA空简介-公司", "", "mcp", "shelf", "none",
            (string?)null /*icon*/, (string?)null /*registry*/, false, false, false, (string?)null),
            market);
        yield return new CapabilityRow(new PublicCapabilityItem(
            "qa-empty:public", "QA空简介-第三方", "", "registry", "none",
            (string?)null /*icon*/, (string?)null /*docUrl*/, "" /*publisher*/, "QA", "",
            "unreviewed", Installable: false, Reason: "测试假条目", Installed: false, Enabled: false, Requested: false),
            market);
    }

    /// <summary>
    /// Example: "#0EA5E9" at opacity 0.14 gives the soft tint behind the badge. The brush is frozen
    /// so it can be shared and never changes.
    /// </summary>
    private static Brush Brush(string hex, double opacity = 1)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Opacity = opacity;
        brush.Freeze();
        return brush;
    }
}
