/*
 * Keeps a UI font multiplier usable: non-finite or non-positive values give 1.0, and others are
 * clamped into 0.8–1.5, so 2.0 becomes 1.5.
 */
namespace EllaRa.Core.Ui;

/// <summary>界面字号缩放倍数的规则：夹到可用范围，坏值回到默认。</summary>
public static class FontScaleMath
{
    /// <summary>默认倍数。</summary>
    public const double Default = 1.0;

    /// <summary>最小倍数。</summary>
    public const double Min = 0.8;

    /// <summary>最大倍数。</summary>
    public const double Max = 1.5;

    /// <summary>把倍数收进 [Min, Max]；NaN/±∞/非正值回退到默认值。</summary>
    public static double Clamp(double scale)
    {
        if (!double.IsFinite(scale) || scale <= 0)
        {
            return Default;
        }

        return Math.Clamp(scale, Min, Max);
    }
}
