using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using EllaRa.App.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EllaRa.App.ViewModels;
using EllaRa.Core.App;
using WpfButton = System.Windows.Controls.Button;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace EllaRa.App.Views;

/// <summary>The market's category filter chip.</summary>
public sealed class CategoryChip : Observable
{
    private bool _isSelected;

    public CategoryChip(string key, string name)
    {
        Key = key;
        Name = name;
        // The chip passes itself to Picked and leaves IsSelected alone. Whoever handles Picked
        // sets the selection.
        PickCommand = new RelayCommand(() => Picked?.Invoke(this));
    }

    public event Action<CategoryChip>? Picked;

    public string Key { get; }
    public string Name { get; }
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
    public RelayCommand PickCommand { get; }
}

/// <summary>
/// One rail group on the Discover tab — a header with a "查看全部" button. The button only works when a
/// showAll action is supplied; otherwise it stays disabled.
/// </summary>
public sealed class MarketSection
{
    public MarketSection(string title, int total, IReadOnlyList<CapabilityRow> rows, Action? showAll)
    {
        Title = title;
        Total = total;
        Rows = rows;
        // HasMore comes from whether showAll was given, not from Total. A section with many rows
        // but no action shows no button.
        HasMore = showAll is not null;
        ShowAllCommand = new RelayCommand(() => showAll?.Invoke(), () => showAll is not null);
    }

    public string Title { get; }
    public int Total { get; }
    public IReadOnlyList<CapabilityRow> Rows { get; }
    public bool HasMore { get; }
    public string ShowAllLabel => $"查看全部 {Total} 个";
    public RelayCommand ShowAllCommand { get; }
}

/// <summary>
/// One bot template card in the market gallery — who it is, what it says, what memory it starts with,
/// what skills/routines/integrations it leans on.
/// </summary>
public sealed class BotTemplateCard : Observable
{
    /// <summary>What a section shows when its source left it blank — a real line, not an empty gap.</summary>
    private const string Blank = "模板没写这一栏。";

    // Kept so the card can tell whether it is the template currently being imported.
    private readonly CapabilityMarketViewModel _market;

    public BotTemplateCard(BotTemplate template, CapabilityMarketViewModel market)
    {
        _market = market;
        Template = template;
        OpenCommand = new RelayCommand(() => market.OpenBot(this));
        // The guard looks at the market, not this card, so one import in progress disables import
        // on every card. It is only re-checked when ImportStateChanged calls Refresh.
        ImportCommand = new AsyncCommand(() => market.ImportBotAsync(this), () => market.ImportingTemplateId is null);
        Routines = template.Routines.Select(r => new BotRoutineRow(r)).ToList();
        MemoryRows = template.MemoryItems.Select(m => new BotMemoryRow(m)).ToList();
        // The colour is keyed on Id rather than Name, so renaming a template keeps its tint.
        Tint = (Brush)new AgentColorConverter().Convert(template.Id, typeof(Brush), null!, System.Globalization.CultureInfo.InvariantCulture);
    }

    public BotTemplate Template { get; }
    public string Id => Template.Id;
    public string Name => Template.Name;
    public string Byline => Template.Byline;
    public string Summary => Template.Summary;

    public string CategoryLabel => BotTemplateCatalog.CategoryLabel(Template.Category);

    /// <summary>
    /// This takes the first UTF-16 char of Name and falls back to "?" when Name is empty.
    /// </summary>
    public string Initial => Name.Length > 0 ? Name[..1] : "?";

    public string? AvatarUrl => Template.AvatarUrl;

    /// <summary>The AvatarUrl as an ImageSource — null when the template has none, so the avatar Image
    /// draws nothing and its Tint ellipse + initial shows through instead.</summary>
    public ImageSource? Avatar => AvatarUrl is null ? null : LogoCache.Shared.Resolve(AvatarUrl);

    /// <summary>A template with no image (or one whose bytes haven't landed yet) keeps the Tint + initial —
    /// never a broken-image box.</summary>
    public bool HasAvatar => Avatar is not null;
    public bool ShowsInitial => !HasAvatar;

    /// <summary>The deterministic seed for this template's avatar gradient and initial.</summary>
    public Brush Tint { get; }

    /// <summary>LogoCache's download finished — every avatar bound to this card re-reads Avatar and picks
    /// which branch to show.</summary>
    public void AvatarArrived()
    {
        // All three are raised because each is derived from Resolve. Raising only Avatar would
        // leave the initial and the image both showing, or neither.
        Raise(nameof(Avatar));
        Raise(nameof(HasAvatar));
        Raise(nameof(ShowsInitial));
    }

    /// <summary>快速导入 — imports this template through the market
    /// (<see cref="CapabilityMarketViewModel.ImportBotAsync"/>).</summary>
    public AsyncCommand ImportCommand { get; }

    /// <summary>This card is the one currently importing — only that card shows the busy text.</summary>
    public bool IsImporting => string.Equals(_market.ImportingTemplateId, Id, StringComparison.Ordinal);
    public string ImportText => IsImporting ? "正在导入…" : "导入";

    /// <summary>Re-raises the import state and re-evaluates the import command.</summary>
    public void ImportStateChanged()
    {
        Raise(nameof(IsImporting));
        Raise(nameof(ImportText));
        ImportCommand.Refresh();
    }

    /// <summary>The template's instructions, or Blank when it has none.</summary>
    public string Instructions => Template.Instructions.Trim().Length > 0 ? Template.Instructions : Blank;

    /// <summary>The bot's own working memory as one string, or Blank when it has none.</summary>
    public string Memory => Template.Memory.Trim().Length > 0 ? Template.Memory : Blank;

    public IReadOnlyList<string> Skills => Template.Skills;
    public bool HasSkills => Skills.Count > 0;
    public IReadOnlyList<BotRoutineRow> Routines { get; }
    public bool HasRoutines => Routines.Count > 0;
    public IReadOnlyList<string> Integrations => Template.Integrations;
    public bool HasIntegrations => Integrations.Count > 0;

    /// <summary>Open this template's detail page.</summary>
    public RelayCommand OpenCommand { get; }

    /// <summary>"适用范围: …" as the template labels it. Empty when the template carries no task tags;
    /// HasScope gates the row so nothing renders as a bare header.</summary>
    public string ScopeLabel => Template.ScopeLabel;
    public bool HasScope => ScopeLabel.Length > 0;

    /// <summary>True when the signed-in user created this template.</summary>
    public bool IsMine => Template.Mine;

    /// <summary>Only your own templates that aren't official can be deleted.</summary>
    public bool CanDelete => Template.Mine && !Template.IsOfficial;

    /// <summary>This bot's own public page. Empty (HasShareUrl false) when the template has none.</summary>
    public string ShareUrl => Template.ShareUrl;
    /// <summary>
    /// Both null and "" count as no share URL, while ShareUrl itself passes the value through
    /// unchanged.
    /// </summary>
    public bool HasShareUrl => !string.IsNullOrEmpty(Template.ShareUrl);

    /// <summary>"第 N 版" — empty and hidden where the template carries no version.</summary>
    public string VersionLabel => Template.Version > 0 ? $"第 {Template.Version} 版" : string.Empty;
    public bool HasVersion => Template.Version > 0;

    // ---- 勾选记忆导入 — per-item checkboxes only where the template's memory has separate items;
    //      otherwise its plain Memory text is shown. Every item starts checked.

    /// <summary>The template's memory as one selectable row per item — empty (and ShowsMemoryText)
    /// when there are no separate items.</summary>
    public IReadOnlyList<BotMemoryRow> MemoryRows { get; }

    public bool HasMemoryItems => MemoryRows.Count > 0;
    public bool ShowsMemoryText => MemoryRows.Count == 0;

    /// <summary>What's actually checked right now — null when the import is whole (every item checked, or
    /// there are no per-item rows).</summary>
    public IReadOnlyList<string>? SelectedMemoryItems
    {
        get
        {
            // Null and an empty list mean different things. Null is a whole import, while
            // unchecking every row yields an empty list, meaning no memory items at all. Callers
            // must not treat the two alike.
            if (MemoryRows.Count == 0 || MemoryRows.All(r => r.IsChecked)) return null;
            return MemoryRows.Where(r => r.IsChecked).Select(r => r.Text).ToList();
        }
    }
}

/// <summary>One selectable line of a template's memory — see BotTemplateCard.MemoryRows.</summary>
public sealed class BotMemoryRow : Observable
{
    private string _text;
    private bool _isChecked;

    public BotMemoryRow(string text)
    {
        _text = text;
        // Because rows start checked, SelectedMemoryItems starts as null, a whole import, until
        // the user unchecks something.
        _isChecked = true; // checked by default — "默认勾选"
    }

    public string Text => _text;

    public bool IsChecked { get => _isChecked; set => Set(ref _isChecked, value); }
}

/// <summary>One of a template's routines, for its detail-page rows.</summary>
public sealed class BotRoutineRow
{
    private BotRoutine _routine;

    public BotRoutineRow(BotRoutine routine)
    {
        _routine = routine;
    }

    public string Name => _routine.Name;
    public string Cron => _routine.Cron;
    public string Description => _routine.Description;
    /// <summary>
    /// A whitespace-only description counts as none.
    /// </summary>
    public bool HasDescription => _routine.Description.Trim().Length > 0;
}
