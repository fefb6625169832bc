/*
 * Immutable records describe an avatar expression (gaze, split, eye list) and a separately
 * parameterized ring.
 */
namespace EllaRa.Core.Ui;

public sealed record DouExpression(string Id, string Name, DouGaze Gaze, double Split, DouEye[] Eyes);

/// <summary>
/// Unspecified Tilt, Open and Kind default to 0, 1.0 and "capsule".
/// </summary>
public sealed record DouEye(double W, double H, double Tilt = 0, double Open = 1.0, string Kind = "capsule");

public sealed record DouRing(double A, double K, double Tilt, double Speed, double Phase,
                             double Sweep, double Hue, double HueSpan, double Width, double Cx, double Cy);
