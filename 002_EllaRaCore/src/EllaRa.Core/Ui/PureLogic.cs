/*
 * Two immutable records hold avatar description values, compared by value, and contain no logic of
 * their own.
 */
namespace EllaRa.Core.Ui;

/// <summary>
/// ShapeIndex is nullable, so a parsed avatar may carry no shape.
/// </summary>
public sealed record ParsedBotAvatar(string Color, int? ShapeIndex, bool IsImage, string ImageUrl);

public sealed record GrokAvatarSpec(
    string Identity,
    GrokColorDef ColorDef,
    long Seed,
    int ShapeFamily,
    int EyePattern,
    int EyeRotateDeg,
    double MorphDurationS,
    string PathA,
    string PathB);

