/*
 * Equality of Descartes2D and NormScreen2D points by exact component match, for anything that
 * takes an IEqualityComparer, such as a dictionary or Distinct. Each comparer is reached only
 * through its single Exact instance.
 */
using System;
using System.Collections.Generic;

namespace ImpedRender.Library.Rendering.Coord
{
    /// <summary>
    /// Equality comparers of the coordinate types; Exact compares X and Y with ==.
    /// </summary>
    public static class Comparer
    {
        /// <summary>
        /// The nested class has the same name as the struct it compares, so the struct is written
        /// out with its full global:: path.
        /// </summary>
        public sealed class Descartes2D : IEqualityComparer<global::ImpedRender.Library.Rendering.Coord.Descartes2D>
        {
            public static readonly Descartes2D Exact = new Descartes2D();

            private Descartes2D()
            {
            }

            /// <summary>
            /// Points are equal only when both X and Y match exactly, so (1; 2) and (1; 2.0001)
            /// count as different.
            /// </summary>
            public bool Equals(global::ImpedRender.Library.Rendering.Coord.Descartes2D a, global::ImpedRender.Library.Rendering.Coord.Descartes2D b)
                => a.X == b.X && a.Y == b.Y;

            public int GetHashCode(global::ImpedRender.Library.Rendering.Coord.Descartes2D obj)
                => HashCode.Combine(obj.X, obj.Y);
        }

        public sealed class NormScreen2D : IEqualityComparer<global::ImpedRender.Library.Rendering.Coord.NormScreen2D>
        {
            public static readonly NormScreen2D Exact = new NormScreen2D();

            private NormScreen2D()
            {
            }

            public bool Equals(global::ImpedRender.Library.Rendering.Coord.NormScreen2D a, global::ImpedRender.Library.Rendering.Coord.NormScreen2D b)
                => a.X == b.X && a.Y == b.Y;

            public int GetHashCode(global::ImpedRender.Library.Rendering.Coord.NormScreen2D obj)
                => HashCode.Combine(obj.X, obj.Y);
        }
    }
}
