/*
 * Holds mesh points keyed by 1-based numbers, kept sorted so that number k sits at array position
 * k − 1. The array constructor numbers the points 1..n in order. The tuple constructor accepts
 * numbers in any order but requires them to be exactly 1..n. The nested Builder collects distinct
 * points one by one in insertion order. Unlike the outer class, the Builder is indexed from 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ImpedRender.Library.Rendering.Coord;

namespace ImpedRender.Library.FileFormats
{
    public class PointList
    {
        public PointList(Descartes2D[] items)
        {
            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }

            // The point at array position 0 gets number 1.
            Items = items.Select((pt, i) => (i + 1, pt)).ToArray();
        }

        public PointList((int, Descartes2D)[] items)
        {
            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }

            // Distinct numbers whose sorted first value is 1 and last value is the count must be
            // exactly 1..n. For example, {3,1,2} passes, while {1,2,4} fails because the last
            // value 4 is not 3. With an empty array, Items[0] throws IndexOutOfRangeException
            // before this message is reached.
            var indexes = new HashSet<int>(items.Select(tuple => tuple.Item1));
            if (indexes.Count != items.Length)
            {
                throw new ArgumentException("Indexes are not unique!");
            }

            Items = items.OrderBy(tuple => tuple.Item1).ToArray();

            if (Items[0].Item1 != 1 || Items[Items.Length - 1].Item1 != Items.Length)
            {
                throw new ArgumentException("Indexes are not continuous, or do not start from with 1!");
            }
        }

        public (int, Descartes2D)[] Items { get; }

        /// <summary>
        /// Relies on the sort done in the constructors. For example, this[1] returns the point at
        /// Items[0].
        /// </summary>
        public Descartes2D this[int index] => GetIndex(Items, index).Item2;

        public Descartes2D[] ToPointArray() => Items.Select(tuple => tuple.Item2).ToArray();

        /// <summary>
        /// Each requested number is 1-based and range-checked, and the results come back in request
        /// order.
        /// </summary>
        public Descartes2D[] SelectPoints(params int[] indexes) => SelectPoints(ToPointArray(), indexes);

        private static T GetIndex<T>(T[] points, int index)
        {
            if (points == null)
            {
                throw new ArgumentNullException(nameof(points));
            }
            // Valid numbers are 1 to Length inclusive.
            if (index < 1 || index > points.Length)
            {
                throw new ArgumentOutOfRangeException($"Invalid index: {index}! (min: 1; max: {points.Length})");
            }

            return points[index - 1];
        }

        /// <summary>
        /// A null index list gives null rather than an empty array.
        /// </summary>
        public static T[] SelectPoints<T>(T[] points, params int[] indexes)
        {
            if (indexes == null)
            {
                return null;
            }

            var returned = new T[indexes.Length];
            for (var i = 0; i < indexes.Length; i++)
            {
                returned[i] = GetIndex(points, indexes[i]);
            }

            return returned;
        }

        /// <summary>
        /// Enumerates the points in insertion order.
        /// </summary>
        public class Builder : IEnumerable<Descartes2D>
        {
            public IEnumerator<Descartes2D> GetEnumerator()
            {
                return points.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            private readonly List<Descartes2D> points = new List<Descartes2D>();
            public Descartes2D this[int index] => points[index];

            /// <summary>
            /// Linear scan that returns the first 0-based match, or −1 when there is none.
            /// </summary>
            public int IndexOf<T>(Descartes2D pt, T comparer) where T : IEqualityComparer<Descartes2D>
            {
                for (var i = 0; i < points.Count; i++)
                {
                    if (comparer.Equals(points[i], pt))
                    {
                        return i;
                    }
                }

                return -1;
            }

            /// <summary>
            /// Uses a strict less-than comparison, so of several equally close points the lowest
            /// index wins. The distance is the length of the difference vector.
            /// </summary>
            public void FindClosestPoint(Descartes2D pointToFind, out int indexOfPointFound, out float minDistance)
            {
                if (points.Count == 0)
                {
                    throw new InvalidOperationException("No points to search!");
                }

                indexOfPointFound = 0;
                minDistance = (points[0] - pointToFind).Length;

                for (var i = 1; i < points.Count; i++)
                {
                    var distance = (points[i] - pointToFind).Length;
                    if (distance < minDistance)
                    {
                        indexOfPointFound = i;
                        minDistance = distance;
                    }
                }
            }

            /// <summary>
            /// Skips a point the comparer already finds in the list. Each add costs a full scan, so
            /// adding n points costs O(n²) comparisons.
            /// </summary>
            public void Add<T>(Descartes2D pt, T comparer) where T : IEqualityComparer<Descartes2D>
            {
                if (IndexOf(pt, comparer) == -1)
                {
                    points.Add(pt);
                }
            }

            public Descartes2D[] ToArray()
            {
                return points.ToArray();
            }
        }
    }
}
