/*
 * Chooses the contiguous range of cards to render for a scroll position, where 1 (or NaN) maps to
 * the first cards and 0 to the last. Example: 10 cards, window 4 and position 0.5 give first =
 * round(0.5×6) = 3, so cards 3 up to 7.
 */
using System;


namespace DraveVan.PhoneTile;

public static class EconomicsViewport
{
public static (int First, int Exclusive) GetWindow(
    int cardCount,
    float verticalNormalizedPosition,
    int windowSize)
{
    if (cardCount <= 0) return (0, 0);
    int size = Math.Min(cardCount, Math.Max(1, windowSize));
    float position = float.IsNaN(verticalNormalizedPosition)
        ? 1f
        : Math.Clamp(verticalNormalizedPosition, 0f, 1f);
    int maxFirst = cardCount - size;
    int first = (int)Math.Round((1f - position) * maxFirst, MidpointRounding.AwayFromZero);
    return (first, first + size);
}
}
