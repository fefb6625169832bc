/*
 * Declares three separate enums for the mascot: its animation, facial expression and body shape.
 */
namespace EllaRa.Core.Ui;

/// <summary>Animations of the mascot.</summary>
public enum BloubAnimation
{
    /// <summary>
    /// As in each enum here, members take implicit values from zero in declaration order, so
    /// inserting or reordering one renumbers every later member.
    /// </summary>
    Idle,
    Thinking,
    Wink,
    Wide,
    Notify,
    Sleep,
    Play,
    Orbit,
    Swirl,
    Comet,
    Working,
    Talking,
    Waiting,
    Listening,
    TickTock,
    Tour,
    Visit,
}

/// <summary>Facial expressions of the mascot.</summary>
public enum BloubExpression
{
    Neutre,
    Attentif,
    Surpris,
    Excite,
    Heureux,
    Hilare,
    Colere,
    Triste,
    Effraye,
    Mefiant,
    Confus,
    Curieux,
    Fier,
    Timide,
    Blase,
    Somnolent,
    Front,
}

/// <summary>Body shapes of the mascot.</summary>
public enum BloubShape
{
    Cercle,
    Galet,
    Squircle,
    Capsule,
    Triangle,
    Hexagone,
    Nuage,
    Goutte,
}
