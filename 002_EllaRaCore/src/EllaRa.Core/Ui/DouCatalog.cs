namespace EllaRa.Core.Ui;

/// <summary>
/// One 豆 palette entry — key, display name, fill, eye colour, rim and dot.
/// </summary>
public sealed record DouColor(string Id, string Name, string Hex, string EyeHex, string Rim, string DotHex)
{
    /// <summary>The white beans: <c>cloud-white</c> and <c>mc-white</c>.</summary>
    public bool IsWhiteBean => Id is "cloud-white" or "mc-white";
}

/// <summary>A 豆 shape family: its id, name, whether it curls by default, its sprout angle and
/// its radii.</summary>
public sealed record DouShape(string Id, string Name, bool DefaultCurl, double SproutDeg, double[] Radii);

/// <summary>The 豆's gaze as yaw, pitch and roll.</summary>
public readonly record struct DouGaze(double Yaw, double Pitch, double Roll);
