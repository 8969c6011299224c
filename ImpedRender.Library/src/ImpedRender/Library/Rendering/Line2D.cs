/*
 * Holds a 2D segment with a color at each end, and builds line sets from triangle arrays.
 * GetAllEdges turns each triangle into three edges. GetUniqueEdges and GetMergedLines both start
 * from that list and use IndexOf, which matches edges in either direction through HasSameEndPoints
 * and a caller-supplied point comparer. GetUniqueEdges keeps only the edges that occur once, while
 * GetMergedLines folds repeated edges into one and averages their end colors.
 */
namespace ImpedRender.Library.Rendering
{
    using System;
    using System.Collections.Generic;

    using Microsoft.Xna.Framework;

    public struct Line2D<TCoord> where TCoord : struct, Coord.ICoord2D<TCoord>
    {
        public Line2D(TCoord point1, Color color1, TCoord point2, Color color2)
        {
            this.Point1 = point1;
            this.Color1 = color1;

            this.Point2 = point2;
            this.Color2 = color2;
        }

        public Line2D(TCoord point1, TCoord point2, Color fill) : this(point1, fill, point2, fill)
        {
        }

        public TCoord Point1 { get; }

        public Color Color1 { get; }

        public TCoord Point2 { get; }

        public Color Color2 { get; }

        /// <summary>
        /// Prints only the two points; colors are left out.
        /// </summary>
        public override string ToString()
            => $"{{{Point1}}} {{{Point2}}}";

        /// <summary>
        /// One matching end is enough, and the comparer alone decides what counts as the same
        /// point.
        /// </summary>
        public bool HasEndPoint(TCoord pt, IEqualityComparer<TCoord> comparer)
        {
            if (comparer == null)
            {
                throw new ArgumentNullException(nameof(comparer));
            }

            return comparer.Equals(this.Point1, pt) || comparer.Equals(this.Point2, pt);
        }

        /// <summary>
        /// True when both ends of line are ends of this line in either order, so A–B matches B–A.
        /// </summary>
        public bool HasSameEndPoints(Line2D<TCoord> line, IEqualityComparer<TCoord> comparer)
        {
            if (comparer == null)
            {
                throw new ArgumentNullException(nameof(comparer));
            }

            return this.HasEndPoint(line.Point1, comparer) && this.HasEndPoint(line.Point2, comparer);
        }

        /// <summary>
        /// Swaps the ends together with their colors, so each color stays with its point.
        /// </summary>
        public Line2D<TCoord> Reverse()
            => new Line2D<TCoord>(Point2, Color2, Point1, Color1);

        /// <summary>
        /// Clamps the projection of point to the segment, so a point beyond an end is measured to
        /// that end. Example: v=(0,0), w=(2,0), p=(3,1) gives l2=4 and a ratio of 6/4, clamped to
        /// 1, so proj is w and the distance is 1.
        /// </summary>
        public float GetShortestDistanceTo(TCoord point)
        {
            // Inspired by https://stackoverflow.com/a/1501725

            float GetDistance(TCoord pt1, TCoord pt2)
                => pt1.Subtract(pt2).Length;

            var v = this.Point1;
            var w = this.Point2;
            var p = point;

            var l2 = w.Subtract(v).LengthSquared;

            // A zero-length segment would give 0/0, which is NaN, so the distance to its single
            // point is returned instead.
            if (l2 == 0f)
            {
                return GetDistance(p, v);
            }

            var t = Math.Max(0f, Math.Min(1f, p.Subtract(v).Dot(w.Subtract(v)) / l2));

            var proj = v.Add(w.Subtract(v).Multiply(t));

            return GetDistance(p, proj);
        }

        /// <summary>
        /// A count of -1 takes the whole array length, which passes the range check only when
        /// startIndex is 0. Triangle k of the segment yields edges 3k to 3k+2: Point1→Point2,
        /// Point2→Point3 and Point3→Point1, each end keeping its vertex fill.
        /// </summary>
        public static Line2D<TCoord>[] GetAllEdges(Triangle2D<TCoord>[] triangles, int startIndex = 0, int count = -1)
        {
            if (count == -1)
            {
                count = triangles?.Length ?? 0;
            }
            else if (count < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }

            int totalLength = triangles?.Length ?? 0;

            if (startIndex < 0 || (startIndex + count) > totalLength)
            {
                throw new ArgumentException(
                    $"Invalid array segment! ({nameof(startIndex)}: {startIndex}; {nameof(count)}: {count}; {nameof(triangles)}: {totalLength})");
            }

            // A null array reaches this point only with startIndex 0, and it yields null rather
            // than an empty array.
            if (triangles == null)
            {
                return null;
            }

            var result = new Line2D<TCoord>[count * 3];

            for (int i = startIndex; i < (startIndex + count); i++)
            {
                var tri = triangles[i];

                var index = (i - startIndex) * 3;

                result[index + 0] = new Line2D<TCoord>(tri.Point1, tri.Fill1, tri.Point2, tri.Fill2);
                result[index + 1] = new Line2D<TCoord>(tri.Point2, tri.Fill2, tri.Point3, tri.Fill3);
                result[index + 2] = new Line2D<TCoord>(tri.Point3, tri.Fill3, tri.Point1, tri.Fill1);
            }

            return result;
        }

        /// <summary>
        /// Searches forward from startIndex for the first edge with the same ends as l in either
        /// direction, and returns -1 if none matches; a count of -1 means the rest of the list.
        /// </summary>
        private static int IndexOf(IList<Line2D<TCoord>> lines, Line2D<TCoord> l, IEqualityComparer<TCoord> comparer, int startIndex = 0, int count = -1)
        {
            if (lines == null)
            {
                throw new ArgumentNullException(nameof(lines));
            }

            if (count == -1)
            {
                count = lines.Count - startIndex;
            }

            if (startIndex < 0 || count < 0 || (startIndex + count) > lines.Count)
            {
                throw new ArgumentException(
                    $"Invalid array segment! ({nameof(startIndex)}: {startIndex}; {nameof(count)}: {count}; {nameof(lines)}: {lines.Count})");
            }

            if (comparer == null)
            {
                throw new ArgumentNullException(nameof(comparer));
            }

            for (int i = startIndex; i < (startIndex + count); i++)
            {
                if (lines[i].HasSameEndPoints(l, comparer))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Drops every copy of a shared edge. Triangles ABC and ABD give six edges; A–B and B–A
        /// cancel, which leaves the four outer edges. Each edge rescans the full list, so the cost
        /// grows with the square of the edge count.
        /// </summary>
        public static Line2D<TCoord>[] GetUniqueEdges(Triangle2D<TCoord>[] triangles, IEqualityComparer<TCoord> comparer, int startIndex = 0, int count = -1)
        {
            var all = GetAllEdges(triangles, startIndex, count);

            var result = new List<Line2D<TCoord>>();

            for (int i = 0; i < all.Length; i++)
            {
                var cur = all[i];

                bool existsSameOtherLine = false;

                // The search restarts after each hit because the first hit can be edge i itself;
                // only a match at another index marks a duplicate.
                for (var j = IndexOf(all, cur, comparer); j != -1; j = IndexOf(all, cur, comparer, j + 1))
                {
                    if (j != i) // skip current edge
                    {
                        existsSameOtherLine = true;
                        break;
                    }
                }

                if (!existsSameOtherLine)
                {
                    result.Add(cur);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Keeps one edge per pair of ends, in order of first appearance and in the direction of
        /// that first copy; later copies are blended into it.
        /// </summary>
        public static Line2D<TCoord>[] GetMergedLines(Triangle2D<TCoord>[] triangles, IEqualityComparer<TCoord> comparer, int startIndex = 0, int count = -1)
        {
            var all = GetAllEdges(triangles, startIndex, count);

            var result = new List<Line2D<TCoord>>();

            foreach (var cur in all)
            {
                var index = IndexOf(result, cur, comparer);

                if (index == -1)
                {
                    // Add
                    result.Add(cur);
                }
                else
                {
                    // Merge
                    result[index] = Merge(result[index], cur, comparer);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// If the first points differ, l2 is treated as reversed, so its Color2 blends into l1's
        /// Color1. With three or more copies, each later copy gets half the weight of the running
        /// result, so the blend is not an even mean.
        /// </summary>
        private static Line2D<TCoord> Merge(Line2D<TCoord> l1, Line2D<TCoord> l2, IEqualityComparer<TCoord> comparer)
        {
            if (comparer.Equals(l1.Point1, l2.Point1))
            {
                return new Line2D<TCoord>(
                    l1.Point1, Merge(l1.Color1, l2.Color1),
                    l1.Point2, Merge(l1.Color2, l2.Color2));
            }
            else
            {
                return new Line2D<TCoord>(
                    l1.Point1, Merge(l1.Color1, l2.Color2),
                    l1.Point2, Merge(l1.Color2, l2.Color1));
            }
        }

        /// <summary>
        /// Averages each channel in int, so sums up to 510 do not wrap; integer division drops the
        /// half, so 255 and 0 give 127.
        /// </summary>
        private static Color Merge(Color c1, Color c2)
            => new Color(
                (byte)((c1.R + c2.R) / 2),
                (byte)((c1.G + c2.G) / 2),
                (byte)((c1.B + c2.B) / 2),
                (byte)((c1.A + c2.A) / 2));
    }
}
