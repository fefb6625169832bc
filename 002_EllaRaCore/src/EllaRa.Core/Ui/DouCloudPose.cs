namespace EllaRa.Core.Ui;

/// <summary>
/// 云朵吉祥物的一帧姿态（<see cref="DouCloudMascot.Sample"/> 产出）：身体位移/缩放/旋转/斜切、
/// 面罩滞后、视线、眨眼与眨单眼、沮丧斜眼、眼睛纵向缩放，以及卷尾的旋转/位移/缩放。
/// </summary>
public readonly record struct DouCloudPose(
    double BodyX,
    double BodyY,
    double ScaleX,
    double ScaleY,
    double RotateDeg,
    double SkewX,
    double VisorLagY,
    double GazeX,
    double GazeY,
    double BlinkLeft,
    double BlinkRight,
    double LeftWink,
    double RightWink,
    double SadSlant,
    double EyeScaleY,
    double CurlRotDeg,
    double CurlBobX,
    double CurlBobY,
    double CurlScale);
