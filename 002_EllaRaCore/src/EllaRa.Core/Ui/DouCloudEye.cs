namespace EllaRa.Core.Ui;

/// <summary>
/// 云朵吉祥物的一只眼：上、中、下三个点连成的折线，加描边宽度（<see cref="DouCloudMascot.Eyes"/> 产出）。
/// </summary>
public readonly record struct DouCloudEye(
    double TopX,
    double TopY,
    double MidX,
    double MidY,
    double BottomX,
    double BottomY,
    double StrokeWidth);
