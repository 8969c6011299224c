namespace ImpedRender.Library.Rendering
{
    using Microsoft.Xna.Framework;

    /// <summary>
    /// A triangle with a colour at each corner, drawn with the colours blended between the corners.
    /// </summary>
    public struct Triangle2D<TCoord> where TCoord : struct, Coord.ICoord2D<TCoord>
    {
        public Triangle2D(TCoord point1, Color color1, TCoord point2, Color color2, TCoord point3, Color color3)
        {
            this.Point1 = point1;
            this.Fill1 = color1;

            this.Point2 = point2;
            this.Fill2 = color2;

            this.Point3 = point3;
            this.Fill3 = color3;
        }

        public Triangle2D(TCoord point1, TCoord point2, TCoord point3, Color fill) : this(point1, fill, point2, fill, point3, fill)
        {
        }

        public TCoord Point1 { get; }

        public Color Fill1 { get; }

        public TCoord Point2 { get; }

        public Color Fill2 { get; }

        public TCoord Point3 { get; }

        public Color Fill3 { get; }

        public override string ToString()
            => $"{{{Point1}}} {{{Point2}}} {{{Point3}}}";

        /// <summary>
        /// True when the point lies inside the triangle or on one of its edges, whatever the winding.
        /// </summary>
        public bool Contains(TCoord point)
        {
            float Cross(TCoord a, TCoord b)
                => (b.X - a.X) * (point.Y - a.Y) - (b.Y - a.Y) * (point.X - a.X);

            var d1 = Cross(this.Point1, this.Point2);
            var d2 = Cross(this.Point2, this.Point3);
            var d3 = Cross(this.Point3, this.Point1);

            var hasNegative = d1 < 0 || d2 < 0 || d3 < 0;
            var hasPositive = d1 > 0 || d2 > 0 || d3 > 0;

            return !(hasNegative && hasPositive);
        }
    }
}
