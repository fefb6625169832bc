/*
 * Builds the setup panel for one capability row and records what the user enters. The constructor
 * makes one CapabilitySetupField per row input, marks each as already saved when its name is in
 * row.InputsSet, and has each field call SubmitCommand.Refresh when its value changes, so
 * CanSubmit is checked again as the user types. SubmitAsync checks the fields, collects the
 * trimmed non-empty values and passes them to the market view model. DeferAsync passes only the
 * row. Both set _isBusy, which nothing here clears, so each command can run at most once per form.
 * Guide and copy links are limited to http/https, duplicates are dropped, and they are opened
 * through the market's OpenBrowser callback.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EllaRa.App.ViewModels;
using EllaRa.Core.Protocol;

namespace EllaRa.App.Views;

/// <summary>「补配置」面板：把字段摊平，并记住用户已经填了什么。</summary>
public sealed class CapabilitySetupForm : Observable
{
    /// <summary>
    /// Receives submit and defer calls, and supplies the OpenBrowser callback used by both link
    /// buttons.
    /// </summary>
    private readonly CapabilityMarketViewModel _market;
    private readonly List<CapabilitySetupField> _fields;
    private string? _problem;
    /// <summary>
    /// Set by SubmitAsync and DeferAsync before they await; it disables both commands for the rest
    /// of this form's life.
    /// </summary>
    private bool _isBusy;

    /// <param name="reconfigure">
    /// 改已经添加了的能力的值。按钮改写成「保存值」。
    /// </param>
    public CapabilitySetupForm(CapabilityRow row, bool reconfigure, CapabilityMarketViewModel market)
    {
        _market = market;
        Row = row;
        IsReconfigure = reconfigure;

        // 不从 Key 判，看 Title。
        var dingTalk = row.Title.StartsWith("钉钉", StringComparison.Ordinal);
        SubmitCommand = new AsyncCommand(SubmitAsync, CanSubmit);
        // Ordinal set, so a field counts as already saved only on an exact, case-sensitive name
        // match.
        var set = new HashSet<string>(row.InputsSet, StringComparer.Ordinal);
        _fields = row.Inputs.Select(input => new CapabilitySetupField(
            input,
            alreadySet: set.Contains(input.Name),
            suppressDescription: dingTalk,
            onValueChanged: () => SubmitCommand.Refresh())).ToList();

        // 改值时不标圆点：输入栏没有底子，填了字就是要替换成新值。
        var any = _fields.Any(field => field.AlreadySet);
        // Reconfigure always gets the replacement notice. The prefixed flavour gets no lead.
        // Otherwise the dot hint shows only if at least one field is saved. An empty Lead makes
        // HasLead false.
        Lead = reconfigure
            ? $"保存会替换「{row.Title}」的配置值并应用到这个账号名下的助手。当前值不会显示；留空的字段将保留上次的值。"
            : dingTalk ? "" : any ? "圆点表示该值已保存。" : "";
        SubmitLabel = reconfigure ? "保存值" : "添加";

        DeferCommand = new AsyncCommand(DeferAsync, () => !_isBusy && !reconfigure);

        // CopyUrl 取第一个能交给浏览器打开的栏位地址。
        CopyUrl = _fields.Select(field => WebUrl(field.HelpUrl)).FirstOrDefault(url => url is not null);

        // 两个栏位共用一个网站时（网易邮箱的 IMAP/SMTP 都在 qiye.163.com）只开一次。
        GuideUrl = WebUrl(row.DocUrl);
        // Both links come from WebUrl in normalized form, so equal strings mean the same page. For
        // the netease-mail key, a doc link to the root of either listed host also counts as a
        // duplicate.
        if (GuideUrl == CopyUrl
            || (row.Key == "netease-mail"
                && GuideUrl is { } guide
                && new Uri(guide).Host is "qiye.163.com" or "mail.qiye.163.com"
                && new Uri(guide).AbsolutePath == "/"))
        {
            GuideUrl = null;
        }
        GuideLabel = dingTalk ? "操作指引" : "看说明";
        OpenGuideCommand = new RelayCommand(OpenGuide, () => GuideUrl is not null);
        IsDingTalk = dingTalk;
        CopyLabel = dingTalk ? "打开钉钉" : row.Key == "netease-mail" ? "去网易企业邮箱获取授权码" : "打开配置页面";
        OpenCopyCommand = new RelayCommand(OpenCopy, () => CopyUrl is not null);

        // With no fields, the third step names the fallback phrase.
        var helpName = _fields.FirstOrDefault()?.Title ?? "下面的框";
        StepOne = dingTalk ? $"打开钉钉 MCP 广场，找到「{row.Title}」" : $"打开「{row.Title}」的配置页";
        StepTwo = dingTalk ? "点「获取 MCP Server 配置」，复制里面那一行地址" : "复制页面上给你的值";
        StepThree = $"粘贴到下面的「{helpName}」，点「添加」";
    }

    public CapabilityRow Row { get; }
    /// <summary>这一步的标题取自这一行。</summary>
    public string Title => Row.Title;
    public bool IsReconfigure { get; }
    public string Lead { get; }
    public bool HasLead => Lead.Length > 0;
    public IReadOnlyList<CapabilitySetupField> Fields => _fields;
    public string SubmitLabel { get; }
    /// <summary>
    /// 改值这一步没有「稍后再说」。
    /// </summary>
    public bool ShowsDefer => !IsReconfigure;
    /// <summary>
    /// 教程页。
    /// </summary>
    public string? GuideUrl { get; }
    public bool HasGuide => GuideUrl is not null;
    /// <summary>教程和配置页经常是同一个地址——只露一个按钮。</summary>
    public string GuideLabel { get; }
    public ICommand OpenGuideCommand { get; }

    /// <summary>取值的页——小白在这拿到要粘进下面的那串东西。</summary>
    public string? CopyUrl { get; }
    public bool HasCopy => CopyUrl is not null;
    public string CopyLabel { get; }
    public ICommand OpenCopyCommand { get; }
    /// <summary>
    /// True when at least one of the two link buttons has a target.
    /// </summary>
    public bool HasActions => HasCopy || HasGuide;
    public string StepOne { get; }
    public string StepTwo { get; }
    public string StepThree { get; }
    public bool IsDingTalk { get; }
    /// <summary>钉钉条目照着做的那几步。没有地址可跳就没有步骤。</summary>
    public bool ShowsSteps => IsDingTalk && HasCopy;
    /// <summary>没有步骤时，按钮作为普通按钮显示。</summary>
    public bool ShowsPlainActions => !ShowsSteps && HasActions;

    /// <summary>面板自己说清楚为什么还不能下一步。</summary>
    public string? Problem
    {
        get => _problem;
        private set
        {
            // HasProblem is raised only when Set reports that Problem actually changed.
            if (Set(ref _problem, value))
            {
                Raise(nameof(HasProblem));
            }
        }
    }

    public bool HasProblem => _problem is not null;

    public AsyncCommand SubmitCommand { get; }
    public AsyncCommand DeferCommand { get; }

    /// <summary>
    /// In add mode, every required field must be already saved or hold non-blank text. For example,
    /// a required, unsaved, empty field keeps the button disabled. Reconfigure mode skips this
    /// check.
    /// </summary>
    private bool CanSubmit() => !_isBusy
        // 改值时已存的栏位可以不重新输入——输入框本来就不显示已保存的值。
        && (IsReconfigure || _fields.All(field => !field.IsRequired || field.AlreadySet || field.IsFilled));

    private async Task SubmitAsync()
    {
        // Only non-blank trimmed values are added, so blank fields are left out of the submission
        // entirely.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var missing = false;
        foreach (var field in Fields)
        {
            var trimmed = field.Value.Trim();
            if (trimmed.Length > 0)
            {
                values[field.Name] = trimmed;
                field.Error = null;
            }
            else if (field.IsRequired && !field.AlreadySet)
            {
                field.Error = $"{field.Title} 为必填项";
                missing = true;
            }
            else
            {
                field.Error = null;
            }
        }
        if (missing)
        {
            Problem = "请填写必填项以继续";
            return;
        }
        // Reached when every field is blank and none is a required unsaved field. This happens in
        // reconfigure mode, or in add mode when all inputs are optional.
        if (values.Count == 0)
        {
            Problem = "一栏都没填。想保留原样就点「‹」返回。";
            return;
        }
        // 上一次的错误不能留到这一次。
        Problem = null;
        // The busy flag and both refreshes come before the await, so the buttons are disabled
        // while the market call runs.
        _isBusy = true;
        SubmitCommand.Refresh();
        DeferCommand.Refresh();
        await _market.SubmitSetupAsync(Row, values, IsReconfigure);
    }

    private async Task DeferAsync()
    {
        Problem = null;
        _isBusy = true;
        SubmitCommand.Refresh();
        DeferCommand.Refresh();
        await _market.DeferSetupAsync(Row);
    }

    private void OpenGuide()
    {
        if (GuideUrl is null)
        {
            return;
        }
        // A missing callback or any result other than true shows the link as text for manual
        // pasting. Success clears Problem.
        Problem = _market.OpenBrowser?.Invoke(GuideUrl) == true ? null : $"打不开浏览器，把这个地址贴进浏览器：{GuideUrl}";
    }

    private void OpenCopy()
    {
        if (CopyUrl is null)
        {
            return;
        }
        Problem = _market.OpenBrowser?.Invoke(CopyUrl) == true ? null : $"打不开浏览器，把这个地址贴进浏览器：{CopyUrl}";
    }

    /// <summary>只有网页地址才能交给浏览器打开。</summary>
    private static string? WebUrl(string? url)
        => url is not null && Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.Scheme is "https" or "http"
                ? uri.AbsoluteUri
                : null;
}

/// <summary>「补配置」面板里的一栏。</summary>
public sealed class CapabilitySetupField : Observable
{
    private readonly Action? _onValueChanged;
    private string? _error;
    private string _value = "";

    public CapabilitySetupField(CapabilityInput input, bool alreadySet, bool suppressDescription, Action? onValueChanged)
    {
        _onValueChanged = onValueChanged;
        HelpUrl = input.HelpUrl;
        Name = input.Name;
        Title = input.Title;
        Description = input.Description;
        SuppressDescription = suppressDescription;
        IsRequired = input.Required;
        IsSecret = input.Secret;
        AlreadySet = alreadySet;
        // Optional inputs get a suffix on their label. Required ones show the plain title.
        Label = input.Required ? input.Title : $"{input.Title}（可选）";
        // Saved values are never shown, so a saved field displays a mask instead of its value. The
        // prefixed flavour asks for a service address.
        Placeholder = alreadySet
            ? "••••••••"
            : suppressDescription ? "粘贴服务地址" : $"粘贴你的{input.Title}";
    }

    public string Name { get; }
    /// <summary>这一栏的名字。</summary>
    public string Title { get; }
    public string Label { get; }
    public string Description { get; }
    /// <summary>
    /// 钉钉栏位不显示说明——小白看教程。
    /// </summary>
    private bool SuppressDescription { get; }
    /// <summary>
    /// Hidden when suppressed, when blank, or when the text starts with the guide phrase after
    /// leading whitespace.
    /// </summary>
    public bool HasDescription => !SuppressDescription
        && Description.Trim().Length > 0
        && !Description.TrimStart().StartsWith("操作指引", StringComparison.Ordinal);
    /// <summary>框下面的提示——和卡片上的说明一样是副文字。</summary>
    public string DescriptionText => Description;
    public bool IsRequired { get; }
    public bool IsSecret { get; }
    public bool IsPlain => !IsSecret;
    public bool AlreadySet { get; }
    public string Placeholder { get; }

    public string Value
    {
        get => _value;
        set
        {
            // The old filled state is captured before Set, so IsFilled is raised only when
            // blank/non-blank flips. A null value is stored as "". The callback fires only on a
            // real change.
            var wasFilled = _value.Trim().Length > 0;
            if (Set(ref _value, value ?? ""))
            {
                if (_value.Trim().Length > 0 != wasFilled)
                {
                    Raise(nameof(IsFilled));
                }
                _onValueChanged?.Invoke();
            }
        }
    }

    public bool IsFilled => _value.Trim().Length > 0;

    public string? Error
    {
        get => _error;
        set
        {
            if (Set(ref _error, value))
            {
                Raise(nameof(HasError));
            }
        }
    }

    public bool HasError => _error is not null;
    public string? HelpUrl { get; }
}
