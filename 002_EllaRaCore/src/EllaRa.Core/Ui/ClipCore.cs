namespace EllaRa.Core.Ui;

/// <summary>
/// Snapshot of one keyframe (or one set of channels) at a given
/// playhead time.
/// </summary>
public readonly record struct BloubClipPose(
    double RotX,
    double RotY,
    double RotZ,
    double PosX,
    double PosY,
    double Zoom,
    double Lids,
    BloubExpression Face,
    BloubExpression FaceFrom,
    double FaceMix,
    double Blink);

/// <summary>
/// Clip definition: a named clip with its duration and one key track
/// per channel.
/// </summary>
public sealed record BloubClip(
    string Name,
    double Duration,
    BloubKey[] Position,
    BloubKey[] Rotation,
    BloubKey[] Scale,
    BloubKey[] Lids,
    BloubFaceKey[] Expression);
