namespace EllaRa.Core.Ui;

/// <summary>Noimage animations available to Blou.</summary>
public enum BloubAnimation
{
    Idle,
    Saut,
    Rotation,
    Bounce,
    Fusee,
    Glide,
    Thinking,
    Error,
    Sleep,
    Spin,
    Dance,
    Headbang,
}

/// <summary>Canonical Blou expressions.</summary>
public enum BloubExpression
{
    Neutre,
    Attention,
    Idee,
    Colere,
    Danse,
    Dodo,
    Espoir,
    Nonchalant,
    Petrifie,
    Colle,
    Nostalgie,
    Stresse,
    Concentre,
}

/// <summary>Animation and expression requested by a rendering surface.</summary>
public readonly record struct BloubMood(BloubAnimation Animation, BloubExpression Expression)
{
    public static readonly BloubMood Neutral = new(BloubAnimation.Idle, BloubExpression.Neutre);
    public static BloubMood Face(BloubExpression expression) => new(BloubAnimation.Idle, expression);
    public static BloubMood Anim(BloubAnimation animation) => new(animation, BloubExpression.Neutre);
}
