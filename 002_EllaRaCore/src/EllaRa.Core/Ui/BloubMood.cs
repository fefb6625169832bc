/*
 * Pairs an animation with an expression; the factories fill the other half with Idle or Neutre, so
 * callers set only one.
 */
namespace EllaRa.Core.Ui;

/// <summary>Animation and expression requested by a rendering surface.</summary>
public readonly record struct BloubMood(BloubAnimation Animation, BloubExpression Expression)
{
    public static readonly BloubMood Neutral = new(BloubAnimation.Idle, BloubExpression.Neutre);
    public static BloubMood Face(BloubExpression expression) => new(BloubAnimation.Idle, expression);
    public static BloubMood Anim(BloubAnimation animation) => new(animation, BloubExpression.Neutre);
}
