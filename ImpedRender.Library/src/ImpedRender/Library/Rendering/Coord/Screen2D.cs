/*
 * Pixel positions on the render surface, with vector arithmetic, rounding and conversion to the
 * XNA Vector2 that drawing calls take. Round uses Math.Round's default round-half-to-even rule, so
 * 2.5 becomes 2 and 3.5 becomes 4.
 */
using System;
using System.Globalization;

namespace ImpedRender.Library.Rendering.Coord
{
    /// <summary>
    /// Render surface pixels, origin at the top-left corner, y down.
    /// </summary>
    public struct Screen2D : ICoord2D<Screen2D>
    {
        public Screen2D(float x, float y)
        {
            this.X = x;
            this.Y = y;
        }

        public float X { get; }

        public float Y { get; }

        public float LengthSquared => this.X * this.X + this.Y * this.Y;

        public float Length => (float)Math.Sqrt(this.LengthSquared);

        public Screen2D Add(Screen2D other) => new Screen2D(this.X + other.X, this.Y + other.Y);

        public Screen2D Subtract(Screen2D other) => new Screen2D(this.X - other.X, this.Y - other.Y);

        public Screen2D Multiply(float factor) => new Screen2D(this.X * factor, this.Y * factor);

        public float Dot(Screen2D other) => this.X * other.X + this.Y * other.Y;

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:R}; {1:R})", this.X, this.Y);

        /// <summary>
        /// Adds component by component: an offset of (10; 20) plus (0.5; 0.25) gives (10.5; 20.25).
        /// </summary>
        public static Screen2D operator +(Screen2D a, Screen2D b) => a.Add(b);

        /// <summary>
        /// Rounds both components to whole pixels.
        /// </summary>
        public Screen2D Round() => new Screen2D((float)Math.Round(this.X), (float)Math.Round(this.Y));

        /// <summary>
        /// Keeps fractional pixels as they are, so call Round first to get whole-pixel positions.
        /// </summary>
        public Microsoft.Xna.Framework.Vector2 ToVector2() => new Microsoft.Xna.Framework.Vector2(this.X, this.Y);
    }
}
