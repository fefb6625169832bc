/*
 * Drives the capability market screen: it turns the model's capability catalog and bot-template
 * list into bindable collections (chips, sections, flat results, skill rows, bot cards) and tracks
 * which tab and page is visible. Most state flows one way: a model event or a property setter
 * calls Rebuild or RebuildBots, which recompute _rows or _templates, and then Refilter or
 * RefilterBots refill the observable collections and raise the dependent properties. Actions such
 * as install, remove, import, delete and enabling routines send a request through the model and
 * finish in a later model event. AwaitReplyAsync and an authorization polling timer cover replies
 * that do not come. The constructor subscribes to model and logo-cache events and starts
 * refreshes, and Detach must be called to unsubscribe them and stop the timer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EllaRa.App.Services;
using EllaRa.App.ViewModels;
using EllaRa.Core.App;
using EllaRa.Core.Capabilities;
using EllaRa.Core.Net;
using EllaRa.Core.Protocol;

namespace EllaRa.App.Views;

/// <summary>
/// View model for the market: three tabs (MCP, Skill, Bot) and several pages (market, installed,
/// detail, setup, bot detail). A single notice string carries user feedback for every action.
/// </summary>
public sealed class CapabilityMarketViewModel : Observable
{
    /// <summary>A section never shows more rows than this.</summary>
    public const int SectionLimit = 6;

    /// <summary>
    /// Chip keys share one key space with the keys in CuratedCategories. Rows whose ChipKey is
    /// "mcp" fall outside the curated categories, and "mine" marks private skills; "all",
    /// "featured" and "local" are chips this class filters on its own.
    /// </summary>
    public const string AllChip = "all";
    public const string FeaturedChip = "featured";
    public const string LocalChip = "local";
    public const string McpChip = "mcp";
    public const string MineChip = "mine";
    /// <summary>
    /// Values taken by _skillDetailTab; PickSkillDetailTab switches between them.
    /// </summary>
    public const string SkillReadmeTab = "readme";
    public const string SkillFilesTab = "files";
    /// <summary>
    /// Passed to the shell window when there is one, otherwise combined with the center's origin
    /// and opened externally.
    /// </summary>
    internal const string BotHubPath = "/bot-templates";

    /// <summary>
    /// The order of this list sets the order of chips, sections and skill category options. A
    /// category only shows up when at least one row on the current shelf carries its key.
    /// </summary>
    public static readonly IReadOnlyList<(string Key, string Label)> CuratedCategories =
    [
        ("FINANCE_AND_LEGAL", "财务与法务"),
        ("CANVAS", "画布"),
        ("INFRASTRUCTURE", "基础设施"),
        ("CUSTOMER_SUPPORT", "客户支持"),
        ("SCHEDULING", "日程安排"),
        ("DESIGN", "设计"),
        ("INBOX_AND_COLLABORATION", "收件箱与协作"),
        ("DATA_ANALYTICS", "数据与分析"),
        ("DOCUMENTS_AND_FILES", "文档与文件"),
        ("SALES", "销售"),
        ("PRODUCTIVITY", "效率"),
        ("RESEARCH", "研究"),
        ("PAYMENTS", "支付"),
        ("AGENT_ORCHESTRATION", "智能体编排"),
    ];

    /// <summary>
    /// Authorization polling refreshes capabilities every 3 seconds and stops once 10 minutes have
    /// passed since polling was last started or restarted.
    /// </summary>
    private static readonly TimeSpan AuthPollInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan AuthPollMax = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Shared by every instance and created on the first readme fetch, with a 20-second timeout.
    /// </summary>
    private static HttpClient? _readmeHttp;

    /// <summary>
    /// True from the moment a server search is scheduled until its results, a search failure or the
    /// fallback in RunServerSearchAsync; while true, the "no match" hint is held back.
    /// </summary>
    private bool _searchPending;
    private CancellationTokenSource? _searchDebounce;
    private MarketTab _tab;
    private BotTemplateCard? _botDetail;
    private string? _fetchingTemplateId;
    private bool _chipsExpanded;
    private MarketPage _page;
    /// <summary>
    /// Remove confirmation is two-step: _removeConfirm holds the armed key and _removeArmedRow the
    /// row whose confirm UI must be refreshed when it is disarmed.
    /// </summary>
    private CapabilityRow? _removeArmedRow;
    private CapabilityRow? _detail;
    private SkillHubSort _skillSort;
    /// <summary>
    /// Only one readme load is tracked at a time; _readmeFailedKey remembers the last row whose
    /// readme could not be loaded.
    /// </summary>
    private string? _readmeLoadingKey;
    private string? _readmeFailedKey;
    private CapabilitySetupForm? _setup;
    /// <summary>
    /// Page to go back to when setup closes, so Back from setup returns to where it was opened
    /// rather than to the market.
    /// </summary>
    private MarketPage _setupReturn;
    private string? _notice;
    private bool _loadFailed;
    /// <summary>
    /// Pending-routines prompt state, filled by OnBotImported and cleared by OnBotRoutinesToggled.
    /// </summary>
    private string? _pendingRoutinesAgentId;
    private int _pendingRoutinesCount;
    private bool _enablingRoutines;
    private bool _deletingBot;
    /// <summary>
    /// Key of a capability the user just installed. When the catalog later reports that it needs
    /// authorization and carries a URL, ReconcileAuth opens the browser for it without another
    /// click.
    /// </summary>
    private string? _awaitingAuthKey;
    private Timer? _authPoll;
    /// <summary>
    /// Environment.TickCount64 value at the last StartAuthPolling, the start of the polling window.
    /// </summary>
    private long _authPollSince;
    /// <summary>
    /// True while the notice shows authorization instructions, so ReconcileAuth keeps it instead of
    /// clearing it and keeps polling.
    /// </summary>
    private bool _authNoticeShown;
    private bool _importingBot;

    /// <summary>
    /// Set by the host; returns whether the text reached the clipboard, and a null callback counts
    /// as failure.
    /// </summary>
    public Func<string, bool>? CopyTextRequested;

    /// <summary>
    /// Maps an image URL to the rows that show it, so a logo that finishes loading refreshes only
    /// those rows. Every access to it in this class takes a lock on the dictionary.
    /// </summary>
    private readonly Dictionary<string, List<CapabilityRow>> _rowsByLogo = new(StringComparer.Ordinal);
    private List<CapabilityRow> _rows = new();
    /// <summary>
    /// Extra rows returned by a server search. _searchRowsQuery records which trimmed query they
    /// answer, so BuildFlat only appends them while the box still holds that query.
    /// </summary>
    private List<CapabilityRow> _searchRows = new();
    private string _searchRowsQuery = string.Empty;
    private string _query = string.Empty;
    private string _chip = AllChip;
    private string _botQuery = string.Empty;
    private string _botChip = AllChip;
    private IReadOnlyList<BotTemplate> _templates = Array.Empty<BotTemplate>();
    /// <summary>
    /// Templates fetched by id from a link. They are kept across catalog refreshes and merged into
    /// the shelf by the Templates setter, so a linked template stays visible after the catalog
    /// reloads.
    /// </summary>
    private readonly Dictionary<string, BotTemplate> _linkedTemplates = new(StringComparer.Ordinal);
    private readonly RemoveConfirm _removeConfirm = new();
    private SkillCategoryOption _skillCategory = SkillCategoryOption.All;
    private string _skillDetailTab = SkillReadmeTab;
    private readonly Dictionary<string, SkillReadme> _readmes = new(StringComparer.Ordinal);
    private string _pendingRoutinesAgentName = string.Empty;
    /// <summary>
    /// Keys that needed authorization at the previous ReconcileAuth; a key dropping out of the
    /// pending set is how a finished browser authorization is detected.
    /// </summary>
    private readonly HashSet<string> _pendingAuthKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards _authPoll and _authPollSince between UI code and the System.Threading.Timer callback,
    /// which runs on a thread-pool thread.
    /// </summary>
    private readonly object _authPollGate = new();

    public CapabilityMarketViewModel(MainViewModel model)
    {
        // Subscriptions come before the first build and the refresh requests at the end, so
        // replies to those refreshes reach the handlers.
        Model = model;
        OpenInstalledCommand = new RelayCommand(() => Page = MarketPage.Installed);
        // Back from setup goes through CloseSetup to restore the page setup was opened from; from
        // any other page it clears both detail selections and returns to the market.
        BackCommand = new RelayCommand(() =>
        {
            if (_page == MarketPage.Setup)
            {
                CloseSetup();
                return;
            }

            Detail = null;
            BotDetail = null;
            Page = MarketPage.Market;
        });
        ClearBotQueryCommand = new RelayCommand(() => BotQuery = string.Empty);
        OpenBotHubCommand = new RelayCommand(() =>
        {
            // In-app when there is a shell window.
            if (System.Windows.Application.Current?.MainWindow is MainWindow shell)
            {
                // The returned task is not awaited; the command returns once navigation has
                // started.
                shell.OpenPlatformPathAsync(BotHubPath);
                return;
            }

            // Fallback only when there is no shell: the hub path on the center's origin, opened outside.
            ExternalLink.Open(new Uri(EllaRaApi.Origin, BotHubPath));
        });
        // Can-execute guards mirror the checks inside each action; the setters that change those
        // fields call Refresh on the commands.
        ImportBotCommand = new AsyncCommand(ImportBotAsync, () => _botDetail != null);
        EnableRoutinesCommand = new AsyncCommand(EnableRoutinesAsync, () => _pendingRoutinesAgentId != null && !_enablingRoutines);
        DeleteBotCommand = new AsyncCommand(DeleteBotAsync, () => _botDetail is { CanDelete: true } && !_deletingBot);
        CopyShareLinkCommand = new RelayCommand(CopyShareLink);
        // Retry clears the failure flag and raises the load state before the await, so the spinner
        // replaces the error at once; it raises again once the forced refresh completes.
        RetryCommand = new AsyncCommand(async () =>
        {
            _loadFailed = false;
            SetNotice(null);
            RaiseLoadState();
            await Model.RefreshPublicCatalogAsync(force: true);
            RaiseLoadState();
        });
        ClearQueryCommand = new RelayCommand(() => Query = string.Empty);

        model.CatalogChanged += OnCatalogChanged;
        model.PublicCatalogChanged += OnPublicCatalogChanged;
        model.PublicSearchResults += OnPublicSearchResults;
        model.CapabilityFailed += OnCapabilityFailed;
        model.BotTemplatesChanged += OnBotTemplatesChanged;
        model.BotImported += OnBotImported;
        model.BotFailed += OnBotFailed;
        model.BotFailedWithCode += OnBotFailedWithCode;
        model.BotTemplateDeleted += OnBotTemplateDeleted;
        model.BotRoutinesToggled += OnBotRoutinesToggled;
        model.BotPublished += OnBotPublished;
        model.BotTemplateFetched += OnBotTemplateFetched;
        LogoCache.Shared.Loaded += OnLogoLoaded;
        // Filtered with ShelfOf directly rather than through Templates, since no linked templates
        // exist yet to merge.
        _templates = ShelfOf(model.BotTemplates);
        Rebuild();
        RebuildBots();
        ReconcileAuth();
        // These refreshes are not awaited; their results arrive through the events subscribed
        // above.
        model.RefreshCapabilitiesAsync();
        model.RefreshPublicCatalogAsync();
        model.RefreshBotTemplatesAsync();
    }

    public MainViewModel Model { get; }
    public ObservableCollection<CategoryChip> Chips { get; } = new();
    public ObservableCollection<MarketSection> Sections { get; } = new();
    public ObservableCollection<CapabilityRow> Flat { get; } = new();

    /// <summary>
    /// Debounce window before a query goes to the server. Property, not a constant, so the tests
    /// that type a search can wait it out instead of racing it — the UI wants this short, a test
    /// cannot stand 250ms of wall clock.
    /// </summary>
    public TimeSpan ServerSearchDebounce { get; set; } = TimeSpan.FromMilliseconds(250);

    public ObservableCollection<CapabilityRow> InstalledRows { get; } = new();
    public ObservableCollection<CapabilityRow> PrivateSkillRows { get; } = new();
    public ObservableCollection<CapabilityRow> SkillRows { get; } = new();
    public ObservableCollection<SkillCategoryOption> SkillCategories { get; } = new();
    public ObservableCollection<CategoryChip> BotChips { get; } = new();
    public ObservableCollection<BotTemplateCard> Bots { get; } = new();

    public RelayCommand ClearBotQueryCommand { get; }
    public AsyncCommand ImportBotCommand { get; }
    public AsyncCommand EnableRoutinesCommand { get; }
    public AsyncCommand DeleteBotCommand { get; }
    public RelayCommand CopyShareLinkCommand { get; }
    public RelayCommand OpenInstalledCommand { get; }
    public RelayCommand BackCommand { get; }
    public AsyncCommand RetryCommand { get; }
    public RelayCommand ClearQueryCommand { get; }
    public RelayCommand OpenBotHubCommand { get; }

    private bool CanShareBot => Model.SupportsBotTemplateShare;

    /// <summary>
    /// The prompt shows for as long as an agent id is pending; OnBotRoutinesToggled clears the id,
    /// which hides it.
    /// </summary>
    public bool ShowsRoutinesPrompt => _pendingRoutinesAgentId != null;

    /// <summary>
    /// While enabling, the text changes to a progress message; otherwise it names the agent and the
    /// number of created, still paused routines.
    /// </summary>
    public string RoutinesPromptText => _enablingRoutines
        ? "正在开启「" + _pendingRoutinesAgentName + "」的例行任务…"
        : $"「{_pendingRoutinesAgentName}」的 {_pendingRoutinesCount} 条例行任务已建好，暂未开启。看一眼没问题就全部开启。";

    public string EnableRoutinesText => _enablingRoutines ? "正在开启…" : "全部开启";

    public string DeleteBotText => _deletingBot ? "正在删除…" : "删除模板";

    public string Query
    {
        get => _query;
        set
        {
            // Null is stored as an empty string. The server search is scheduled before Refilter so
            // that _searchPending already holds its new value when ShowsNoMatch is raised.
            if (Set(ref _query, value ?? string.Empty))
            {
                Raise(nameof(HasQuery));
                ScheduleServerSearch();
                Refilter();
            }
        }
    }

    public bool HasQuery => _query.Length > 0;

    /// <summary>
    /// Switching tab resets chip, query, skill sort and skill category. The query field is written
    /// directly, so no server search is scheduled, and Rebuild recomputes the chips for the new
    /// tab's shelf.
    /// </summary>
    public MarketTab Tab
    {
        get => _tab;
        set
        {
            if (Set(ref _tab, value))
            {
                DisarmRemove();
                _chip = AllChip;
                _query = string.Empty;
                _skillSort = SkillHubSort.Featured;
                _skillCategory = SkillCategoryOption.All;
                RaiseSkillSort();
                Raise(nameof(SelectedSkillCategory));
                Raise(nameof(HasQuery));
                Raise(nameof(Query));
                Raise(nameof(ShowsMcpTab));
                Raise(nameof(ShowsSkillTab));
                Raise(nameof(ShowsBotTab));
                Raise(nameof(IsCapabilityTab));
                RaisePages();
                Rebuild();
            }
        }
    }

    public bool ShowsMcpTab => _tab == MarketTab.Mcp;
    public bool ShowsSkillTab => _tab == MarketTab.Skill;
    public bool ShowsBotTab => _tab == MarketTab.Bot;
    /// <summary>
    /// Every tab except Bot shows capability rows; the page flags below depend on this.
    /// </summary>
    public bool IsCapabilityTab => _tab != MarketTab.Bot;

    public MarketPage Page
    {
        get => _page;
        set
        {
            if (Set(ref _page, value))
            {
                // Any page change drops a pending remove confirmation, so a confirm button never
                // survives navigation.
                DisarmRemove();
                RaisePages();
            }
        }
    }

    /// <summary>
    /// The Detail page is split by the selected row: a shelf skill uses ShowsSkillDetail and any
    /// other row uses ShowsDetail. ShowsSetup and ShowsBotDetail also require their model objects
    /// to be non-null.
    /// </summary>
    public bool ShowsMarket => _page == MarketPage.Market && IsCapabilityTab;
    public bool ShowsMcpMarket => ShowsMarket && ShowsMcpTab;
    public bool ShowsSkillHub => ShowsMarket && ShowsSkillTab;
    public bool ShowsSkillDetail => _page == MarketPage.Detail && IsCapabilityTab && _detail is { IsShelfSkill: true };
    public bool ShowsBots => _page == MarketPage.Market && ShowsBotTab;
    public bool ShowsBotDetail => _page == MarketPage.BotDetail && _botDetail != null;
    public bool ShowsTabs => _page == MarketPage.Market;
    public bool ShowsInstalled => _page == MarketPage.Installed && IsCapabilityTab;
    public bool ShowsDetail => _page == MarketPage.Detail && IsCapabilityTab && _detail is { IsShelfSkill: false };
    public bool ShowsSetup => _page == MarketPage.Setup && IsCapabilityTab && _setup != null;
    public bool ShowsBack => _page != MarketPage.Market;

    /// <summary>
    /// Detail title falls back to "Skill" for shelf skills, otherwise the row title, otherwise the
    /// market title when no row is selected.
    /// </summary>
    public string Title => _page switch
    {
        MarketPage.Installed => ShowsSkillTab ? "你的技能" : "你的插件",
        MarketPage.Detail => _detail is { IsShelfSkill: true } ? "Skill" : _detail?.Title ?? "市场",
        MarketPage.Setup => "插件配置",
        MarketPage.BotDetail => _botDetail?.Name ?? "市场",
        _ => "市场",
    };

    public CapabilitySetupForm? Setup
    {
        get => _setup;
        // Page visibility depends on Setup and Detail as well as on the page, so a change to
        // either re-raises every page flag.
        private set { if (Set(ref _setup, value)) RaisePages(); }
    }

    public CapabilityRow? Detail
    {
        get => _detail;
        private set { if (Set(ref _detail, value)) RaisePages(); }
    }

    /// <summary>
    /// Raised together because each flag combines page, tab and selection; raising only some would
    /// leave stale panels visible.
    /// </summary>
    private void RaisePages()
    {
        Raise(nameof(ShowsMarket));
        Raise(nameof(ShowsMcpMarket));
        Raise(nameof(ShowsSkillHub));
        Raise(nameof(ShowsSkillDetail));
        Raise(nameof(ShowsBots));
        Raise(nameof(ShowsBotDetail));
        Raise(nameof(ShowsTabs));
        Raise(nameof(ShowsInstalled));
        Raise(nameof(ShowsDetail));
        Raise(nameof(ShowsSetup));
        Raise(nameof(ShowsBack));
        Raise(nameof(Title));
    }

    /// <summary>
    /// Anything still awaiting authorization is re-examined, so a catalog refresh never strands a
    /// platform the user already connected in the browser.
    /// </summary>
    private void OnCatalogChanged()
    {
        Rebuild();
        // Rebuild runs first so ReconcileAuth inspects the fresh rows.
        ReconcileAuth();
    }

    private void OnPublicCatalogChanged()
    {
        // Any arrival of the public catalog counts as recovery from an earlier load failure.
        _loadFailed = false;
        Rebuild();
        RaiseLoadState();
    }

    // ---------------------------------------------------------------------
    // Type to search, everywhere. The catalog lives on the center and paginates, so the matcher
    // alone can only ever see the page a tab loaded first — "小红书" finding nothing after the
    // first page is not a bug in the matcher, it is the server never being asked. Typing goes to
    // the server; clearing the box restores the tab as it was.
    // ---------------------------------------------------------------------

    private void ScheduleServerSearch()
    {
        // Each keystroke cancels the previous debounce, so only the last query within the debounce
        // window reaches the server.
        _searchDebounce?.Cancel();
        _searchDebounce = null;
        var query = _query.Trim();
        // With an empty query, on the Skill tab (skills are matched locally) or without server
        // search support, nothing is sent and stale server rows are dropped so they cannot
        // reappear under a later query.
        if (query.Length == 0 || ShowsSkillTab || !Model.SupportsCapabilitySearch)
        {
            _searchPending = false;
            if (_searchRows.Count > 0)
            {
                _searchRows = new List<CapabilityRow>();
                _searchRowsQuery = string.Empty;
            }

            return;
        }

        // The results already in hand answer this exact query, so no new request is made; for
        // example, going from "ab" to "abc" and back to "ab" reuses the "ab" rows.
        if (string.Equals(_searchRowsQuery, query, StringComparison.Ordinal))
        {
            return;
        }

        var debounce = new CancellationTokenSource();
        _searchDebounce = debounce;
        _searchPending = true;
        // Not awaited; the debounce token alone decides whether this run reaches the server.
        RunServerSearchAsync(query, debounce.Token);
    }

    private async Task RunServerSearchAsync(string query, CancellationToken token)
    {
        try
        {
            // A newer keystroke cancels the token during the delay, which ends this run silently.
            await Task.Delay(ServerSearchDebounce, token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Covers a cancellation that lands just as the delay completes.
        if (token.IsCancellationRequested)
        {
            return;
        }

        // The result only says whether the request went out; the rows themselves arrive later in
        // OnPublicSearchResults.
        var fired = await Model.SearchPublicCatalogAsync(query);

        // The query was not sent or the client is too old for search. Fall back to the catalog
        // rows in hand — "没匹配" must never mean "没搜" — and the empty-match hint was
        // suppressed while a search was pending, so it has to come back.
        if (!fired)
        {
            _searchPending = false;
            Raise(nameof(ShowsNoMatch));
        }
    }

    private void OnPublicSearchResults(string query, IReadOnlyList<PublicCapabilityItem> items, int total)
    {
        // Compared with the trimmed current query, matching what ScheduleServerSearch sent.
        if (!string.Equals(query, _query.Trim(), StringComparison.Ordinal))
        {
            return; // an answer for a query already edited past — the current one has its own
        }

        _searchPending = false;

        // Rows already in hand are dropped, so concatenation never shows a capability twice.
        var installed = new HashSet<string>(_rows.Select(r => r.Key), StringComparer.Ordinal);
        var rows = items
            .Where(item => !installed.Contains(item.Key))
            .Select(item => new CapabilityRow(item, this))
            .ToList();
        // New rows join the logo index so a logo that loads later refreshes them too.
        lock (_rowsByLogo)
        {
            foreach (var row in rows)
            {
                if (row.LogoUrl is { } logo)
                {
                    if (!_rowsByLogo.TryGetValue(logo, out var waiting))
                    {
                        waiting = new List<CapabilityRow>();
                        _rowsByLogo[logo] = waiting;
                    }

                    waiting.Add(row);
                }
            }
        }

        _searchRows = rows;
        _searchRowsQuery = query;
        // Refilter appends these rows in BuildFlat only under the All chip.
        Refilter();
    }

    public BotTemplateCard? BotDetail
    {
        get => _botDetail;
        private set
        {
            // Import and delete availability depend on the selected card, so both commands
            // re-check can-execute on each change.
            if (Set(ref _botDetail, value))
            {
                ImportBotCommand.Refresh();
                DeleteBotCommand.Refresh();
                RaisePages();
            }
        }
    }

    public string BotQuery
    {
        get => _botQuery;
        set
        {
            // A pasted share link is not kept as a filter: a non-empty query is cleared and the
            // linked template is opened instead.
            if (DeepLink.TryExtractBotTemplateId(value, out var templateId))
            {
                if (_botQuery.Length > 0)
                {
                    _botQuery = string.Empty;
                    Raise(nameof(BotQuery));
                    Raise(nameof(HasBotQuery));
                    RefilterBots();
                }

                ShowBotTemplate(templateId);
                return;
            }

            if (Set(ref _botQuery, value ?? string.Empty))
            {
                Raise(nameof(HasBotQuery));
                RefilterBots();
            }
        }
    }

    /// <summary>
    /// Opens a template by id. A template already on the shelf opens at once; otherwise, when the
    /// model supports it, the id is remembered and fetched, and OnBotTemplateFetched opens it.
    /// Blank ids are ignored.
    /// </summary>
    public void ShowBotTemplate(string templateId)
    {
        templateId = templateId.Trim();
        if (templateId.Length == 0)
        {
            return;
        }

        Tab = MarketTab.Bot;
        var known = _templates.FirstOrDefault(t => string.Equals(t.Id, templateId, StringComparison.Ordinal));
        if (known != null)
        {
            _fetchingTemplateId = null;
            SetNotice(null);
            OpenBot(new BotTemplateCard(known, this));
            return;
        }

        if (!Model.SupportsBotTemplateGet)
        {
            SetNotice("这条模板不在你的市场目录里。当前服务端还不支持按链接打开模板。");
            return;
        }

        _fetchingTemplateId = templateId;
        SetNotice("正在读取这条模板…");
        Model.FetchBotTemplateAsync(templateId);
    }

    private void OnBotTemplateFetched(BotTemplate template)
    {
        // Only a fetch matching the remembered id opens the detail page, but every fetched
        // template is kept in _linkedTemplates and merged into the shelf.
        var requested = _fetchingTemplateId != null
            && string.Equals(template.Id, _fetchingTemplateId, StringComparison.Ordinal);
        _linkedTemplates[template.Id] = template;
        Templates = Model.BotTemplates;
        if (!requested)
        {
            return;
        }

        _fetchingTemplateId = null;
        SetNotice(null);
        // The shelf copy wins over the fetched one when both exist, so the card shows the same
        // object the list shows.
        var shown = _templates.FirstOrDefault(t => string.Equals(t.Id, template.Id, StringComparison.Ordinal)) ?? template;
        OpenBot(new BotTemplateCard(shown, this));
    }

    public bool HasBotQuery => _botQuery.Length > 0;

    /// <summary>
    /// Raised by RefilterBots after each refill of Bots.
    /// </summary>
    public bool ShowsNoBot => Bots.Count == 0;

    public string NoBotText
    {
        get
        {
            if (HasBotQuery)
            {
                return "没有模板匹配“" + _botQuery.Trim() + "”";
            }

            // With a filter active the text repeats the trimmed query; otherwise it tells apart an
            // empty category from an empty catalog.
            return _templates.Count != 0 ? "这一类还没有模板。" : "还没有精选 Bot。";
        }
    }

    /// <summary>
    /// A template reaches the shelf only when listed and either official or not team-visible; a
    /// listed, team-visible, non-official template is left off.
    /// </summary>
    internal static IReadOnlyList<BotTemplate> ShelfOf(IReadOnlyList<BotTemplate> catalog) =>
        catalog.Where(t => t.Listed && (t.IsOfficial || !t.IsTeamVisible)).ToList();

    public IReadOnlyList<BotTemplate> Templates
    {
        get => _templates;
        set
        {
            // Linked templates not already on the shelf (matched by id) are appended after it.
            // RebuildBots runs on every assignment, even when the content is unchanged.
            var shelf = ShelfOf(value);
            if (_linkedTemplates.Count > 0)
            {
                var merged = new List<BotTemplate>(shelf);
                foreach (var linked in _linkedTemplates.Values)
                {
                    if (merged.All(t => !string.Equals(t.Id, linked.Id, StringComparison.Ordinal)))
                    {
                        merged.Add(linked);
                    }
                }

                shelf = merged;
            }

            _templates = shelf;
            RebuildBots();
        }
    }

    public bool ChipsExpanded
    {
        get => _chipsExpanded;
        set => Set(ref _chipsExpanded, value);
    }

    /// <summary>
    /// Grouped sections show only with no query and the All chip; any query or other chip switches
    /// to the flat list.
    /// </summary>
    public bool ShowsSections => !HasQuery && _chip == AllChip;

    public bool ShowsFlat => !ShowsSections;

    /// <summary>
    /// Held back while the public catalog or a server search may still bring matches, so "no match"
    /// is not shown before anything was searched.
    /// </summary>
    public bool ShowsNoMatch => ShowsFlat && Flat.Count == 0 && !PublicPending && !ServerSearchPending;

    private bool ServerSearchPending => _searchPending && !ShowsSkillTab;

    public string NoMatchText => HasQuery
        ? $"没有{Noun}匹配“{_query.Trim()}”"
        : "这一类还没有" + Noun + "。";

    private string Noun => ShowsSkillTab ? "技能" : "插件";

    /// <summary>
    /// Loading counts only when the public catalog is supported, still loading, has nothing yet and
    /// has not failed. IsLoading and PublicLoading split this by whether any rows, such as local
    /// ones, are already available.
    /// </summary>
    private bool PublicPending =>
        Model.SupportsPublicCatalog && Model.IsPublicCatalogLoading && Model.PublicCatalog.Count == 0 && !_loadFailed;

    public bool IsLoading => PublicPending && _rows.Count == 0;

    public bool PublicLoading => PublicPending && _rows.Count > 0;

    public string SearchPlaceholder => PublicLoading ? "公共目录加载中，先只能搜精选" : "搜索" + Noun;

    /// <summary>
    /// The same split for failure: a full-page error when nothing is shown, a softer hint when
    /// other rows are still listed.
    /// </summary>
    public bool LoadFailed => _loadFailed && Model.PublicCatalog.Count == 0 && _rows.Count == 0;

    public bool PublicLoadFailed => _loadFailed && Model.PublicCatalog.Count == 0 && _rows.Count > 0;

    public bool PublicUnsupported => !Model.SupportsPublicCatalog && _rows.Count > 0;

    /// <summary>
    /// The rows belonging to the current tab; sections, chips and flat results all start from this
    /// set.
    /// </summary>
    private IEnumerable<CapabilityRow> Shelf => ShowsSkillTab
        ? _rows.Where(row => row.InSkillPanel)
        : _rows.Where(row => row.InMcpPanel);

    /// <summary>
    /// On the Skill tab counts installed skill-panel rows; otherwise counts installed rows that are
    /// neither local nor skills, the same filter InstalledRows uses.
    /// </summary>
    public int InstalledCount => ShowsSkillTab
        ? _rows.Count(row => row.Installed && row.InSkillPanel)
        : _rows.Count(row => row.Installed && !row.IsLocal && !row.IsSkill);

    public string InstalledSummary => InstalledCount != 0 ? $"已安装 {InstalledCount} 个" : "还没安装" + Noun;

    public string? Notice => _notice;

    public bool ShowsNotice => _notice != null;

    /// <summary>
    /// Shown only once public rows exist; the count excludes local rows on the current shelf.
    /// </summary>
    public string CatalogSummary => _rows.Any(row => row.IsPublic)
        ? $"{Shelf.Count(row => !row.IsLocal)} 个{Noun}"
        : string.Empty;

    /// <summary>
    /// Unsubscribes every handler the constructor attached and stops polling and any pending
    /// search, so the model no longer keeps this instance alive through its events.
    /// </summary>
    public void Detach()
    {
        StopAuthPolling();
        Model.CatalogChanged -= OnCatalogChanged;
        Model.PublicCatalogChanged -= OnPublicCatalogChanged;
        Model.PublicSearchResults -= OnPublicSearchResults;
        Model.CapabilityFailed -= OnCapabilityFailed;
        _searchDebounce?.Cancel();
        Model.BotTemplatesChanged -= OnBotTemplatesChanged;
        Model.BotImported -= OnBotImported;
        Model.BotFailed -= OnBotFailed;
        Model.BotFailedWithCode -= OnBotFailedWithCode;
        Model.BotTemplateDeleted -= OnBotTemplateDeleted;
        Model.BotRoutinesToggled -= OnBotRoutinesToggled;
        Model.BotPublished -= OnBotPublished;
        Model.BotTemplateFetched -= OnBotTemplateFetched;
        LogoCache.Shared.Loaded -= OnLogoLoaded;
    }

    public void ShowNotice(string? notice) => SetNotice(notice);

    /// <summary>
    /// Opens credential entry for a capability from elsewhere: switches to the MCP tab, finds the
    /// non-local row, and opens setup in reconfigure mode when it has inputs, or the detail page
    /// otherwise.
    /// </summary>
    public void ShowCredentialSetup(string key)
    {
        Tab = MarketTab.Mcp;
        var row = _rows.FirstOrDefault(r => r.Key == key && !r.IsLocal);
        if (row == null)
        {
            SetNotice("插件列表里没找到这一条，可能已经被移除了。");
            return;
        }

        if (row.Inputs.Count > 0)
        {
            OpenSetup(row, reconfigure: true);
            return;
        }

        Open(row);
    }

    public CapabilityRow? FindRow(string key) => _rows.FirstOrDefault(row => row.Key == key);

    /// <summary>
    /// A shelf skill opens on its readme tab and starts loading the readme without awaiting it.
    /// </summary>
    internal void Open(CapabilityRow row)
    {
        Detail = row;
        Page = MarketPage.Detail;
        if (row.IsShelfSkill)
        {
            _skillDetailTab = SkillReadmeTab;
            RaiseSkillDetail();
            LoadReadmeAsync(row);
        }
    }

    public SkillHubSort SkillSort
    {
        get => _skillSort;
        set
        {
            // Setting the current sort again does nothing, so the list is not rebuilt needlessly.
            if (_skillSort == value)
            {
                return;
            }

            _skillSort = value;
            RaiseSkillSort();
            RebuildSkillRows();
        }
    }

    public bool SkillFeaturedSelected => _skillSort == SkillHubSort.Featured;
    public bool SkillPopularSelected => _skillSort == SkillHubSort.Popular;
    public bool SkillNewestSelected => _skillSort == SkillHubSort.Newest;

    private void RaiseSkillSort()
    {
        Raise(nameof(SkillSort));
        Raise(nameof(SkillFeaturedSelected));
        Raise(nameof(SkillPopularSelected));
        Raise(nameof(SkillNewestSelected));
    }

    public SkillCategoryOption SelectedSkillCategory
    {
        get => _skillCategory;
        set
        {
            // Null is ignored and options are compared by Key, so a different instance with the
            // same key counts as no change.
            if (value is null || _skillCategory.Key == value.Key)
            {
                return;
            }

            _skillCategory = value;
            Raise(nameof(SelectedSkillCategory));
            RebuildSkillRows();
        }
    }

    public string SkillCountText => SkillRows.Count != 0 ? $"{SkillRows.Count} 个技能" : string.Empty;

    public bool ShowsSkillNoMatch => ShowsSkillHub && SkillRows.Count == 0 && !PublicPending;

    public string SkillNoMatchText => HasQuery
        ? "没有技能匹配“" + _query.Trim() + "”"
        : "这一类还没有技能。";

    public string SkillHubHomeUrl => "https://clawhub.ai/";

    public string SkillHubSearchUrl => SkillHub.SearchUrl(HasQuery ? _query : null);

    public string SkillHubSearchText => HasQuery
        ? "货架上没有，去 ClawHub 搜“" + _query.Trim() + "” ↗"
        : "货架上没有，去 ClawHub 找找 ↗";

    /// <summary>
    /// Fills SkillRows only on the Skill tab; on other tabs it is left empty but the dependent
    /// properties are still raised. Rows are first narrowed to the hub tab for the current sort,
    /// then to the category, where the "mcp" option also takes "mine" rows to match the single
    /// catch-all option in RebuildSkillCategories.
    /// </summary>
    private void RebuildSkillRows()
    {
        SkillRows.Clear();
        if (ShowsSkillTab)
        {
            IEnumerable<CapabilityRow> rows = SkillHub.InTab(_rows.Where(row => row.InSkillPanel), _skillSort, row => row.Hub);
            if (_skillCategory.Key != AllChip)
            {
                rows = rows.Where(row => row.ChipKey == _skillCategory.Key
                                         || (_skillCategory.Key == McpChip && row.ChipKey == MineChip));
            }

            if (HasQuery)
            {
                // A row whose Score returns null is dropped; matches are ordered by score, high
                // first, with ties broken by title.
                var query = _query.Trim();
                var scored = new List<(CapabilityRow Row, double Score)>();
                foreach (var row in rows)
                {
                    if (row.Score(query) is { } score)
                    {
                        scored.Add((row, score));
                    }
                }

                foreach (var item in scored
                             .OrderByDescending(item => item.Score)
                             .ThenBy(item => item.Row.Title, StringComparer.OrdinalIgnoreCase))
                {
                    SkillRows.Add(item.Row);
                }
            }
            else
            {
                // Without a query, the sort picked in the hub decides the order.
                foreach (var row in SkillHub.Order(rows, _skillSort, row => row.Hub))
                {
                    SkillRows.Add(row);
                }
            }
        }

        Raise(nameof(SkillCountText));
        Raise(nameof(ShowsSkillNoMatch));
        Raise(nameof(SkillNoMatchText));
        Raise(nameof(SkillHubSearchUrl));
        Raise(nameof(SkillHubSearchText));
    }

    /// <summary>
    /// Lists All, then each curated category present among skills, then one catch-all option when
    /// any skill has the "mcp" or "mine" key. The bound collection is updated in place by removing,
    /// inserting and moving rather than clearing.
    /// </summary>
    private void RebuildSkillCategories()
    {
        var options = new List<SkillCategoryOption> { SkillCategoryOption.All };
        var skills = _rows.Where(row => row.InSkillPanel).ToList();
        foreach (var (key, label) in CuratedCategories)
        {
            if (skills.Any(row => row.ChipKey == key))
            {
                options.Add(new SkillCategoryOption(key, label));
            }
        }

        if (skills.Any(row => row.ChipKey == McpChip || row.ChipKey == MineChip))
        {
            options.Add(new SkillCategoryOption(McpChip, "其他"));
        }

        for (var i = SkillCategories.Count - 1; i >= 0; i--)
        {
            if (!options.Contains(SkillCategories[i]))
            {
                SkillCategories.RemoveAt(i);
            }
        }

        for (var i = 0; i < options.Count; i++)
        {
            var at = SkillCategories.IndexOf(options[i]);
            if (at < 0)
            {
                SkillCategories.Insert(i, options[i]);
            }
            else if (at != i)
            {
                SkillCategories.Move(at, i);
            }
        }

        // Selection is re-pointed to the option in the collection with the same key, falling back
        // to All when that category has no skills left.
        _skillCategory = SkillCategories.FirstOrDefault(option => option.Key == _skillCategory.Key) ?? SkillCategoryOption.All;
        Raise(nameof(SelectedSkillCategory));
    }

    /// <summary>
    /// Lets the readme fetch be replaced; when null, FetchReadmeAsync does the download.
    /// </summary>
    internal Func<string, Task<string>>? ReadmeFetcher { get; set; }

    public string SkillDetailTab => _skillDetailTab;

    public bool ShowsSkillReadme => _skillDetailTab == SkillReadmeTab;

    public bool ShowsSkillFiles => _skillDetailTab == SkillFilesTab;

    /// <summary>
    /// Both values come from the readme cache under the selected row's key and are empty until that
    /// readme has loaded.
    /// </summary>
    public string SkillReadmeText =>
        _detail is { } row && _readmes.TryGetValue(row.Key, out var readme) ? readme.Markdown : string.Empty;

    public IReadOnlyList<SkillFile> SkillFiles =>
        _detail is { } row && _readmes.TryGetValue(row.Key, out var readme) ? readme.Files : Array.Empty<SkillFile>();

    public bool SkillReadmeLoading =>
        _detail is { } row && string.Equals(_readmeLoadingKey, row.Key, StringComparison.Ordinal);

    /// <summary>
    /// A failure is reported only when no load for the same row is in progress, so a retry hides
    /// the error while it runs.
    /// </summary>
    public bool SkillReadmeFailed =>
        _detail is { } row && string.Equals(_readmeFailedKey, row.Key, StringComparison.Ordinal) && !SkillReadmeLoading;

    public bool HasSkillReadme => SkillReadmeText.Length > 0;

    public string SkillFilesSummary => SkillFiles.Count != 0
        ? $"{SkillFiles.Count} 个文件 · 添加后会整套放进助手的 skills/ 目录"
        : string.Empty;

    internal void PickSkillDetailTab(string tab)
    {
        if (_skillDetailTab == tab)
        {
            return;
        }

        _skillDetailTab = tab;
        RaiseSkillDetail();
    }

    private void RaiseSkillDetail()
    {
        Raise(nameof(SkillDetailTab));
        Raise(nameof(ShowsSkillReadme));
        Raise(nameof(ShowsSkillFiles));
        Raise(nameof(SkillReadmeText));
        Raise(nameof(HasSkillReadme));
        Raise(nameof(SkillFiles));
        Raise(nameof(SkillFilesSummary));
        Raise(nameof(SkillReadmeLoading));
        Raise(nameof(SkillReadmeFailed));
    }

    /// <summary>
    /// Loads only when the selected row is a shelf skill; a readme already cached is not fetched
    /// again.
    /// </summary>
    public RelayCommand RetryReadmeCommand => new(() =>
    {
        if (_detail is { IsShelfSkill: true } row)
        {
            LoadReadmeAsync(row);
        }
    });

    private async Task LoadReadmeAsync(CapabilityRow row)
    {
        // A cached readme or a load already running for the same row ends here, so repeated opens
        // do not start duplicate downloads.
        if (_readmes.ContainsKey(row.Key) || string.Equals(_readmeLoadingKey, row.Key, StringComparison.Ordinal))
        {
            return;
        }

        var url = row.Hub?.ReadmeUrl;
        // No readme URL counts as a failure straight away, without a request.
        if (string.IsNullOrEmpty(url))
        {
            _readmeFailedKey = row.Key;
            RaiseSkillDetail();
            return;
        }

        _readmeLoadingKey = row.Key;
        _readmeFailedKey = null;
        RaiseSkillDetail();
        SkillReadme? readme;
        try
        {
            var fetch = ReadmeFetcher ?? FetchReadmeAsync;
            readme = SkillReadme.Parse(await fetch(url));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException
                                       or InvalidOperationException or JsonException)
        {
            readme = null;
        }

        // Another row may have started loading meanwhile and taken over _readmeLoadingKey; only
        // this row's own marker is cleared.
        if (string.Equals(_readmeLoadingKey, row.Key, StringComparison.Ordinal))
        {
            _readmeLoadingKey = null;
        }

        if (readme == null)
        {
            _readmeFailedKey = row.Key;
        }
        else
        {
            // Only successes are cached, so a retry after failure fetches again.
            _readmes[row.Key] = readme;
        }

        RaiseSkillDetail();
    }

    private static async Task<string> FetchReadmeAsync(string url)
    {
        // Anything but an absolute http or https URL is rejected with InvalidOperationException,
        // which LoadReadmeAsync treats as a failed load.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            throw new InvalidOperationException("readme_url 不是 http(s) 地址");
        }

        _readmeHttp ??= SystemProxy.CreateHttpClient(TimeSpan.FromSeconds(20));
        using var response = await _readmeHttp.GetAsync(uri);
        // A non-success status throws HttpRequestException, also caught by LoadReadmeAsync.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Used by a section's show-all action; the chip is picked only if it still exists after the
    /// last rebuild.
    /// </summary>
    internal void ShowAll(string chipKey)
    {
        var chip = Chips.FirstOrDefault(c => c.Key == chipKey);
        if (chip != null)
        {
            Pick(chip);
        }
    }

    internal Func<string, bool>? OpenBrowser { get; set; }

    /// <summary>
    /// One button, several actions chosen by row state: rows needing authorization open the
    /// browser; installed or requested rows are removed without confirmation; rows needing inputs
    /// open setup; anything else is installed and marked as awaiting authorization, so
    /// ReconcileAuth can open the browser when the center asks for it.
    /// </summary>
    internal async Task ActAsync(CapabilityRow row)
    {
        SetNotice(null);
        if (row.NeedsAuth)
        {
            OpenAuth(row);
            row.IsBusy = false;
            return;
        }

        if (row.Installed || row.Requested)
        {
            var removed = await Model.RemoveCapabilityAsync(row.Key);
            await AwaitReplyAsync(row, removed);
            return;
        }

        if (row.NeedsInputs)
        {
            row.IsBusy = false;
            OpenSetup(row, reconfigure: false);
            return;
        }

        _awaitingAuthKey = row.Key;
        var sent = await Model.InstallCapabilityAsync(row.Key, null, false);
        await AwaitReplyAsync(row, sent);
    }

    internal void OpenSetup(CapabilityRow row, bool reconfigure)
    {
        SetNotice(null);
        // Reopening setup from setup keeps the first return page; for example Detail, then setup,
        // then setup again still returns to Detail.
        _setupReturn = _page == MarketPage.Setup ? _setupReturn : _page;
        Setup = new CapabilitySetupForm(row, reconfigure, this);
        Page = MarketPage.Setup;
    }

    internal void CloseSetup()
    {
        Setup = null;
        Page = _setupReturn;
    }

    /// <summary>
    /// The setup page closes and a notice shows before the request goes out. Only a first install
    /// waits for authorization; a reconfigure does not set _awaitingAuthKey.
    /// </summary>
    internal async Task SubmitSetupAsync(CapabilityRow row, IReadOnlyDictionary<string, string> values, bool reconfigure)
    {
        row.IsBusy = true;
        CloseSetup();
        SetNotice(reconfigure
            ? "已提交「" + row.Title + "」的配置值，中心收下后这一行会更新。"
            : "正在添加「" + row.Title + "」，收下凭据后这一行会变成「✓ 已添加」。");
        if (!reconfigure)
        {
            _awaitingAuthKey = row.Key;
        }

        var sent = await Model.InstallCapabilityAsync(row.Key, values, false);
        await AwaitReplyAsync(row, sent);
    }

    internal async Task DeferSetupAsync(CapabilityRow row)
    {
        row.IsBusy = true;
        CloseSetup();
        SetNotice("已添加「" + row.Title + "」。凭据可以稍后在对话里的卡片上填，填完助手就能用。");
        // Installs with no values and the flag set, so credentials can be supplied later.
        var sent = await Model.InstallCapabilityAsync(row.Key, null, true);
        await AwaitReplyAsync(row, sent);
    }

    internal async Task RemoveAsync(CapabilityRow row)
    {
        SetNotice(null);
        // A removal cancels any automatic browser opening planned for this or another row.
        _awaitingAuthKey = null;
        var sent = await Model.RemoveCapabilityAsync(row.Key);
        await AwaitReplyAsync(row, sent);
    }

    /// <summary>
    /// Only one row is armed at a time; arming another row refreshes the previous one so its
    /// confirm button disappears.
    /// </summary>
    internal void ArmRemove(CapabilityRow row)
    {
        var previous = _removeArmedRow;
        _removeConfirm.Arm(row.Key);
        _removeArmedRow = row;
        if (previous != row)
        {
            previous?.RaiseRemoveConfirm();
        }

        row.RaiseRemoveConfirm();
    }

    internal async Task ConfirmRemoveAsync(CapabilityRow row)
    {
        // Confirm fails when the row is no longer the armed one, for example after navigation
        // disarmed it; the busy state is then cleared and nothing is removed.
        if (!_removeConfirm.Confirm(row.Key))
        {
            row.IsBusy = false;
            return;
        }

        _removeArmedRow = null;
        row.RaiseRemoveConfirm();
        await RemoveAsync(row);
    }

    internal void CancelRemove(CapabilityRow row)
    {
        if (_removeConfirm.IsArmed(row.Key))
        {
            DisarmRemove();
        }
    }

    internal bool IsRemoveArmed(string key) => _removeConfirm.IsArmed(key);

    private void DisarmRemove()
    {
        // Reset returns null when nothing was armed, in which case no row needs refreshing.
        if (_removeConfirm.Reset() == null)
        {
            return;
        }

        var armed = _removeArmedRow;
        _removeArmedRow = null;
        armed?.RaiseRemoveConfirm();
    }

    private void OpenAuth(CapabilityRow row)
    {
        // Only an absolute http or https authorization URL is opened; otherwise the row's own
        // reason, or a generic hint, is shown.
        if (row.AuthUrl is not { } url
            || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            SetNotice(row.AuthState?.Reason ?? "中心还没给出授权链接，稍后再点一次。");
            return;
        }

        // A missing OpenBrowser callback counts as failure, and the notice then shows the URL to
        // paste by hand. Polling starts either way.
        var opened = OpenBrowser?.Invoke(uri.ToString()) ?? false;
        _authNoticeShown = true;
        SetNotice(opened
            ? "已在浏览器打开「" + row.Title + "」的授权页：登录并点「允许」，完成后这里自动变成「✓ 已添加」。"
            : $"打不开浏览器，把这个地址贴进浏览器完成授权：{uri}");
        StartAuthPolling();
    }

    private void StartAuthPolling()
    {
        // Restarting resets the 10-minute window; the timer is only created when none is running.
        lock (_authPollGate)
        {
            _authPollSince = Environment.TickCount64;
            _authPoll ??= new Timer(_ => OnAuthPollTick(), null, AuthPollInterval, AuthPollInterval);
        }
    }

    private void StopAuthPolling()
    {
        lock (_authPollGate)
        {
            _authPoll?.Dispose();
            _authPoll = null;
        }
    }

    private void OnAuthPollTick()
    {
        // Expiry is checked under the lock, but the refresh runs outside it so the lock is not
        // held during the call. For example, polling started at tick 1,000,000 ms stops on the
        // first tick past 1,600,000 ms.
        lock (_authPollGate)
        {
            if (_authPoll == null)
            {
                return;
            }

            if (Environment.TickCount64 - _authPollSince > AuthPollMax.TotalMilliseconds)
            {
                _authPoll.Dispose();
                _authPoll = null;
                return;
            }
        }

        Model.RefreshCapabilitiesAsync();
    }

    /// <summary>
    /// Runs after each catalog change. Keys that needed authorization last time and no longer do
    /// are checked: an installed row with OK auth state supplies the success notice, and if several
    /// finish at once the last one's title is used. Current pending keys are then recorded for the
    /// next run.
    /// </summary>
    private void ReconcileAuth()
    {
        var pending = _rows.Where(row => row.NeedsAuth).ToList();
        string? connected = null;
        foreach (var key in _pendingAuthKeys.Where(pendingKey => pending.All(row => row.Key != pendingKey)).ToList())
        {
            _pendingAuthKeys.Remove(key);
            var finished = _rows.FirstOrDefault(r => r.Key == key && !r.IsLocal);
            if (finished is { Installed: true, AuthState.IsOk: true })
            {
                connected = finished.Title;
            }
        }

        foreach (var row in pending)
        {
            _pendingAuthKeys.Add(row.Key);
        }

        var awaiting = _awaitingAuthKey;
        if (awaiting != null)
        {
            var awaited = _rows.FirstOrDefault(r => r.Key == awaiting && !r.IsLocal);
            // The awaited install now asks for authorization with a URL, so the browser opens
            // without a second click; returning early skips the notice and polling logic, since
            // OpenAuth sets both.
            if (awaited is { NeedsAuth: true, AuthUrl: not null })
            {
                _awaitingAuthKey = null;
                OpenAuth(awaited);
                return;
            }

            // The install finished without needing authorization, so nothing is awaited any more.
            if (awaited is { Installed: true })
            {
                _awaitingAuthKey = null;
            }
        }

        if (connected != null)
        {
            _authNoticeShown = false;
            SetNotice("「" + connected + "」授权完成，这个账号名下的助手现在就能用。");
        }
        else if (!_authNoticeShown)
        {
            // Unless authorization instructions are showing, each reconcile clears the current
            // notice.
            SetNotice(null);
        }

        // With nothing left pending, polling stops and authorization instructions are removed;
        // while rows still wait and instructions are showing, polling is restarted and its window
        // reset.
        if (pending.Count == 0)
        {
            StopAuthPolling();
            if (_authNoticeShown)
            {
                _authNoticeShown = false;
                SetNotice(null);
            }
        }
        else if (_authNoticeShown)
        {
            StartAuthPolling();
        }
    }

    internal Task ReconfigureAsync(CapabilityRow row)
    {
        // Clears busy straight away because only the setup page opens here and nothing is sent.
        row.IsBusy = false;
        OpenSetup(row, reconfigure: true);
        return Task.CompletedTask;
    }

    private async Task AwaitReplyAsync(CapabilityRow row, bool sent)
    {
        // A request that never left means no reply will come, so the busy state and a notice are
        // set immediately.
        if (!sent)
        {
            row.IsBusy = false;
            SetNotice("还没连上中心，稍后再试。");
            return;
        }

        // If this row object is still busy after 15 seconds, no reply is assumed to have arrived
        // and the user is told to check later.
        await Task.Delay(TimeSpan.FromSeconds(15));
        if (row.IsBusy)
        {
            row.IsBusy = false;
            SetNotice("中心没有回应，稍后再看一眼是否已经添加。");
        }
    }

    /// <summary>
    /// Every loading or empty-state flag depends on _loadFailed, the model's catalog state and
    /// _rows, so they are raised together.
    /// </summary>
    private void RaiseLoadState()
    {
        Raise(nameof(IsLoading));
        Raise(nameof(PublicLoading));
        Raise(nameof(LoadFailed));
        Raise(nameof(PublicLoadFailed));
        Raise(nameof(SearchPlaceholder));
        Raise(nameof(ShowsNoMatch));
        Raise(nameof(ShowsSkillNoMatch));
    }

    private void OnCapabilityFailed(string op, string key, string message)
    {
        // Any failure ends the wait for automatic authorization.
        _awaitingAuthKey = null;
        // A catalog failure only flips the load-state flags. A search failure ends the pending
        // state so the no-match hint can show for the local matches. Any other failure shows the
        // message and rebuilds the rows from the model.
        if (op == "catalog")
        {
            _loadFailed = true;
            RaiseLoadState();
            return;
        }

        if (op == "search")
        {
            _searchPending = false;
            Raise(nameof(ShowsNoMatch));
            return;
        }

        SetNotice(message);
        Rebuild();
    }

    private void OnLogoLoaded(string url)
    {
        List<CapabilityRow>? waiting;
        // The lookup happens under the lock; rows are notified after it is released.
        lock (_rowsByLogo)
        {
            _rowsByLogo.TryGetValue(url, out waiting);
        }

        if (waiting != null)
        {
            foreach (var row in waiting)
            {
                row.LogoArrived();
            }
        }

        // Bot cards are matched by avatar URL here rather than through the logo index; the open
        // detail card is a separate object, so it is checked on its own.
        foreach (var card in Bots)
        {
            if (string.Equals(card.AvatarUrl, url, StringComparison.Ordinal))
            {
                card.AvatarArrived();
            }
        }

        if (_botDetail is { } detail && string.Equals(detail.AvatarUrl, url, StringComparison.Ordinal))
        {
            detail.AvatarArrived();
        }
    }

    private void SetNotice(string? notice)
    {
        // An unchanged notice raises nothing.
        if (_notice == notice)
        {
            return;
        }

        _notice = notice;
        Raise(nameof(Notice));
        Raise(nameof(ShowsNotice));
    }

    private void Rebuild()
    {
        // Rows are rebuilt from the model, and the logo index is rebuilt from both logo and avatar
        // URLs of every row.
        _rows = CapabilityRow.Build(Model, this);
        lock (_rowsByLogo)
        {
            _rowsByLogo.Clear();
            foreach (var row in _rows)
            {
                foreach (var url in new[] { row.LogoUrl, row.AvatarUrl })
                {
                    if (url == null)
                    {
                        continue;
                    }

                    if (!_rowsByLogo.TryGetValue(url, out var waiting))
                    {
                        waiting = new List<CapabilityRow>();
                        _rowsByLogo[url] = waiting;
                    }

                    waiting.Add(row);
                }
            }
        }

        RebuildSkillCategories();
        // The Skill tab offers a private-skills chip only when such rows exist; the other tabs
        // always offer featured and local. Curated categories and the catch-all chip follow only
        // when present on the shelf.
        var chips = new List<CategoryChip> { new(AllChip, "全部") };
        if (ShowsSkillTab)
        {
            if (Shelf.Any(row => row.ChipKey == MineChip))
            {
                chips.Add(new CategoryChip(MineChip, "私有技能"));
            }
        }
        else
        {
            chips.Add(new CategoryChip(FeaturedChip, "精选"));
            chips.Add(new CategoryChip(LocalChip, "本机"));
        }

        foreach (var (key, label) in CuratedCategories)
        {
            if (Shelf.Any(row => row.ChipKey == key))
            {
                chips.Add(new CategoryChip(key, label));
            }
        }

        if (Shelf.Any(row => row.ChipKey == McpChip))
        {
            chips.Add(new CategoryChip(McpChip, ShowsSkillTab ? "其他" : "MCP"));
        }

        // A chip that vanished, for example after a tab switch, falls back to All.
        if (chips.All(chip => chip.Key != _chip))
        {
            _chip = AllChip;
        }

        Chips.Clear();
        foreach (var chip in chips)
        {
            chip.IsSelected = chip.Key == _chip;
            // Chips are new objects on each rebuild, so the handler is attached to fresh
            // instances.
            chip.Picked += Pick;
            Chips.Add(chip);
        }

        if (_detail is { } detail)
        {
            // The open detail is re-pointed to the fresh row with the same key and locality, so it
            // shows the latest state. If the row is gone, the old object stays.
            var fresh = _rows.FirstOrDefault(r => r.Key == detail.Key && r.IsLocal == detail.IsLocal);
            if (fresh != null)
            {
                _detail = fresh;
                Raise(nameof(Detail));
            }
        }

        InstalledRows.Clear();
        // Same filter as InstalledCount on non-skill tabs.
        foreach (var installed in _rows.Where(r => r.Installed && !r.IsLocal && !r.IsSkill))
        {
            InstalledRows.Add(installed);
        }

        PrivateSkillRows.Clear();
        // Skills that are the user's own or installed.
        foreach (var skill in _rows.Where(r => r.IsSkill && (r.IsMine || r.Installed)))
        {
            PrivateSkillRows.Add(skill);
        }

        Raise(nameof(InstalledCount));
        Raise(nameof(InstalledSummary));
        Raise(nameof(CatalogSummary));
        Refilter();
    }

    private void RebuildBots()
    {
        var chips = new List<CategoryChip> { new(AllChip, "全部") };
        // The featured chip appears only when some template is featured. A category entry with key
        // "official" tests IsOfficial rather than the Category field.
        if (_templates.Any(t => t.Featured))
        {
            chips.Add(new CategoryChip(FeaturedChip, "精选"));
        }

        foreach (var (key, label) in BotTemplateCatalog.Categories)
        {
            var present = key == "official"
                ? _templates.Any(t => t.IsOfficial)
                : _templates.Any(t => string.Equals(t.Category, key, StringComparison.Ordinal));
            if (present)
            {
                chips.Add(new CategoryChip(key, label));
            }
        }

        if (chips.All(chip => chip.Key != _botChip))
        {
            _botChip = AllChip;
        }

        BotChips.Clear();
        foreach (var chip in chips)
        {
            chip.IsSelected = chip.Key == _botChip;
            chip.Picked += PickBot;
            BotChips.Add(chip);
        }

        // The open bot card is rebuilt from the current template, or dropped when the template
        // left the shelf; ShowsBotDetail then turns false.
        if (_botDetail is { } detail)
        {
            var template = _templates.FirstOrDefault(t => t.Id == detail.Id);
            _botDetail = template == null ? null : new BotTemplateCard(template, this);
            Raise(nameof(BotDetail));
        }

        RefilterBots();
    }

    private void PickBot(CategoryChip picked)
    {
        _botChip = picked.Key;
        foreach (var chip in BotChips)
        {
            chip.IsSelected = chip == picked;
        }

        RefilterBots();
    }

    private void RefilterBots()
    {
        Bots.Clear();
        // The "team" chip shows team-visible templates that are neither the user's own nor
        // official. Unknown keys filter by Category.
        IEnumerable<BotTemplate> shown = _botChip switch
        {
            AllChip => _templates,
            "official" => _templates.Where(t => t.IsOfficial),
            FeaturedChip => _templates.Where(t => t.Featured),
            MineChip => _templates.Where(t => t.Mine),
            "team" => _templates.Where(t => t.IsTeamVisible && !t.Mine && !t.IsOfficial),
            _ => _templates.Where(t => string.Equals(t.Category, _botChip, StringComparison.Ordinal)),
        };
        // The trimmed query matches name, publisher or summary, ignoring case.
        var query = _botQuery.Trim();
        if (query.Length > 0)
        {
            shown = shown.Where(t =>
                t.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || t.Publisher.Contains(query, StringComparison.OrdinalIgnoreCase)
                || t.Summary.Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        foreach (var template in shown)
        {
            Bots.Add(new BotTemplateCard(template, this));
        }

        Raise(nameof(ShowsNoBot));
        Raise(nameof(NoBotText));
    }

    internal void OpenBot(BotTemplateCard card)
    {
        BotDetail = card;
        Page = MarketPage.BotDetail;
    }

    private async Task ImportBotAsync()
    {
        if (_botDetail is { } card)
        {
            await ImportBotAsync(card);
        }
    }

    /// <summary>
    /// Only one import runs at a time. _importingBot is cleared by OnBotImported, OnBotFailed, a
    /// "template_changed" failure or a request that could not be sent.
    /// </summary>
    internal async Task ImportBotAsync(BotTemplateCard card)
    {
        if (_importingBot)
        {
            return;
        }

        if (!Model.SupportsBotTemplates)
        {
            SetNotice("「" + card.Name + "」还导不了：当前中心还没开通模板导入，请稍后再试。");
            return;
        }

        SetImportingBot(true, card.Id);
        SetNotice("正在照「" + card.Name + "」创建助手…");
        // The template version goes with the request; a "template_changed" failure from
        // OnBotFailedWithCode then makes the user review the template again.
        var sent = await Model.ImportBotTemplateAsync(card.Template.Id, card.Template.Version, card.SelectedMemoryItems);
        if (!sent)
        {
            SetImportingBot(false);
            SetNotice("没连上中心，稍后再试。");
        }
    }

    public string ImportBotText => _importingBot ? "正在导入…" : "导入 Bot";

    internal string? ImportingTemplateId { get; private set; }

    /// <summary>
    /// Each card decides from ImportingTemplateId whether it is the one importing, so every card
    /// and the detail card are notified.
    /// </summary>
    private void SetImportingBot(bool importing, string? templateId = null)
    {
        _importingBot = importing;
        ImportingTemplateId = importing ? templateId : null;
        Raise(nameof(ImportBotText));
        foreach (var card in Bots)
        {
            card.ImportStateChanged();
        }

        _botDetail?.ImportStateChanged();
    }

    private void OnBotTemplatesChanged()
    {
        Templates = Model.BotTemplates;
    }

    private void OnBotImported(BotImportResult result)
    {
        SetImportingBot(false);
        SetNotice(ImportSummary(result));
        var scheduled = result.Routines.Count(r => r.Ok);
        // The routines prompt appears only when routines were created paused, at least one
        // succeeded, the center supports sharing and an agent id came back.
        if (result.RoutinesPaused && scheduled > 0 && CanShareBot && !string.IsNullOrEmpty(result.AgentId))
        {
            _pendingRoutinesAgentId = result.AgentId;
            _pendingRoutinesAgentName = result.AgentName;
            _pendingRoutinesCount = scheduled;
            _enablingRoutines = false;
            RaiseRoutinesPrompt();
        }
    }

    private void RaiseRoutinesPrompt()
    {
        Raise(nameof(ShowsRoutinesPrompt));
        Raise(nameof(RoutinesPromptText));
        Raise(nameof(EnableRoutinesText));
        EnableRoutinesCommand.Refresh();
    }

    private async Task EnableRoutinesAsync()
    {
        var agentId = _pendingRoutinesAgentId;
        // Guards against a second tap while the first enable request is running.
        if (agentId == null || _enablingRoutines)
        {
            return;
        }

        _enablingRoutines = true;
        RaiseRoutinesPrompt();
        var sent = await Model.SetBotRoutinesEnabledAsync(agentId, true, null);
        // Success is handled in OnBotRoutinesToggled; only an unsent request is undone here.
        if (!sent)
        {
            _enablingRoutines = false;
            RaiseRoutinesPrompt();
            SetNotice("没连上中心，稍后再试。");
        }
    }

    private void OnBotRoutinesToggled(BotRoutinesResult result)
    {
        // Replies for other agents are ignored; agent ids are compared ignoring case.
        if (!string.Equals(result.AgentId, _pendingRoutinesAgentId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _enablingRoutines = false;
        var enabled = result.Routines.Count(r => r.Ok);
        var failed = result.Routines.Where(r => !r.Ok).Select(r => r.Name).ToList();
        // The id is cleared, which hides the prompt, but the name is kept for the notice built
        // below.
        _pendingRoutinesAgentId = null;
        RaiseRoutinesPrompt();
        var notice = enabled > 0
            ? $"已开启「{_pendingRoutinesAgentName}」的 {enabled} 条例行任务。"
            : "「" + _pendingRoutinesAgentName + "」没有可开启的例行任务。";
        if (failed.Count > 0)
        {
            notice += " 没开起来：" + string.Join("、", failed) + "。";
        }

        SetNotice(notice);
    }

    private async Task DeleteBotAsync()
    {
        var card = _botDetail;
        if (card == null || !card.CanDelete || _deletingBot)
        {
            return;
        }

        _deletingBot = true;
        Raise(nameof(DeleteBotText));
        DeleteBotCommand.Refresh();
        // Success arrives through OnBotTemplateDeleted and failure through OnBotFailedWithCode;
        // only an unsent request is undone here.
        var sent = await Model.DeleteBotTemplateAsync(card.Id);
        if (!sent)
        {
            _deletingBot = false;
            Raise(nameof(DeleteBotText));
            DeleteBotCommand.Refresh();
            SetNotice("没连上中心，稍后再试。");
        }
    }

    private void OnBotTemplateDeleted(string templateId)
    {
        // Any deletion reply ends the deleting state; the detail page closes only when it shows
        // the deleted template.
        _deletingBot = false;
        Raise(nameof(DeleteBotText));
        DeleteBotCommand.Refresh();
        if (_botDetail is { } card && string.Equals(card.Id, templateId, StringComparison.Ordinal))
        {
            BotDetail = null;
            Page = MarketPage.Market;
        }

        SetNotice("已删除模板，分享链接已失效。");
        Model.RefreshBotTemplatesAsync();
    }

    private void OnBotPublished(BotPublishResult result)
    {
        Model.RefreshBotTemplatesAsync();
    }

    private void CopyShareLink()
    {
        // No share URL means there is nothing to copy and no notice is shown.
        var url = _botDetail?.ShareUrl;
        if (string.IsNullOrEmpty(url))
        {
            return;
        }

        // When copying fails, the notice shows the link so it can be copied by hand.
        SetNotice(CopyTextRequested?.Invoke(url) ?? false
            ? "链接已复制。拿到链接的人在客户端市场里粘贴就能导入。"
            : "复制不了，链接是 " + url);
    }

    private void OnBotFailedWithCode(string op, string code, string message)
    {
        switch (op)
        {
            // Only "template_changed" is handled for imports here; other import failures are left
            // to OnBotFailed.
            case "import":
                if (code != "template_changed")
                {
                    return;
                }

                SetImportingBot(false);
                SetNotice("这条模板刚更新过，已刷新，请重看一遍再导入。");
                Model.RefreshBotTemplatesAsync();
                return;
            case "delete":
                _deletingBot = false;
                Raise(nameof(DeleteBotText));
                DeleteBotCommand.Refresh();
                SetNotice(message);
                return;
            // Ends a by-link fetch; "template_not_found" gets a fixed explanation, other codes
            // show the center's message.
            case "get":
                _fetchingTemplateId = null;
                SetNotice(code == "template_not_found"
                    ? "这条模板不存在、已被删除，或者只对发布者所在的团队可见。"
                    : message);
                return;
            case "routines":
                _enablingRoutines = false;
                RaiseRoutinesPrompt();
                SetNotice(message);
                return;
        }
    }

    /// <summary>
    /// Joins one sentence per outcome. For example, three routines with two OK while paused gives
    /// the import line, "2 routines created, not yet enabled", and the failed routine's name;
    /// missing skills, integrations and errors follow when present.
    /// </summary>
    internal static string ImportSummary(BotImportResult result)
    {
        var parts = new List<string> { $"已导入「{result.TemplateName}」：新助手「{result.AgentName}」已在你的列表里。" };
        var scheduled = result.Routines.Count(r => r.Ok);
        if (scheduled > 0)
        {
            parts.Add(result.RoutinesPaused ? $"例行任务已建 {scheduled} 条，暂未开启。" : $"例行任务已排 {scheduled} 条。");
        }

        var failed = result.Routines.Where(r => !r.Ok).Select(r => r.Name).ToList();
        if (failed.Count > 0)
        {
            parts.Add("例行任务没排上：" + string.Join("、", failed) + "。");
        }

        if (result.SkillsMissing.Count > 0)
        {
            parts.Add("这台主机上还没有技能：" + string.Join("、", result.SkillsMissing) + "。");
        }

        if (result.Integrations.Count > 0)
        {
            parts.Add("还差集成：" + string.Join("、", result.Integrations) + "，到 MCP 板块添加后就齐了。");
        }

        if (result.Errors.Count > 0)
        {
            parts.Add(string.Join(" ", result.Errors));
        }

        return string.Join(" ", parts);
    }

    private void OnBotFailed(string op, string message)
    {
        // Only failures while an import is running are shown here.
        if (op != "import" || !_importingBot)
        {
            return;
        }

        SetImportingBot(false);
        SetNotice(message);
    }

    /// <summary>
    /// Picking a chip only changes the filter; the chip list itself is not rebuilt.
    /// </summary>
    private void Pick(CategoryChip picked)
    {
        _chip = picked.Key;
        foreach (var chip in Chips)
        {
            chip.IsSelected = chip == picked;
        }

        Refilter();
    }

    /// <summary>
    /// Sections and the flat list are both cleared so the hidden view holds no stale rows; skill
    /// rows and load flags are recomputed on each call as well.
    /// </summary>
    private void Refilter()
    {
        Sections.Clear();
        Flat.Clear();
        if (ShowsSections)
        {
            BuildSections();
        }
        else
        {
            BuildFlat();
        }

        RebuildSkillRows();
        Raise(nameof(ShowsSections));
        Raise(nameof(ShowsFlat));
        Raise(nameof(NoMatchText));
        Raise(nameof(PublicUnsupported));
        RaiseLoadState();
    }

    /// <summary>
    /// Local and featured sections keep shelf order; category sections and the catch-all section
    /// are sorted by title, ignoring case.
    /// </summary>
    private void BuildSections()
    {
        if (ShowsSkillTab)
        {
            AddSection("私有技能", MineChip, Shelf.Where(row => row.ChipKey == MineChip));
        }
        else
        {
            AddSection("本机", LocalChip, Shelf.Where(row => row.IsLocal));
            AddSection("精选", FeaturedChip, Shelf.Where(row => row.IsCurated));
        }

        foreach (var (key, label) in CuratedCategories)
        {
            AddSection(label, key, Shelf
                .Where(row => row.ChipKey == key)
                .OrderBy(row => row.Title, StringComparer.OrdinalIgnoreCase));
        }

        AddSection(ShowsSkillTab ? "其他" : "MCP", McpChip, Shelf
            .Where(row => row.ChipKey == McpChip)
            .OrderBy(row => row.Title, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Empty sections are skipped. For example, 9 rows give a count of 9, the first 6 rows and a
    /// show-all action that picks the section's chip; with 6 rows or fewer there is no action.
    /// </summary>
    private void AddSection(string title, string chipKey, IEnumerable<CapabilityRow> rows)
    {
        var list = rows.ToList();
        if (list.Count == 0)
        {
            return;
        }

        Sections.Add(new MarketSection(
            title,
            list.Count,
            list.Take(SectionLimit).ToList(),
            list.Count > SectionLimit ? () => ShowAll(chipKey) : null));
    }

    private void BuildFlat()
    {
        // The featured chip also includes local rows, while the local chip shows only local ones.
        IEnumerable<CapabilityRow> rows = _chip switch
        {
            AllChip => Shelf,
            FeaturedChip => Shelf.Where(row => row.IsCurated || row.IsLocal),
            LocalChip => Shelf.Where(row => row.IsLocal),
            _ => Shelf.Where(row => row.ChipKey == _chip),
        };

        if (HasQuery)
        {
            var query = _query.Trim();
            var scored = new List<(CapabilityRow Row, double Score)>();
            foreach (var row in rows)
            {
                if (row.Score(query) is { } score)
                {
                    scored.Add((row, score));
                }
            }

            foreach (var item in scored
                         .OrderByDescending(item => item.Score)
                         .ThenBy(item => item.Row.Title, StringComparer.OrdinalIgnoreCase))
            {
                Flat.Add(item.Row);
            }

            // Server results are appended only under the All chip and only while they answer the
            // current trimmed query; rows already listed by the local match are skipped.
            if (_chip == AllChip && _searchRows.Count > 0
                && string.Equals(_searchRowsQuery, query, StringComparison.Ordinal))
            {
                var shown = new HashSet<string>(Flat.Select(row => row.Key), StringComparer.Ordinal);
                foreach (var row in _searchRows)
                {
                    if (shown.Add(row.Key))
                    {
                        Flat.Add(row);
                    }
                }
            }

            return;
        }

        // Featured, local and private chips keep shelf order; every other chip sorts by title,
        // ignoring case.
        var keepsOrder = _chip is FeaturedChip or LocalChip or MineChip;
        var ordered = keepsOrder ? rows : rows.OrderBy(row => row.Title, StringComparer.OrdinalIgnoreCase);
        foreach (var row in ordered)
        {
            Flat.Add(row);
        }
    }
}
