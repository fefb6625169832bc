namespace EllaRa.Core.Ui;

/// <summary>A cubic Bezier segment: control points <c>C1</c>, <c>C2</c> and end point <c>End</c>.</summary>
public readonly record struct BloubBezier(BloubPoint C1, BloubPoint C2, BloubPoint End);
