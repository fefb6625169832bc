/*
 * Builds the small element shown beside an @-mention, choosing its look from the mention kind.
 * Vector kinds go through BuildVector, which draws one of the shared geometries on an IconSize
 * canvas and scales it with a Viewbox. Brushes come from FindBrush, which tries the host's
 * resources, then the application's, then a fixed fallback. Human mentions and the default case
 * show a letter from FirstInitial. The default case stacks a coloured ellipse, that letter and an
 * AgentAvatarView in one Grid. The geometries are parsed once into static fields and shared by
 * every icon built.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using EllaRa.App.Services;
using EllaRa.Core.Chat;
using EllaRa.Core.Ui;

namespace EllaRa.App.Views;

/// <summary>@ 提及使用的小图标。</summary>
internal static class MentionIcons
{
    /// <summary>
    /// Default display size, and also the fixed canvas size that every shared geometry is laid out
    /// in.
    /// </summary>
    public const double IconSize = 16;

    private static readonly Geometry ClockGeometry = Geometry.Parse(
        "M 8,2 A 6,6 0 1 1 7.999,2 Z M 8,4.8 L 8,8 L 10.4,9.5");
    private static readonly Geometry PluginFallbackGeometry = Geometry.Parse(
        "M 8,2.2 L 13,5 L 13,11 L 8,13.8 L 3,11 L 3,5 Z M 8,8 L 13,5 M 8,8 L 3,5 M 8,8 L 8,13.8");
    private static readonly Geometry EveryoneGeometry = Geometry.Parse(
        "M 6,7.2 A 2.1,2.1 0 1 1 5.999,7.2 Z M 2.3,13.2 C 2.3,11.0 3.9,9.7 6,9.7 C 8.1,9.7 9.7,11.0 9.7,13.2 M 10.7,7.5 A 1.7,1.7 0 1 1 10.699,7.5 Z M 10.4,10.0 C 12.1,10.1 13.7,11.2 13.7,13.1");

    /// <summary>
    /// host is used only for resource lookup; key picks the everyone icon and the agent id; label
    /// feeds the initial; iconUrl is tried as a logo for capabilities and as an absolute avatar URI
    /// in the default case.
    /// </summary>
    public static FrameworkElement Create(
        FrameworkElement host, MentionKind kind, string? key, string label, string? iconUrl, double size = IconSize)
    {
        switch (kind)
        {
            case MentionKind.Routine:
                return BuildVector(ClockGeometry, FindBrush(host, "MentionRoutineIcon", Brushes.MediumPurple), 1.5, size);

            case MentionKind.Capability:
            {
                // 技能优先使用清单图标，取不到时退回矢量图标。
                if (!string.IsNullOrWhiteSpace(iconUrl) && LogoCache.Shared.Resolve(iconUrl) is { } logo)
                {
                    // 圆角半径取显示尺寸的四分之一。
                    var radius = Math.Round(size * 0.25, MidpointRounding.AwayFromZero);
                    // With size 16 the radius is 4; with size 18, 4.5 rounds away from zero to 5.
                    // The clip covers the same size-by-size square, so whatever UniformToFill
                    // crops stays inside the rounded corners.
                    var logoImage = new Image
                    {
                        Width = size,
                        Height = size,
                        Source = logo,
                        Stretch = Stretch.UniformToFill,
                        VerticalAlignment = VerticalAlignment.Center,
                        Clip = new RectangleGeometry(new Rect(0, 0, size, size), radius, radius),
                    };
                    // The cached logo is resampled to the icon size, so high-quality scaling keeps
                    // small logos from looking jagged.
                    RenderOptions.SetBitmapScalingMode(logoImage, BitmapScalingMode.HighQuality);
                    return logoImage;
                }
                // Reached when iconUrl is blank or the cache resolves nothing for it.
                return BuildVector(PluginFallbackGeometry, FindBrush(host, "MentionSecondaryText", Brushes.Gray), 1.3, size);
            }

            // Only an Agent mention whose key matches the group's Everyone id, ignoring case, gets
            // this icon; a null key fails the comparison, and other Agent mentions fall through to
            // default.
            case MentionKind.Agent when string.Equals(key, GroupChat.Everyone.Id, StringComparison.OrdinalIgnoreCase):
                return BuildVector(EveryoneGeometry, FindBrush(host, "MentionSecondaryText", Brushes.Gray), 1.35, size);

            case MentionKind.Human:
            {
                var initial = FirstInitial(label);
                var brush = FindBrush(host, "GroupPersonFill", Brushes.LightGray);
                var border = FindBrush(host, "GroupPersonBorder", Brushes.Gray);
                var foreground = FindBrush(host, "GroupPersonText", Brushes.DimGray);
                // A corner radius of half the size makes the border a circle. The letter's font is
                // size times 0.56 with a floor of 8.5, so at size 16 it is 8.96.
                return new Border
                {
                    Width = size,
                    Height = size,
                    CornerRadius = new CornerRadius(size / 2),
                    Background = brush,
                    BorderBrush = border,
                    BorderThickness = new Thickness(0.75),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = initial,
                        FontSize = Math.Max(8.5, size * 0.56),
                        FontWeight = FontWeights.Medium,
                        Foreground = foreground,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                };
            }

            default: // 其余类型复用智能体头像组件。
            {
                // The key is preferred as the agent id; the label stands in only when the key is
                // null.
                var agentId = key ?? label;
                var initial = FirstInitial(label);
                var preset = DouPresetBook.Shared.Resolve(agentId);
                // At size 16 this gives 8.96; at size 12 the product is 6.72, so the 8.5 floor
                // applies.
                var glyphSize = Math.Max(8.5, size * 0.56);
                var grid = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
                grid.Children.Add(new Ellipse { Fill = DouPainter.BrushOf(DouAvatar.Palette[preset.Color].Hex) });
                // 底色与首字始终在底层，任何一层光栅化慢或缺失都不会把提及头像露成空白洞。
                grid.Children.Add(new TextBlock
                {
                    Text = initial,
                    FontSize = glyphSize,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                // Added last so it draws over the ellipse and letter. AvatarUrl stays null when
                // iconUrl is blank or does not parse as an absolute URI.
                grid.Children.Add(new AgentAvatarView
                {
                    AgentId = agentId,
                    AvatarUrl = !string.IsNullOrWhiteSpace(iconUrl) && Uri.TryCreate(iconUrl, UriKind.Absolute, out var u) ? u : null,
                });
                return grid;
            }
        }
    }

    // 共享几何采用 16×16 视口，绘制框跟随显示尺寸伸缩。
    private static FrameworkElement BuildVector(Geometry data, Brush stroke, double thickness, double size)
    {
        var canvas = new Canvas { Width = IconSize, Height = IconSize };
        canvas.Children.Add(new Path
        {
            Data = data,
            Stroke = stroke,
            StrokeThickness = thickness,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        });
        // Uniform stretch scales the stroke along with the shape, so thickness 1.5 at size 32
        // draws three units wide.
        return new Viewbox
        {
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            Child = canvas,
        };
    }

    /// <summary>
    /// The host's lookup covers its own resources and those of its ancestors; the application is
    /// checked only when that finds no Brush.
    /// </summary>
    private static Brush FindBrush(FrameworkElement host, string key, Brush fallback) =>
        (host.TryFindResource(key) as Brush)
        ?? (Application.Current?.TryFindResource(key) as Brush)
        ?? fallback;

    private static string FirstInitial(string label)
    {
        // "@alice " becomes "alice"; several leading @ signs are all removed.
        var text = label.TrimStart('@').Trim();
        // An empty label, or one made only of @ signs and spaces, gives "?".
        if (text.Length == 0) return "?";
        // A character outside the basic plane takes two UTF-16 units, so both are kept to avoid
        // splitting it.
        var length = char.IsSurrogatePair(text, 0) ? 2 : 1;
        var first = text[..length];
        // Only ASCII letters are upper-cased: "alice" gives "A", while other scripts keep their
        // first character unchanged.
        return char.IsAscii(first[0]) ? first.ToUpperInvariant() : first;
    }
}
