/*
 * An immutable world-space point or vector. Each arithmetic method returns a new value and leaves
 * this one unchanged, and the operators forward to those methods.
 */
using System;
using System.Globalization;

namespace ImpedRender.Library.Rendering.Coord
{
    /// <summary>
    /// World coordinates, Cartesian (y up): metres, or centimetres in the sensor layout shapes.
    /// </summary>
    public struct Descartes2D : ICoord2D<Descartes2D>
    {
        public Descartes2D(float x, float y)
        {
            this.X = x;
            this.Y = y;
        }

        public float X { get; }

        public float Y { get; }

        /// <summary>
        /// Leaves out the square root, so compare it with a squared distance: (3; 4) gives 25, and
        /// Length gives 5.
        /// </summary>
        public float LengthSquared => this.X * this.X + this.Y * this.Y;

        public float Length => (float)Math.Sqrt(this.LengthSquared);

        public Descartes2D Add(Descartes2D other) => new Descartes2D(this.X + other.X, this.Y + other.Y);

        public Descartes2D Subtract(Descartes2D other) => new Descartes2D(this.X - other.X, this.Y - other.Y);

        public Descartes2D Multiply(float factor) => new Descartes2D(this.X * factor, this.Y * factor);

        public float Dot(Descartes2D other) => this.X * other.X + this.Y * other.Y;

        /// <summary>
        /// The invariant culture always writes a decimal point, and the round-trip format keeps
        /// enough digits to read the value back, e.g. (1.5; -2).
        /// </summary>
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:R}; {1:R})", this.X, this.Y);

        public static Descartes2D operator -(Descartes2D a, Descartes2D b) => a.Subtract(b);

        public static Descartes2D operator *(Descartes2D a, float factor) => a.Multiply(factor);
    }
}
