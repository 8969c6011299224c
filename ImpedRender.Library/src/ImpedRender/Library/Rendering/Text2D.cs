/*
 * Holds one piece of text to draw, with its alignment, screen position and color, checked when it
 * is built.
 */
using System;

namespace ImpedRender.Library.Rendering
{
    using Microsoft.Xna.Framework;

    public struct Text2D<TCoord> where TCoord : struct, Coord.ICoord2D<TCoord>
    {
        /// <summary>
        /// Rejects null, empty or whitespace-only text, and any alignment not declared in Origin2D;
        /// TCoord is used by no member.
        /// </summary>
        public Text2D(string text, Origin2D alignment, Coord.Screen2D position, Color foreground)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new ArgumentException("Text is empty: there is nothing to render!");
            }

            if (!Enum.IsDefined(typeof(Origin2D), alignment))
            {
                throw new ArgumentException("Invalid parameter: alignment!");
            }

            this.Text = text;
            this.Alignment = alignment;
            this.Position = position;
            this.Foreground = foreground;
        }

        public string Text { get; }

        public Origin2D Alignment { get; }

        public Coord.Screen2D Position { get; }

        public Color Foreground { get; }
    }
}
