/*
 * Writes a triangle mesh as a set of ASCII text files in one directory: the corner points, the
 * electrode point numbers, the per-triangle values, the triangles as point-number lines, and a
 * triangle smoothing matrix. WriteTo first gathers the distinct corners into a PointList.Builder
 * in first-seen order. Every later file refers to points by their 1-based position in that list,
 * so the list must be complete before those files are written. Numbers are written in invariant
 * culture with the "R" round-trip format, and every file opened here is overwritten rather than
 * appended to.
 */
using ImpedRender.Library.Rendering;
using ImpedRender.Library.Rendering.Coord;
using MathNet.Numerics.LinearAlgebra;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ImpedRender.Library.FileFormats
{
    public static class DatWriter
    {
        /// <summary>
        /// Scratch buffers for NumPointsShared. Both are overwritten on every call, so their
        /// contents only mean something during that call.
        /// </summary>
        private static readonly Descartes2D[] triangle1Points = new Descartes2D[3];
        private static readonly Descartes2D[] triangle2Points = new Descartes2D[3];

        /// <summary>
        /// A space is written only when the last non-empty piece does not end in whitespace and the
        /// next piece does not begin with it. Null or empty pieces after the first are skipped.
        /// Because of this, left-padded fields usually join with no extra space. For example,
        /// padded "    1.5" followed by "    2" gives "    1.5    2". A piece longer than its pad
        /// width has no leading blank, so a space is inserted before it.
        /// </summary>
        private static void WriteSeparatedByWhitespaces(TextWriter writer, params string[] array)
        {
            if (array == null || array.Length == 0)
            {
                return;
            }

            var lastNonNullNonEmpty = array[0];
            writer.Write(lastNonNullNonEmpty);
            for (var i = 1; i < array.Length; i++)
            {
                var current = array[i];
                if (string.IsNullOrEmpty(current))
                {
                    continue;
                }

                if (!char.IsWhiteSpace(lastNonNullNonEmpty[lastNonNullNonEmpty.Length - 1]) && !char.IsWhiteSpace(current[0]))
                {
                    writer.Write(' ');
                }

                writer.Write(current);
                lastNonNullNonEmpty = current;
            }
        }

        /// <summary>
        /// Writes one line per point, with X then Y, each right-aligned to 15 characters.
        /// </summary>
        public static void WritePointsTo(string filePath, Descartes2D[] points)
        {
            if (points == null || points.Length == 0)
            {
                throw new ArgumentException("No points to write!");
            }

            using (var writer = new StreamWriter(filePath, false, Encoding.ASCII))
            {
                foreach (var p in points)
                {
                    WriteSeparatedByWhitespaces(writer,
                        p.X.ToString("R", CultureInfo.InvariantCulture).PadLeft(15, ' '),
                        p.Y.ToString("R", CultureInfo.InvariantCulture).PadLeft(15, ' ')
                    );
                    writer.WriteLine();
                }
            }
        }

        /// <summary>
        /// Writes one value per line, in the same order as the array.
        /// </summary>
        public static void WriteResistancesTo(string filePath, float[] resistances)
        {
            using (var writer = new StreamWriter(filePath, false, Encoding.ASCII))
            {
                foreach (var p in resistances)
                {
                    writer.WriteLine(p.ToString("R", CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// The Triangles file is written twice: once under its own name and once as a copy under
        /// FileNames.TrianglesAfterEdgeDivision.
        /// </summary>
        public static void WriteTo(
            string directoryPath,
            Triangle2D<Descartes2D>[] triangles,
            float[] colorIndicatorsBeforeEdgeDivision,
            Descartes2D[] sensorPositionsInM)
        {
            string GetHaromszIndex(int index)
            {
                return index.ToString(CultureInfo.InvariantCulture).PadLeft(5, ' ');
            }

            var points = new PointList.Builder();

            // Converts the 0-based position in the builder into a 1-based point number. A corner
            // absent from the list would give 0. The points loop below adds every triangle corner,
            // so each corner here is found.
            string GetHaromszPoint(Descartes2D pt)
            {
                return GetHaromszIndex(points.IndexOf(pt, Rendering.Coord.Comparer.Descartes2D.Exact) + 1);
            }

            // Each value is cast to float before formatting, so the text carries float precision.
            // Values are right-aligned to 11 characters, with one matrix row per line.
            void WriteMatrix(string filePath, Matrix<double> m)
            {
                using (var writer = new StreamWriter(filePath, false, Encoding.ASCII))
                {
                    for (var y = 0; y < m.RowCount; y++)
                    {
                        WriteSeparatedByWhitespaces(writer,
                            Enumerable.Range(0, m.ColumnCount)
                                .Select(x => (float)m[y, x])
                                .Select(value => value.ToString("R", CultureInfo.InvariantCulture).PadLeft(11, ' '))
                                .ToArray()
                        );
                        writer.WriteLine();
                    }
                }
            }

            // Exact comparison drops repeated corners. A point shared by several triangles is
            // stored once, at the position where it was first seen.
            foreach (var triangle in triangles)
            {
                points.Add(triangle.Point1, Rendering.Coord.Comparer.Descartes2D.Exact);
                points.Add(triangle.Point2, Rendering.Coord.Comparer.Descartes2D.Exact);
                points.Add(triangle.Point3, Rendering.Coord.Comparer.Descartes2D.Exact);
            }

            WritePointsTo(Path.Combine(directoryPath, FileNames.Points), points.ToArray());
            using (var writer = new StreamWriter(Path.Combine(directoryPath, FileNames.Electrodes), false, Encoding.ASCII))
            {
                foreach (var electrodePointInM in sensorPositionsInM)
                {
                    // The nearest stored corner is taken, and a tie keeps the earlier point. An
                    // empty triangle array leaves the builder empty, and FindClosestPoint then
                    // throws.
                    points.FindClosestPoint(electrodePointInM, out var index, out var minDistance);

                    // A sensor must lie within a distance of less than 0.1 of some mesh corner, or
                    // the whole write is aborted. Files written before this point remain on disk.
                    if (minDistance >= 0.1)
                    {
                        throw new ArgumentException($"Sensor position not found: {electrodePointInM}! (next best: {points[index]} at distance {minDistance})");
                    }

                    writer.WriteLine((index + 1).ToString(CultureInfo.InvariantCulture));
                }
            }

            WriteResistancesTo(Path.Combine(directoryPath, FileNames.Resistances), colorIndicatorsBeforeEdgeDivision);

            using (var writer = new StreamWriter(Path.Combine(directoryPath, FileNames.Triangles), false, Encoding.ASCII))
            {
                // Triangle numbers written in the fourth column start at 1. Triangle i in the
                // array becomes number i + 1.
                var triangleIndexShift = 1;
                for (var i = 0; i < triangles.Length; i++)
                {
                    var t = triangles[i];

                    WriteSeparatedByWhitespaces(writer,
                        GetHaromszPoint(t.Point1),
                        GetHaromszPoint(t.Point2),
                        GetHaromszPoint(t.Point3),
                        GetHaromszIndex(i + triangleIndexShift)
                    );
                    writer.WriteLine();
                }
            }

            File.Copy(Path.Combine(directoryPath, FileNames.Triangles), Path.Combine(directoryPath, FileNames.TrianglesAfterEdgeDivision), true);

            // The matrix is n×n for n triangles. Rows and columns follow the order of the
            // triangles array.
            var B = GetSmoothingMatrix(triangles);
            WriteMatrix(Path.Combine(directoryPath, FileNames.SmoothingMatrix), B);
        }

        /// <summary>
        /// Builds B = D⁻¹(A − 3I) − I. A[i,j] is the number of corners triangles i and j share, and
        /// the diagonal is 3. D[i,i] counts 2 for each other triangle that shares exactly 2 corners
        /// with i, and 1 for each that shares exactly 1; i itself shares 3 and adds nothing. For
        /// example, a triangle with one edge neighbour and no corner neighbours gives sum = 2.
        /// It costs O(n²) comparisons.
        /// </summary>
        private static Matrix<double> GetSmoothingMatrix(Triangle2D<Descartes2D>[] triangles)
        {
            // A[i,j] counts the corners that triangles i and j share under exact comparison.
            var a = new MathNet.Numerics.LinearAlgebra.Double.DenseMatrix(triangles.Length);

            for (var i = 0; i < triangles.Length; i++)
            {
                for (var j = 0; j < triangles.Length; j++)
                {
                    a[i, j] = NumPointsShared(triangles[i], triangles[j]);
                }
            }

            var dInverse = new MathNet.Numerics.LinearAlgebra.Double.DenseMatrix(triangles.Length);

            for (var i = 0; i < triangles.Length; i++)
            {
                var sum = 0.0;
                for (var j = 0; j < triangles.Length; j++)
                {
                    // Each triangle shares 3 corners with itself, so it adds 0 here. The sum is 0
                    // only when no other triangle shares a corner; that row is then left at 0.
                    sum += 2 * di(a[i, j], 2) + di(a[i, j], 1);
                }
                // Worked example for two triangles that share one edge. A = [[3,2],[2,3]], each
                // sum is 2 and D⁻¹ = 0.5·I. D⁻¹(A−3I) = [[0,1],[1,0]], so B = [[−1,1],[1,−1]].
                dInverse[i, i] = sum == 0 ? 0 : 1 / sum;
            }

            var identity = MathNet.Numerics.LinearAlgebra.Double.DenseMatrix.CreateIdentity(triangles.Length);

            // Subtracting 3I clears the diagonal of A. Each remaining off-diagonal entry becomes
            // a[i,j]/sum. When no other triangle shares all three corners with i, row i of
            // D⁻¹(A−3I) sums to 1, so row i of B sums to 0. A triangle with no corner neighbours
            // gets a row with only −1 on the diagonal.
            return dInverse * (a - 3 * identity) - identity;
        }

        /// <summary>
        /// Counts every matching pair among the 3×3 corner pairs. For triangles with three distinct
        /// corners this gives 0 to 3, and comparing a triangle with itself gives 3.
        /// </summary>
        private static int NumPointsShared(Triangle2D<Descartes2D> t1, Triangle2D<Descartes2D> t2)
        {
            void CopyTo(Descartes2D[] array, Triangle2D<Descartes2D> t)
            {
                array[0] = t.Point1;
                array[1] = t.Point2;
                array[2] = t.Point3;
            }

            CopyTo(triangle1Points, t1);
            CopyTo(triangle2Points, t2);

            var ret = 0;

            var comparer = Rendering.Coord.Comparer.Descartes2D.Exact;
            for (var i = 0; i < triangle1Points.Length; i++)
            {
                for (var j = 0; j < triangle2Points.Length; j++)
                {
                    if (comparer.Equals(triangle1Points[i], triangle2Points[j]))
                    {
                        ret++;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns 1 when the two values are exactly equal and 0 otherwise. The shared counts
        /// passed in are small whole numbers, so exact comparison is enough.
        /// </summary>
        internal static double di(double d1, double d2) => d1 == d2 ? 1 : 0;
    }
}
