/*
 * A picture-space point with the same arithmetic as the other coordinate types. Its values come
 * from NormDescartes2D.ToNormScreen, and TriangleRenderer turns them into pixels with a scale and
 * an offset.
 */
using System;
using System.Globalization;

namespace ImpedRender.Library.Rendering.Coord
{
    /// <summary>
    /// The unit box [0,1]² of the picture, origin at the top-left corner, y down.
    /// </summary>
    public struct NormScreen2D : ICoord2D<NormScreen2D>
    {
        public NormScreen2D(float x, float y)
        {
            this.X = x;
            this.Y = y;
        }

        public float X { get; }

        public float Y { get; }

        public float LengthSquared => this.X * this.X + this.Y * this.Y;

        public float Length => (float)Math.Sqrt(this.LengthSquared);

        public NormScreen2D Add(NormScreen2D other) => new NormScreen2D(this.X + other.X, this.Y + other.Y);

        public NormScreen2D Subtract(NormScreen2D other) => new NormScreen2D(this.X - other.X, this.Y - other.Y);

        public NormScreen2D Multiply(float factor) => new NormScreen2D(this.X * factor, this.Y * factor);

        /// <summary>
        /// The dot product is 0 for perpendicular directions, e.g. (1; 0)·(0; 1), and (0.5;
        /// 0.5)·(1; 1) gives 1.
        /// </summary>
        public float Dot(NormScreen2D other) => this.X * other.X + this.Y * other.Y;

        /// <summary>
        /// Uses the invariant culture and round-trip format, like the other coordinate types.
        /// </summary>
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:R}; {1:R})", this.X, this.Y);
    }
}
