using System;
using System.Globalization;

namespace ImpedRender.Library.Rendering.Coord
{
    /// <summary>
    /// World coordinates scaled into the unit box [0,1]², y up.
    /// </summary>
    public struct NormDescartes2D : ICoord2D<NormDescartes2D>
    {
        public NormDescartes2D(float x, float y)
        {
            this.X = x;
            this.Y = y;
        }

        public float X { get; }

        public float Y { get; }

        public float LengthSquared => this.X * this.X + this.Y * this.Y;

        public float Length => (float)Math.Sqrt(this.LengthSquared);

        public NormDescartes2D Add(NormDescartes2D other) => new NormDescartes2D(this.X + other.X, this.Y + other.Y);

        public NormDescartes2D Subtract(NormDescartes2D other) => new NormDescartes2D(this.X - other.X, this.Y - other.Y);

        public NormDescartes2D Multiply(float factor) => new NormDescartes2D(this.X * factor, this.Y * factor);

        public float Dot(NormDescartes2D other) => this.X * other.X + this.Y * other.Y;

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:R}; {1:R})", this.X, this.Y);

        /// <summary>
        /// Flips y, so the top of the unit box (y = 1) becomes the top of the picture (y = 0).
        /// </summary>
        public NormScreen2D ToNormScreen() => new NormScreen2D(this.X, 1f - this.Y);

        /// <summary>
        /// Pixel position of the point in a picture of scale × scale pixels whose top-left corner is at offset.
        /// </summary>
        public Screen2D ToScreen(float scale, Screen2D offset)
        {
            var n = this.ToNormScreen();
            return new Screen2D(offset.X + n.X * scale, offset.Y + n.Y * scale);
        }
    }
}
