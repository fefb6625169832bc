namespace EllaRa.Core.Ui;

/// <summary>A key at a moment, with its values and its easing.</summary>
public readonly record struct BloubKey(double T, double[]? V, double[]? Ease);

/// <summary>An expression holding from a moment on, and nothing about the body at all.</summary>
/// <param name="Cut">The face is set in one step rather than eased.</param>
public readonly record struct BloubFaceKey(double T, BloubExpression? Face, bool Cut);
