using System.Collections.Generic;

namespace EllaRa.Core.Ui;

/// <summary>Circle geometry used by the notification dot and the notch.</summary>
public sealed record DouCircle(double X, double Y, double R);

/// <summary>One dot's position, radius and opacity, with an optional depth.</summary>
public sealed record DouDotFrame(double X, double Y, double R, double Opacity, double? Depth = null);

/// <summary>One trail arc between a front and a back layer, with its gradient line and stops.</summary>
public sealed record DouArcFrame(
    string Id, string Front, string Back, double Width, double Opacity,
    double X1, double Y1, double X2, double Y2, string[] Stops);

/// <summary>The arrival sprout: position, swing and alpha.</summary>
public sealed record DouSprout(double X, double Y, double Swing, double Alpha);

/// <summary>The composed state of one motion frame: body, eyes, dots, arcs and circles.</summary>
public sealed class DouFrame
{
    /// <summary>The body silhouette path for this frame.</summary>
    public string BodyPath { get; init; } = "";
    /// <summary>Body fill alpha.</summary>
    public double BodyAlpha { get; init; } = 1.0;
    /// <summary>The eye layer's alpha.</summary>
    public double EyeAlpha { get; init; } = 1.0;
    /// <summary>The eyes drawn this frame.</summary>
    public IReadOnlyList<DouEyeFrame> Eyes { get; init; } = [];
    /// <summary>When set, the dots are drawn behind the body.</summary>
    public bool DotsBehind { get; init; }
    /// <summary>The dots drawn this frame.</summary>
    public IReadOnlyList<DouDotFrame> Dots { get; init; } = [];
    /// <summary>The arcs drawn this frame.</summary>
    public IReadOnlyList<DouArcFrame> Arcs { get; init; } = [];
    /// <summary>The notification circle, or null when not composed.</summary>
    public DouCircle? Notif { get; init; }
    /// <summary>The notch circle, or null when not composed.</summary>
    public DouCircle? Notch { get; init; }
    /// <summary>The arrival sprout; all zero by default.</summary>
    public DouSprout Sprout { get; init; } = new(0, 0, 0, 0);
}
