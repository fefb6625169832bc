using System;
using System.Windows;
using System.Windows.Controls;
using EllaRa.Core.Workspace;

namespace EllaRa.App.Views;

/// <summary>
/// The vertical screen: the first child is the card, the rest form a stack
/// below it. The stack is measured at the column's width; the card claims the
/// height left after the stack, sized by `ScreenShell.Grow`.
/// </summary>
public sealed class ScreenColumn : Panel
{
    /// <summary>
    /// Set by MeasureOverride and read by ArrangeOverride, so arrange uses the card size from the
    /// last measure pass.
    /// </summary>
    double _cardSlot, _cardWidth;

    protected override Size MeasureOverride(Size constraint)
    {
        var children = InternalChildren;
        if (children.Count == 0) return new Size(0, 0);

        // An unbounded width, as inside a horizontal ScrollViewer, falls back to 320 so the stack
        // and card still get a finite width.
        var width = double.IsNaN(constraint.Width) || double.IsInfinity(constraint.Width) ? 320 : constraint.Width;
        var stack = 0.0;
        for (var i = 1; i < children.Count; i++)
        {
            var child = children[i];
            child.Measure(new Size(width, double.PositiveInfinity));
            stack += child.DesiredSize.Height;
        }

        var card = children[0];
        var margin = (card as FrameworkElement)?.Margin ?? new Thickness();
        // With unbounded height the card gets infinity; otherwise it gets what is left after the
        // stack and its own vertical margins, floored at 0.
        var available = double.IsInfinity(constraint.Height) || double.IsNaN(constraint.Height)
            ? double.PositiveInfinity
            : Math.Max(0, constraint.Height - stack - margin.Top - margin.Bottom);

        var (cardWidth, cardHeight) = ScreenShell.Grow(width - margin.Left - margin.Right, available);
        // The slot includes the card's margins, so the stack starts below them.
        _cardSlot = cardHeight + margin.Top + margin.Bottom;
        _cardWidth = cardWidth + margin.Left + margin.Right;
        card.Measure(new Size(_cardWidth, _cardSlot));
        return new Size(width, _cardSlot + stack);
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        var children = InternalChildren;
        if (children.Count == 0) return arrangeSize;

        // The card is centred at its measured width; the stack runs the
        // full width below.
        var card = children[0];
        // Clamped so a card measured wider than the final width never overflows; the excess
        // centring offset then becomes 0.
        var width = Math.Min(_cardWidth, arrangeSize.Width);
        card.Arrange(new Rect((arrangeSize.Width - width) / 2, 0, width, _cardSlot));

        var y = _cardSlot;
        for (var i = 1; i < children.Count; i++)
        {
            var child = children[i];
            var height = child.DesiredSize.Height;
            child.Arrange(new Rect(0, y, arrangeSize.Width, height));
            y += height;
        }
        return arrangeSize;
    }
}
