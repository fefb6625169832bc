namespace EllaRa.Core.Ui;

/// <summary>A point expressed as a 0..1 proportion of the body's layout rectangle.</summary>
public readonly record struct BloubPoint(double X, double Y);

/// <summary>
/// One eye, expressed as an affine transform plus an alpha (not a plain scale)
/// so the expressions can rotate, skew or fill the eyes to half-shut — that is
/// where the catalogue gets most of its character.
/// </summary>
public readonly record struct BloubEye(
    double Width,
    double Height,
    double M11, double M12, double M21, double M22,
    double OffsetX, double OffsetY,
    double Alpha)
{
    /// <summary>Blou's eyes are squares rounded to half their side; a consumer
    /// that cannot rotate reads this instead of M11..M22.</summary>
    public double CornerRadius => Math.Min(Math.Max(Width, 0.01), Math.Max(Height, 0.01)) / 2;
}

/// <summary>One user-placed Blou particle: a 0..1 proportion anchored at the body centre.</summary>
public readonly record struct BloubDot(double X, double Y, double R, double Opacity);
