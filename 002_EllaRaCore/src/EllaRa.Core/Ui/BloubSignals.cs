namespace EllaRa.Core.Ui;

/// <summary>The transitory facts about an edac that the mood is read from, as the host sees them. <see cref="BloubMoodPolicy"/> is
/// where they become a mood.</summary>
/// <remarks>Each of them is a single boolean and a fact, so when two of them hold at once one of them has to be shown and the other
/// one has to wait, which is what the order in <see cref="BloubMoodPolicy.Of"/> is for.</remarks>
/// <param name="Activity">What the edac is doing while busy, and null when it is doing nothing. Reading, running, browsing and
/// writing show the working animation, asking shows the waiting one and a pending review shows excitement.</param>
public readonly record struct BloubSignals(
    bool Busy = false,
    bool Streaming = false,
    bool UsingTool = false,
    bool NeedsYou = false,
    bool Failed = false,
    bool NetworkDown = false,
    bool Unread = false,
    bool JustFinished = false,
    bool Offline = false,
    bool LongOffline = false,
    bool Archived = false,
    string? Activity = null);

/// <summary>The one decision in the project that maps a situation to a mood, so the host only reports facts and never writes a mood down.</summary>
public static class BloubMoodPolicy
{
    /// <summary>How long the happy reaction lasts before settling back.</summary>
    public static readonly TimeSpan HappyFor = TimeSpan.FromSeconds(3);

    /// <remarks>Order is the whole point of this method. An archived dot stays down even when a message lands on it, which is why
    /// archived comes before everything; needing help beats being busy, so a permission prompt is not hidden under thinking. Being
    /// offline or busy beats a failure.</remarks>
    public static BloubMood Of(BloubSignals s)
    {
        if (s.Archived || s.LongOffline) return s.LongOffline ? BloubMood.Anim(BloubAnimation.Sleep) : BloubMood.Face(BloubExpression.Somnolent);
        if (s.Offline) return BloubMood.Face(BloubExpression.Somnolent);

        if (s.NetworkDown) return BloubMood.Face(BloubExpression.Confus);
        if (s.NeedsYou) return BloubMood.Face(BloubExpression.Excite);

        if (s.Busy || s.Streaming || s.UsingTool)
        {
            //< A tool in use shows curiosity, whatever the activity.
            if (s.UsingTool) return BloubMood.Face(BloubExpression.Curieux);

            return s.Activity switch
            {
                "reading" or "running" or "browsing" or "writing" => BloubMood.Anim(BloubAnimation.Working),
                "asking" => BloubMood.Anim(BloubAnimation.Waiting),
                "waiting_review" => BloubMood.Face(BloubExpression.Excite),
                _ => s.Streaming ? BloubMood.Anim(BloubAnimation.Talking) : BloubMood.Anim(BloubAnimation.Thinking),
            };
        }

        if (s.Failed) return BloubMood.Face(BloubExpression.Triste);
        if (s.JustFinished) return BloubMood.Face(BloubExpression.Heureux);

        //< Unread shows the notify animation, with no expression stacked on it.
        return s.Unread ? BloubMood.Anim(BloubAnimation.Notify) : BloubMood.Neutral;
    }
}
