/*
 * Holds one static table that maps each color key to a light and a dark hex string, and offers
 * lookups plus parsers that turn those strings into byte channels. Callers first pick a string
 * with Color for a key and the dark flag, then pass it to Rgb or Argb to get numeric channels.
 * Keys and Has let callers enumerate or probe the table without risking an exception. The table is
 * only read after its initializer runs, so every lookup sees the same values.
 */
using System.Globalization;

namespace EllaRa.Core.App;

/// <summary>
/// 安卓和桌面的深浅色共用同一份调色板。万一有一天想把同一套换一组色
/// （主题包）只动这一份就行。
///
/// 只做最小的一版：查色、拆 RGB，再无别的。主题切换、跟随系统两件事
/// 桌面那边已经有了，这里不碰。
/// </summary>
public static class ThemePalette
{
    /// <summary>
    /// （浅色, 深色）。动键先改这里和 android/.../ThemePalette.kt，任何一端单动都
    /// 会让 ThemePaletteTest 红；键名对不上会炸 XAML 解析，编不过说不定都没这么干脆。
    /// </summary>
    private static readonly Dictionary<string, (string Light, string Dark)> Table = new(StringComparer.Ordinal)
    {
        ["Accent"] = ("#2563EB", "#60A5FA"),
        // 品牌在各主题下保持同一身份色，不随渐变和强调色变化。
        ["BrandMark"] = ("#F04E1E", "#F04E1E"),
        ["BrandMarkGlyph"] = ("#FFFFFF", "#FFFFFF"),
        ["AccentHover"] = ("#1D4ED8", "#3B82F6"),
        ["AccentSoft"] = ("#DBEAFE", "#1E3A5F"),
        // 登录页用的锚色。三档名字里都带 Login，不然会跟正文字色打架。
        ["LoginCanvas"] = ("#F7F5EF", "#242321"),
        ["LoginCard"] = ("#FFFEFA", "#2D2C29"),
        ["LoginBorder"] = ("#E4DFD4", "#46443F"),
        ["LoginField"] = ("#E7E3D9", "#302F2C"),
        // 浅色下主按钮是白字黑底，深色下反过来。
        ["LoginPrimary"] = ("#1C1917", "#F3F1EA"),
        ["LoginPrimaryPressed"] = ("#0C0A09", "#FFFFFF"),
        ["LoginOnPrimary"] = ("#FFFFFF", "#1C1917"),
        ["LoginAction"] = ("#D97757", "#D97757"),
        ["LoginActionHover"] = ("#C9694A", "#E08A6D"),
        ["LoginActionPressed"] = ("#B55C40", "#C9694A"),
        ["LoginOnAction"] = ("#FFFFFF", "#FFFFFF"),
        ["LoginFocusBorder"] = ("#D97757", "#D97757"),
        ["LoginText"] = ("#1C1917", "#F2F0E9"),
        ["LoginTextSecondary"] = ("#57534E", "#C5C1B8"),
        ["LoginTextMuted"] = ("#8A847A", "#9D988F"),
        ["LoginDanger"] = ("#B42318", "#FF8A80"),
        ["LoginGlow"] = ("#EFE6D8", "#44372F"),
        ["PageBackground"] = ("#F7F5EF", "#111113"),
        ["PanelBackground"] = ("#FFFFFF", "#1A1A1D"),
        ["SidebarBackground"] = ("#EFEBE3", "#0C0C0E"),
        ["SidebarHover"] = ("#E7E3D9", "#1C1C1F"),
        // 聊天页顶栏岛屿：白底 + 1px 发丝 + 3px 偏移的纯黑投影（没有模糊）。
        ["IslandBackground"] = ("#FCFBF8", "#1A1A1D"),
        ["IslandBorder"] = ("#E5E0D5", "#2A2A2E"),
        ["IslandHover"] = ("#FFFDF9", "#222226"),
        // 预发布提示：暖陶土小字 + 半透明陶土描边胶囊。
        ["PrereleaseChipText"] = ("#D97757", "#E58A6D"),
        ["PrereleaseChipBackground"] = ("#1AD97757", "#29E58A6D"),
        ["PrereleaseChipBorder"] = ("#73D97757", "#73E58A6D"),
        ["SearchMatch"] = ("#EFE6D8", "#44372F"),
        ["SidebarSelected"] = ("#E2DDD2", "#26262A"),
        ["SidebarText"] = ("#0F0F0F", "#F2F2F4"),
        ["SidebarMuted"] = ("#8A8A85", "#9A9AA0"),
        ["Divider"] = ("#E9E8E4", "#2A2A2E"),
        ["DialogScrim"] = ("#33000000", "#80000000"),
        ["UnreadBadge"] = ("#F5483F", "#FF6259"),
        ["PrimaryText"] = ("#0F0F0F", "#F2F2F4"),
        ["SecondaryText"] = ("#52514E", "#C2C2C7"),
        ["MutedText"] = ("#8A8A85", "#9A9AA0"),
        ["DangerText"] = ("#B42318", "#FF8A80"),
        // 运行态的实心票据，深色底上蓝橙会发涩，所以每档各调一个。
        ["Warning"] = ("#D97706", "#F5A524"),
        ["Danger"] = ("#B42318", "#D14343"),
        ["DangerHover"] = ("#96190F", "#B93636"),
        ["SuccessDot"] = ("#067647", "#5DD39E"),
        // 聊天气泡
        ["UserBubble"] = ("#E2E1DD", "#2C2C32"),
        ["UserBubbleText"] = ("#0F0F0F", "#F2F2F4"),
        ["AssistantBubble"] = ("#EEECE7", "#1D1D21"),
        ["AssistantBubbleBorder"] = ("#EEECE7", "#1D1D21"),
        ["QuoteBackLink"] = ("#8A8A85", "#9A9AA0"),
        ["NoticeBubble"] = ("#EFECE5", "#1C1C1F"),
        ["CodeBackground"] = ("#E4E3DF", "#27272C"),
        ["InlineCodeBackground"] = ("#E1E0DC", "#2E2E33"),
        ["CodeText"] = ("#262626", "#E6E6E9"),
        ["HoverBar"] = ("#FFFFFF", "#1A1A1D"),
        ["HoverBarBorder"] = ("#E9E8E4", "#2A2A2E"),
        // 深深/浅浅都系列：聊天发送键与页脚发送键共用的实心圆主色。
        ["SendFill"] = ("#0A0A0A", "#ECECEE"),
        ["SendFillHover"] = ("#2B2B2B", "#D3D3D6"),
        // 深深/浅浅都系列：发送键箭头符号——在 SendFill 上反色。
        ["SendGlyph"] = ("#FFFFFF", "#111113"),
        // 设备离线状态点：侧栏活动设备姓名前的指示灯。
        ["OfflineDot"] = ("#C6C5C0", "#4E4E54"),
        // 深深/浅浅都系列：发送键无可发送文字时的载体填充与弱化文字。
        ["DisabledFill"] = ("#E6E5E1", "#26262A"),
        ["DisabledText"] = ("#A5A49F", "#6E6E75"),
        ["ScrollThumb"] = ("#D0CFCA", "#3A3A40"),
        // 强调色底上的文字（存在态角标数字、选中的分段控件）与抽屉用户胶囊的头像圆。
        ["OnAccentText"] = ("#FFFFFF", "#111113"),
        ["UserAvatarFill"] = ("#1C1917", "#F3F1EA"),
        ["UserAvatarText"] = ("#FFFFFF", "#1C1917"),
        // 群聊 @ 角标：实心圆里的人剪影（圆用 GroupPersonFill+Border，人形用 GroupPersonText）。
        ["GroupPersonFill"] = ("#141C1C1C", "#1FFFFFFF"),
        ["GroupPersonBorder"] = ("#261C1C1C", "#33FFFFFF"),
        ["GroupPersonText"] = ("#AD1C1C1C", "#ADF2F2F4"),
        // @ 成员选择弹出菜单。
        ["MentionMenuBg"] = ("#FFFFFF", "#1F1F1F"),
        ["MentionMenuBorder"] = ("#1F1C1C1C", "#1AF5F5F5"),
        ["MentionRowHover"] = ("#0F1C1C1C", "#0FF5F5F5"),
        ["MentionRowSelected"] = ("#141C1C1C", "#14F5F5F5"),
        ["MentionPrimaryText"] = ("#1C1C1C", "#F5F5F5"),
        ["MentionSecondaryText"] = ("#8F1C1C1C", "#8AF5F5F5"),
        ["MentionRoutineIcon"] = ("#8351E4", "#8F59F9"),
        ["MentionChipHover"] = ("#0F1C1C1C", "#0FF5F5F5"),
        ["MentionChipSelected"] = ("#141C1C1C", "#14F5F5F5"),
        ["MentionBubbleChipHover"] = ("#240F0F0F", "#26F2F2F4"),
        // 首页那块缩略设备屏。
        ["ScreenBezel"] = ("#D5D4CF", "#35353B"),
        ["ScreenBackground"] = ("#F2F2F0", "#131316"),
        ["ScreenChrome"] = ("#FBFBFA", "#1D1D21"),
        ["ScreenTree"] = ("#EDEDEA", "#171719"),
        ["FolderFill"] = ("#4C8DF6", "#5D9BFF"),
        ["FileFill"] = ("#FFFFFF", "#2B2B31"),
        ["FileEdge"] = ("#CFCEC9", "#45454C"),
    };
    /// <summary>
    /// Returns the table's own key collection, not a copy; since the table is never changed after
    /// the static initializer, it holds exactly the keys listed above.
    /// </summary>
    public static IReadOnlyCollection<string> Keys => Table.Keys;

    /// <summary>
    /// Lookup is ordinal and case-sensitive, so "accent" is not found although "Accent" is;
    /// checking here first lets a caller avoid the KeyNotFoundException that Color throws.
    /// </summary>
    public static bool Has(string key) => Table.ContainsKey(key);

    /// <summary>
    /// 按当前主题挑一个色。
    /// </summary>
    /// <exception cref="KeyNotFoundException">key 不在表里。</exception>
    public static string Color(string key, bool dark) =>
        Table.TryGetValue(key, out var p)
            ? (dark ? p.Dark : p.Light)
            : throw new KeyNotFoundException($"调色板里没有 {key}");

    /// <summary>
    /// "#ffaa33" → (255,170,51)。只收六位不带透明的。
    /// </summary>
    /// <exception cref="FormatException">串长不对，或里面有非十六进制的字。</exception>
    public static (byte R, byte G, byte B) Rgb(string hex)
    {
        // Drops at most one leading '#', so both "#2563EB" and "2563EB" parse; "##2563EB" keeps
        // one '#' and is seven characters long, so it fails the length check below.
        var h = hex.StartsWith('#') ? hex[1..] : hex;
        // The length test runs first, so eight-digit entries from the table such as DialogScrim's
        // "#33000000" are rejected here with FormatException; those need Argb. HexNumber parsing
        // accepts upper- and lower-case digits alike.
        if (h.Length != 6 || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
            throw new FormatException($"色值格式不对：{hex}");
        // Shift binds tighter than '&', so each term is (v >> n) & 0xFF. Worked: "#2563EB" gives v
        // = 0x2563EB, then R = 0x25 = 37, G = 0x63 = 99, B = 0xEB = 235.
        return ((byte)(v >> 16 & 0xFF), (byte)(v >> 8 & 0xFF), (byte)(v & 0xFF));
    }

    /// <summary>
    /// 六位不带透明的直接补 ff；八位带透明的也认。
    /// </summary>
    public static (byte A, byte R, byte G, byte B) Argb(string hex)
    {
        // Strips '#' the same way Rgb does; only the length of the stripped text picks the branch.
        var h = hex.StartsWith('#') ? hex[1..] : hex;
        if (h.Length == 6)
        {
            // Passes the original string, not h, to Rgb, which strips the '#' again itself; a
            // six-character string with a non-hex character still fails there with
            // FormatException.
            var (r6, g6, b6) = Rgb(hex);
            return (0xFF, r6, g6, b6);
        }
        // Any length other than 6 or 8, including 7 or an empty string, ends here with
        // FormatException.
        if (h.Length != 8 || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
            throw new FormatException($"色值格式不对：{hex}");
        // The first digit pair is alpha, in AARRGGBB order. Worked: "#1AD97757" gives A = 0x1A =
        // 26, R = 0xD9 = 217, G = 0x77 = 119, B = 0x57 = 87.
        return ((byte)(v >> 24 & 0xFF), (byte)(v >> 16 & 0xFF), (byte)(v >> 8 & 0xFF), (byte)(v & 0xFF));
    }
}
