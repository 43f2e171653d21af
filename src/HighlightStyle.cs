/*
 * Holds the look of a highlight (fill color, bold, an optional font color and whether it is drawn
 * on top) as a value that compares field by field.
 */
using System;

namespace ZenraRo
{
    // Equality and the hash code go by the fields.
    internal struct HighlightStyle : IEquatable<HighlightStyle>
    {
        public int FillColor;
        public bool Bold;
        public bool UseFontColor;
        public int FontColor;
        public bool PlaceOnTop;

        public bool Equals(HighlightStyle other)
        {
            return FillColor == other.FillColor && Bold == other.Bold
                && UseFontColor == other.UseFontColor && FontColor == other.FontColor
                && PlaceOnTop == other.PlaceOnTop;
        }

        public override bool Equals(object obj)
        {
            return obj is HighlightStyle && Equals((HighlightStyle)obj);
        }

        public override int GetHashCode()
        {
            // Each flag gets its own bit and FontColor is shifted once, so equal fill and font
            // colors do not cancel out: FillColor 5, FontColor 5 and Bold alone give 5 ^ 10 ^ 2 =
            // 13.
            return (FillColor ^ (FontColor << 1) ^ (Bold ? 2 : 0) ^ (UseFontColor ? 4 : 0)
                 ^ (PlaceOnTop ? 8 : 0));
        }
    }
}
