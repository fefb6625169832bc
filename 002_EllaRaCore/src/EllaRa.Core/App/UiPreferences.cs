/*
 * Keeps interface preferences in memory as one immutable State record and mirrors it to a JSON
 * file under a chosen root folder. The constructor reads the file once through Load, which falls
 * back to defaults on a missing, empty or unreadable file and re-clamps stored numbers. Every
 * setter builds a new State with a with-expression, skips the write when the value is unchanged,
 * then calls Save. Theme, font scale, save folder and the notification flags also raise Changed,
 * and incident reads raise IncidentsReadChanged. The sidebar, device-section and last-conversation
 * values raise no event.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using EllaRa.Core.Storage;
using EllaRa.Core.Ui;

namespace EllaRa.Core.App;

/// <summary>
/// 应用层的界面偏好：主题模式和保存位置。
///
/// 放在这里而不是树顶，是两端能共用——安卓版也要选主题。
/// 界面照样平台各自一份：桌面管自己的画面，安卓管自己的。
///
/// 密钥不进这个文件，见 ADR-007。
/// </summary>
public sealed class UiPreferences
{
    /// <summary>
    /// Joined with the constructor's root; Save also writes a sibling "ui-prefs.json.tmp" before
    /// moving it over this name.
    /// </summary>
    private const string FileName = "ui-prefs.json";

    /// <summary>
    /// One instance is shared by Load and Save; WriteIndented only shapes the written text and does
    /// not affect reading.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// 磁盘格式。字段都带默认值，老文件缺哪个字段就按默认补上。
    /// </summary>
    private sealed record State
    {
        /// <summary>
        /// 显式写枚举名。
        ///
        /// 原来这里是裸枚举——<see cref="AppTheme"/> 没显式值，System.Text.Json 就
        /// 按声明序当数字写。声明顺序一改，存下的「深色」就可能变成「跟随系统」。
        ///
        /// 安卓 ThemePrefs 用 name.lowercase()，任何一侧再动枚举名就会穿透半边。
        /// </summary>
        [JsonPropertyName("theme")]
        [JsonConverter(typeof(JsonStringEnumConverter<AppTheme>))]
        public AppTheme Theme { get; init; }

        /// <summary>
        /// The 1.0 default applies only when the field is absent; Load passes whatever is read
        /// through FontScaleMath.Clamp.
        /// </summary>
        [JsonPropertyName("font_scale")]
        public double FontScale { get; init; } = 1.0;

        /// <summary>
        /// Kept as written; null, empty and whitespace all mean the default location, as the
        /// SaveFolder getter shows.
        /// </summary>
        [JsonPropertyName("save_folder")]
        public string? SaveFolder { get; init; }

        /// <summary>
        /// These flags default to true, so a file written before a flag existed reads that flag as
        /// on.
        /// </summary>
        [JsonPropertyName("notifications_enabled")]
        public bool NotificationsEnabled { get; init; } = true;

        [JsonPropertyName("notification_preview")]
        public bool NotificationPreview { get; init; } = true;

        [JsonPropertyName("notification_sound")]
        public bool NotificationSound { get; init; } = true;

        [JsonPropertyName("in_app_banner")]
        public bool InAppBannerEnabled { get; init; } = true;

        /// <summary>
        /// 侧栏宽度。旧存量没这个字段时默认读 318。
        /// </summary>
        [JsonPropertyName("sidebar_width")]
        public double SidebarWidth { get; init; } = 318;

        /// <summary>
        /// Null means the file never recorded the flag; Load then decides from the width itself.
        /// </summary>
        [JsonPropertyName("sidebar_width_custom")]
        public bool? SidebarWidthCustom { get; init; }

        /// <summary>折叠态（细条，只剩开关）。</summary>
        [JsonPropertyName("sidebar_rail")]
        public bool SidebarRail { get; init; }

        /// <summary>「其他设备」区是否展开（默认展开）。</summary>
        [JsonPropertyName("devices_expanded")]
        public bool DevicesExpanded { get; init; } = true;

        /// <summary>
        /// 已读过的协作事件 id（协作事件备忘录用）。
        /// </summary>
        [JsonPropertyName("collab_incidents_read")]
        public IReadOnlyList<string> ReadIncidents { get; init; } = Array.Empty<string>();

        /// <summary>
        /// 每账号最近打开的会话键（安卓 LastConversations 同语义）。
        /// </summary>
        [JsonPropertyName("last_conversations")]
        public IReadOnlyDictionary<string, string>? LastConversations { get; init; }
    }

    private readonly string _path;
    /// <summary>
    /// Replaced as a whole by with-expressions and never changed in place, so a getter always reads
    /// from one consistent record.
    /// </summary>
    private State _state;

    public UiPreferences() : this(AppPaths.Default)
    {
    }

    /// <summary>
    /// Reads the file immediately but creates nothing on disk; the folder and file first appear on
    /// the first Save.
    /// </summary>
    public UiPreferences(string root)
    {
        _path = Path.Combine(root, FileName);
        _state = Load(_path);
    }

    /// <summary>相看界面要接这个。</summary>
    public event Action? Changed;

    public AppTheme Theme
    {
        // A file without "theme" yields default(AppTheme), the member whose value is 0.
        get => _state.Theme;
        set
        {
            // An equal value returns before saving, so reassigning the current theme neither
            // writes the file nor raises Changed.
            if (_state.Theme == value)
            {
                return;
            }
            _state = _state with { Theme = value };
            Save();
            Changed?.Invoke();
        }
    }

    /// <summary>界面整体缩放倍数（夹紧后落盘）。</summary>
    public double FontScale
    {
        get => _state.FontScale;
        set
        {
            // Clamps before comparing, so a value that clamps to the stored scale is a no-op;
            // differences under 0.0001 are also treated as equal.
            var v = FontScaleMath.Clamp(value);
            if (Math.Abs(v - _state.FontScale) < 0.0001)
            {
                return;
            }
            _state = _state with { FontScale = v };
            Save();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// 聊天附件保存位置。为空表示用系统下载目录；设空串或空白即回到默认。
    /// </summary>
    public string? SaveFolder
    {
        // Turns an empty or whitespace stored value into null, so callers only see a real path or
        // null.
        get => string.IsNullOrWhiteSpace(_state.SaveFolder) ? null : _state.SaveFolder;
        set
        {
            var v = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            // Compares against the normalized getter, so trimming matters: with "/data/x" stored,
            // setting " /data/x " is a no-op, and setting whitespace while already at the default
            // writes nothing.
            if (string.Equals(v, SaveFolder, StringComparison.Ordinal))
            {
                return;
            }
            _state = _state with { SaveFolder = v };
            Save();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// 通知开关（安卓同语义，默认全开）。关掉后此机器的 <i>收到消息时</i>
    /// 既不弹横幅也不响——点过去还是能进的，这是温和咬离件不是门神。
    /// </summary>
    public bool NotificationsEnabled
    {
        get => _state.NotificationsEnabled;
        // The lambda captures value and current is read before the call; SetFlag runs the lambda
        // only when they differ.
        set => SetFlag(value, _state.NotificationsEnabled, s => s with { NotificationsEnabled = value });
    }

    public bool NotificationPreview
    {
        get => _state.NotificationPreview;
        set => SetFlag(value, _state.NotificationPreview, s => s with { NotificationPreview = value });
    }

    public bool NotificationSound
    {
        get => _state.NotificationSound;
        set => SetFlag(value, _state.NotificationSound, s => s with { NotificationSound = value });
    }

    /// <summary>程序内横幅开关（默认开）。</summary>
    public bool InAppBannerEnabled
    {
        get => _state.InAppBannerEnabled;
        set => SetFlag(value, _state.InAppBannerEnabled, s => s with { InAppBannerEnabled = value });
    }

    /// <summary>
    /// 侧栏宽度。设值时夹紧并同步 SidebarWidthCustom=true；相等短路防重复落盘。
    /// </summary>
    public double SidebarWidth
    {
        get => _state.SidebarWidth;
        set
        {
            // Clamps first, then treats differences under 0.5 as equal, so sub-pixel changes do
            // not rewrite the file. Any accepted change marks the width as custom so Load keeps
            // it; unlike the flag setters this raises no Changed.
            var v = SidebarLayout.Clamp(value);
            if (Math.Abs(v - _state.SidebarWidth) < 0.5)
            {
                return;
            }
            _state = _state with { SidebarWidth = v, SidebarWidthCustom = true };
            Save();
        }
    }

    /// <summary>折叠态。</summary>
    public bool SidebarRail
    {
        get => _state.SidebarRail;
        set
        {
            // Writes only on a real toggle and, like DevicesExpanded, raises no event.
            if (_state.SidebarRail == value)
            {
                return;
            }
            _state = _state with { SidebarRail = value };
            Save();
        }
    }

    /// <summary>「其他设备」区展开状态。</summary>
    public bool DevicesExpanded
    {
        get => _state.DevicesExpanded;
        set
        {
            if (_state.DevicesExpanded == value)
            {
                return;
            }
            _state = _state with { DevicesExpanded = value };
            Save();
        }
    }

    /// <summary>协作事件备忘录：已读过的 id（只读快照）。</summary>
    public IReadOnlySet<string> ReadIncidents => _state.ReadIncidents.ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// 批量标记已读后触发，保留上限 500（防无限长）。
    /// 有新增才触发 IncidentsReadChanged。
    /// </summary>
    public event Action? IncidentsReadChanged;

    public void MarkIncidentsRead(IEnumerable<string> ids)
    {
        // The list keeps insertion order with the oldest ids first; the set gives ordinal
        // duplicate checks, including for repeats inside ids itself.
        var list = _state.ReadIncidents.ToList();
        var set = list.ToHashSet(StringComparer.Ordinal);
        var changed = false;
        foreach (var id in ids)
        {
            // Null and empty ids are skipped silently.
            if (!string.IsNullOrEmpty(id) && set.Add(id))
            {
                list.Add(id);
                changed = true;
            }
        }
        // With nothing new there is no write and no event.
        if (!changed)
        {
            return;
        }
        // Keeps the newest 500 by dropping from the front. Worked: 498 stored plus 5 new gives
        // 503, so Skip(3) drops the three oldest.
        if (list.Count > 500)
        {
            list = list.Skip(list.Count - 500).ToList();
        }
        _state = _state with { ReadIncidents = list };
        Save();
        // Only IncidentsReadChanged fires here, not Changed.
        IncidentsReadChanged?.Invoke();
    }

    /// <summary>该账号最近打开的会话键；没有记过返回 null。</summary>
    public string? LastConversation(string account) =>
        _state.LastConversations is { } m && m.TryGetValue(account ?? "", out var k) && !string.IsNullOrEmpty(k) ? k : null;

    /// <summary>记住该账号最近打开的会话（同号重来不落盘，安卓同语义）。</summary>
    public void RememberConversation(string account, string key)
    {
        // An empty key is ignored, and an unchanged key for the account skips the write; a null
        // account is stored and read under the empty-string key.
        if (string.IsNullOrEmpty(key) || LastConversation(account) == key)
        {
            return;
        }
        // Copies into a new ordinal dictionary so the map held by the previous State is never
        // modified.
        var m = new Dictionary<string, string>(_state.LastConversations ?? new Dictionary<string, string>(), StringComparer.Ordinal);
        m[account ?? ""] = key;
        _state = _state with { LastConversations = m };
        Save();
    }

    /// <summary>布尔开关共用的落盘：相等短路 + Changed 广播。</summary>
    private void SetFlag(bool value, bool current, Func<State, State> mutate)
    {
        // No write and no Changed when the flag already has that value.
        if (value == current)
        {
            return;
        }
        _state = mutate(_state);
        // Save swallows its I/O errors, so Changed still fires and the in-memory value stays set
        // even when the file was not written.
        Save();
        Changed?.Invoke();
    }

    private static State Load(string path)
    {
        try
        {
            // A missing file or a literal JSON null yields all defaults rather than an error.
            if (!File.Exists(path))
            {
                return new State();
            }
            var raw = JsonSerializer.Deserialize<State>(File.ReadAllText(path), Options);
            if (raw is null)
            {
                return new State();
            }
            // 缩放倍数和侧栏宽度都重新夹紧：老文件/别版本写下的越界值不能把下一次启动钉死。
            // 自定义判定：显式记了按记的；没记时偏离 276/318 两档才当自定义。
            var w = SidebarLayout.Clamp(raw.SidebarWidth);
            // An explicit flag wins; otherwise a width counts as custom only when it is 0.5 or
            // more away from both 276 and 318. Worked: a file with width 300 and no flag keeps 300
            // as custom if Clamp leaves it at 300; a width of 276 with no flag is not custom and
            // is reset to 318 below.
            var custom = raw.SidebarWidthCustom ?? (Math.Abs(w - 276d) >= 0.5 && Math.Abs(w - 318d) >= 0.5);
            // Also replaces a null read-incident list, which an explicit JSON null would produce,
            // with an empty array so the LINQ calls on it elsewhere do not fail.
            return raw with
            {
                FontScale = FontScaleMath.Clamp(raw.FontScale),
                SidebarWidth = custom ? w : 318d,
                SidebarWidthCustom = custom,
                ReadIncidents = raw.ReadIncidents ?? Array.Empty<string>()
            };
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only I/O, JSON and access errors fall back to defaults; any other exception still
            // propagates to the constructor.
            return new State();
        }
    }

    private void Save()
    {
        try
        {
            // Creates the root folder on first save if it is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            // Writes the full text to the temp file first and then moves it over the target, so
            // the existing file is only replaced once the new content has been written completely.
            File.WriteAllText(tmp, JsonSerializer.Serialize(_state, Options));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // 偏好没落上去主路径照常跑。
        }
    }
}
