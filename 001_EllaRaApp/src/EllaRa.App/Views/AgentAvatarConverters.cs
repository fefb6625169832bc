/*
 * Two WPF value converters for avatars; neither converts back. One maps an agent id to a palette
 * brush through the color the shared preset book resolves. The other turns a name into a monogram
 * after stripping leading @ signs.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using EllaRa.Core.Ui;

namespace EllaRa.App.Views;

/// <summary>Agent id → 头像底色。和矢量头像同一套调色板，同一个 id 永远同一个颜色。</summary>
public sealed class AgentColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var id = value?.ToString() ?? string.Empty;
        // 预设簿里有这个 Agent 自己挑的颜色就用它，没有就按 id 的哈希落到调色板上。
        var identity = DouPresetBook.Shared.Resolve(id);
        var palette = DouAvatar.Palette;
        // The unsigned cast and the modulus keep the index inside the palette whatever the color
        // value is. For example, color 13 with 8 entries picks index 5.
        return DouPainter.BrushOf(palette[(int)((uint)identity.Color % (uint)palette.Length)].Hex);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>名字 → 头像上的首字：去掉空白取第一个字，emoji 不拆半，英文字母大写，空名字给「?」。</summary>
public sealed class InitialConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        UserAvatar.Monogram((value as string)?.TrimStart('@'));

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
