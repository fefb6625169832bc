namespace EllaRa.Core.Ui;

/// <summary>
/// One 豆 body preset: a shape index and a color index.
/// </summary>
public readonly record struct DouPreset(int Shape, int Color)
{
    /// <summary>Both indexes in range, 0 to 9.</summary>
    public bool IsValid => Shape >= 0 && Shape < 10
        && Color >= 0 && Color < 10;
}
