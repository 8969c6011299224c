/*
 * Loads an electrode mesh from a directory of whitespace-separated text files: node coordinates,
 * electrode node indexes, triangle vertex indexes and one resistance per triangle. Every parser
 * reads the whole file and matches each line against an anchored regex. It skips blank lines,
 * throws FormatException on any other mismatch, and returns null when its file is absent. ReadFrom
 * runs the parsers in turn and passes a second copy of the points through ScaleInsideUnitBox and
 * Center. It resolves the same triangle indexes against both point sets, pairs triangles with
 * resistances by position, and returns null as soon as a required input is missing or empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ImpedRender.Library.Rendering.Coord;
using static ImpedRender.Library.Rendering.Coord.Coord;

namespace ImpedRender.Library.FileFormats
{
    public static class DatReader
    {
        /// <summary>
        /// Result of ReadFrom: triangles and sensor positions, each in raw and in normalized
        /// coordinates. The arrays are stored as passed, not copied, so later changes by the caller
        /// show through here.
        /// </summary>
        public class Data
        {
            /// <summary>
            /// Each of the four arrays must be non-null and hold at least one element, or
            /// ArgumentException names the offending parameter; their lengths are not compared with
            /// each other.
            /// </summary>
            public Data(DescartesTriangle[] descartesTriangles,
                        NormDescartesTriangle[] normDescartesTriangles,
                        Descartes2D[] descartesSensorPositions,
                        NormDescartes2D[] normDescartesSensorPositions)
            {
                if (descartesTriangles == null || descartesTriangles.Length == 0)
                    throw new ArgumentException($"Parameter \"{nameof(descartesTriangles)}\" may not be null or empty!");

                if (normDescartesTriangles == null || normDescartesTriangles.Length == 0)
                    throw new ArgumentException($"Parameter \"{nameof(normDescartesTriangles)}\" may not be null or empty!");

                if (descartesSensorPositions == null || descartesSensorPositions.Length == 0)
                    throw new ArgumentException($"Parameter \"{nameof(descartesSensorPositions)}\" may not be null or empty!");

                if (normDescartesSensorPositions == null || normDescartesSensorPositions.Length == 0)
                    throw new ArgumentException($"Parameter \"{nameof(normDescartesSensorPositions)}\" may not be null or empty!");

                this.DescartesTriangles = descartesTriangles;
                this.NormDescartesTriangles = normDescartesTriangles;
                this.DescartesSensorPositions = descartesSensorPositions;
                this.NormDescartesSensorPositions = normDescartesSensorPositions;
            }

            public DescartesTriangle[] DescartesTriangles { get; }
            public Descartes2D[] DescartesSensorPositions { get; }
            public NormDescartesTriangle[] NormDescartesTriangles { get; }
            public NormDescartes2D[] NormDescartesSensorPositions { get; }
        }

        /// <summary>
        /// One mesh triangle in raw point coordinates; ReadFrom stores the triangle's resistance in
        /// ColorIndicator.
        /// </summary>
        public struct DescartesTriangle
        {
            /// <summary>
            /// Rejects NaN and both infinities with ArgumentOutOfRangeException; zero and negative
            /// finite values pass.
            /// </summary>
            public DescartesTriangle(Descartes2D pt1, Descartes2D pt2, Descartes2D pt3, float colorIndicator)
            {
                if (float.IsNaN(colorIndicator) || float.IsInfinity(colorIndicator))
                    throw new ArgumentOutOfRangeException(nameof(colorIndicator));

                this.Point1 = pt1;
                this.Point2 = pt2;
                this.Point3 = pt3;
                this.ColorIndicator = colorIndicator;
            }

            public Descartes2D Point1 { get; }
            public Descartes2D Point2 { get; }
            public Descartes2D Point3 { get; }
            public float ColorIndicator { get; }
        }

        /// <summary>
        /// Same layout and finite-value check as DescartesTriangle, but with vertices taken from
        /// the point set that went through ScaleInsideUnitBox and Center.
        /// </summary>
        public struct NormDescartesTriangle
        {
            public NormDescartesTriangle(NormDescartes2D pt1, NormDescartes2D pt2, NormDescartes2D pt3, float colorIndicator)
            {
                if (float.IsNaN(colorIndicator) || float.IsInfinity(colorIndicator))
                    throw new ArgumentOutOfRangeException(nameof(colorIndicator));

                this.Point1 = pt1;
                this.Point2 = pt2;
                this.Point3 = pt3;
                this.ColorIndicator = colorIndicator;
            }

            public NormDescartes2D Point1 { get; }
            public NormDescartes2D Point2 { get; }
            public NormDescartes2D Point3 { get; }
            public float ColorIndicator { get; }
        }

        #region Impl

        /// <summary>
        /// A whole line must match, with optional whitespace at both ends and at least one
        /// whitespace between fields. Points lines hold two numbers, Triangles four,
        /// DistmeshTriangles three, and Resistances and Electrodes one.
        /// </summary>
        private static class Pattern
        {
            /// <summary>
            /// Optional sign, digits, optional fraction with digits on both sides of the dot, and
            /// optional exponent: "-1.5e+3" and "42" match, but ".5", "1." and "1,5" do not.
            /// Integer columns share this pattern, so "3.0" in an index column passes the match and
            /// then makes int.Parse throw FormatException.
            /// </summary>
            internal const string Number = @"(?:\+|-)?\d+(?:\.\d+)?(?:e(?:\+|-)?\d+)?";
            internal static readonly string Points = $@"^\s*({Number})\s+({Number})\s*$";
            internal static readonly string Triangles = $@"^\s*({Number})\s+({Number})\s+({Number})\s+({Number})\s*$";
            internal static readonly string DistmeshTriangles = $@"^\s*({Number})\s+({Number})\s+({Number})\s*$";
            internal static readonly string Resistances = $@"^\s*({Number})\s*$";
            internal static readonly string Electrodes = $@"^\s*({Number})\s*$";
        }

        /// <summary>
        /// Built once per process. IgnoreCase lets the exponent marker be E as well as e.
        /// </summary>
        private static readonly Regex PointsRegex = new Regex(Pattern.Points,
                                                              RegexOptions.CultureInvariant |
                                                              RegexOptions.IgnoreCase |
                                                              RegexOptions.Compiled);

        private static readonly Regex TrianglesRegex = new Regex(Pattern.Triangles,
                                                              RegexOptions.CultureInvariant |
                                                              RegexOptions.IgnoreCase |
                                                              RegexOptions.Compiled);

        private static readonly Regex DistmeshTrianglesRegex = new Regex(Pattern.DistmeshTriangles,
                                                                         RegexOptions.CultureInvariant |
                                                                         RegexOptions.IgnoreCase |
                                                                         RegexOptions.Compiled);

        private static readonly Regex ResistancesRegex = new Regex(Pattern.Resistances,
                                                                   RegexOptions.CultureInvariant |
                                                                   RegexOptions.IgnoreCase |
                                                                   RegexOptions.Compiled);

        private static readonly Regex ElectrodesRegex = new Regex(Pattern.Electrodes,
                                                                  RegexOptions.CultureInvariant |
                                                                  RegexOptions.IgnoreCase |
                                                                  RegexOptions.Compiled);

        /// <summary>
        /// Loads every line into memory first; ReadLine accepts \n, \r or \r\n endings and strips
        /// them, so the regexes see bare content.
        /// </summary>
        private static string[] ReadLines(string filePath)
        {
            var lines = new List<string>();
            using (var reader = new StreamReader(filePath))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    lines.Add(line);
            }

            return lines.ToArray();
        }

        /// <summary>
        /// Returns null when the file does not exist, and an empty array when it holds only blank
        /// lines. Points keep file order, and blank lines are skipped without taking a position.
        /// The invariant culture makes the dot the decimal separator on any machine.
        /// </summary>
        public static Descartes2D[] ParsePoints(string filePath)
        {
            if (!File.Exists(filePath))
                return null;

            var points = new List<Descartes2D>();
            var lines = ReadLines(filePath);
            foreach (var line in lines)
            {
                var m = PointsRegex.Match(line);
                if (!m.Success)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                        throw new FormatException($"Unable to parse line: \"{line}\"! (in {Path.GetFileName(filePath)})");

                    continue;
                }

                var x = float.Parse(m.Groups[1].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture);
                var y = float.Parse(m.Groups[2].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture);
                points.Add(new Descartes2D(x, y));
            }

            return points.ToArray();
        }

        /// <summary>
        /// Returns the default tuple, with both members null, when points are missing or empty or
        /// electrodes.dat is absent. An electrodes file with only blank lines instead yields an
        /// empty array, which ReadFrom also rejects.
        /// </summary>
        private static (PointList pointList, int[] electrodes) ParseTrianglePoints(string directoryPath)
        {
            var points = ParsePoints(Path.Combine(directoryPath, FileNames.Points));
            if (points == null || points.Length == 0)
                return default;

            var electrodesFilePath = Path.Combine(directoryPath, FileNames.Electrodes);
            if (!File.Exists(electrodesFilePath))
                return default;

            var lines = ReadLines(electrodesFilePath);
            var list = new List<int>();
            foreach (var line in lines)
            {
                var m = ElectrodesRegex.Match(line);
                if (!m.Success)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                        throw new FormatException($"Unable to parse line: \"{line}\"! (in electrodes.dat)");

                    continue;
                }

                var pt = int.Parse(m.Groups[1].ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture);
                list.Add(pt);
            }
            
            return (new PointList(points), list.ToArray());
        }

        /// <summary>
        /// Resolves each line's vertex indexes into trianglePoints, or returns null when the file
        /// is absent. With indexedTriangles, a line holds three indexes plus a fourth number used
        /// only as a sort key; otherwise it holds three indexes and file order is kept. With
        /// zeroBasedIndexes false, each index is reduced by 1: "1 2 3 7" gives trianglePoints[0],
        /// [1] and [2] under key 7. An index outside the array throws IndexOutOfRangeException.
        /// </summary>
        public static (TCoord, TCoord, TCoord)[] ParseTriangles<TCoord>(string filePath,
                                                                        TCoord[] trianglePoints,
                                                                        bool zeroBasedIndexes,
                                                                        bool indexedTriangles)
            where TCoord : struct, ICoord2D
        {
            if (!File.Exists(filePath))
                return null;

            // The fourth item carries the sort key to the ordering step and is 0 for three-number
            // lines.
            var triangles = new List<(TCoord, TCoord, TCoord, int)>();
            var lines = ReadLines(filePath);
            foreach (var line in lines)
            {
                var m = indexedTriangles ? TrianglesRegex.Match(line) : DistmeshTrianglesRegex.Match(line);
                if (!m.Success)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                        throw new FormatException($"Unable to parse line: \"{line}\"! (in {Path.GetFileName(filePath)})");

                    continue;
                }

                var p0 = int.Parse(m.Groups[1].ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture);
                var p1 = int.Parse(m.Groups[2].ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture);
                var p2 = int.Parse(m.Groups[3].ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture);
                var name = indexedTriangles ? int.Parse(m.Groups[4].ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture) : 0;
                if (zeroBasedIndexes)
                    triangles.Add((trianglePoints[p0], trianglePoints[p1], trianglePoints[p2], name));
                else
                    triangles.Add((trianglePoints[p0 - 1], trianglePoints[p1 - 1], trianglePoints[p2 - 1], name));
            }

            if (indexedTriangles)
            {
                // OrderBy is stable, so equal keys keep file order: keys 5, 2, 5 yield the second
                // line, then the first, then the third.
                return triangles.OrderBy(item => item.Item4)
                                .Select(t => (t.Item1, t.Item2, t.Item3))
                                .ToArray();
            }

            return triangles.Select(t => (t.Item1, t.Item2, t.Item3)).ToArray();
        }

        /// <summary>
        /// Reads triangles.dat in its fixed form: 1-based indexes and four numbers per line, sorted
        /// by the fourth.
        /// </summary>
        private static (TCoord, TCoord, TCoord)[] ParseTriangles<TCoord>(string directoryPath, TCoord[] trianglePoints)
            where TCoord : struct, ICoord2D
        {
            return ParseTriangles<TCoord>(Path.Combine(directoryPath, FileNames.Triangles),
                                          trianglePoints,
                                          false,
                                          true);
        }

        /// <summary>
        /// Returns null when resistances.dat is absent; otherwise one float per non-blank line, in
        /// file order.
        /// </summary>
        public static float[] ParseResistances(string directoryPath)
        {
            var filePath = Path.Combine(directoryPath, FileNames.Resistances);
            if (!File.Exists(filePath))
                return null;

            var resistances = new List<float>();
            var lines = ReadLines(filePath);
            foreach (var line in lines)
            {
                var m = ResistancesRegex.Match(line);
                if (!m.Success)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                        throw new FormatException($"Unable to parse line: \"{line}\"! (in resistances.dat)");

                    continue;
                }

                var resistance = float.Parse(m.Groups[1].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture);
                resistances.Add(resistance);
            }

            return resistances.ToArray();
        }

        /// <summary>
        /// Returns null rather than throwing when points, electrode indexes, triangles or
        /// resistances are missing or empty; malformed lines still throw FormatException from the
        /// parsers.
        /// </summary>
        public static Data ReadFrom(string directoryPath)
        {
            var trianglePoints = ParseTrianglePoints(directoryPath);
            if (trianglePoints.pointList == null || (trianglePoints.electrodes?.Length ?? 0) == 0)
                return null;

            var descartesPointArray = trianglePoints.pointList.ToPointArray();
            // Normalization works on a clone, so the ref call replaces only the clone variable.
            // descartesPointArray stays the source for raw triangles and sensors.
            var normDescartesPointArray = (Descartes2D[]) descartesPointArray.Clone();

            var normDescartesResult = ScaleInsideUnitBox(ref normDescartesPointArray);
            // Center is called before the normalized triangles are resolved. Because TCoord is
            // constrained to struct, the triangle tuples copy point values at that moment.
            Center(normDescartesResult);

            // Only the raw result is checked; both calls read the same triangles.dat and produce
            // triangles in the same order.
            var descartesResult = ParseTriangles<Descartes2D>(directoryPath, descartesPointArray);
            if (descartesResult == null || descartesResult.Length == 0)
                return null;

            var normDescartesTriangleResult = ParseTriangles<NormDescartes2D>(directoryPath, normDescartesResult);

            // Both sensor sets use the same electrode indexes, so sensor k is the same node in raw
            // and normalized form.
            var descartesSensors = PointList.SelectPoints(descartesPointArray, trianglePoints.electrodes);
            var normDescartesSensors = PointList.SelectPoints(normDescartesResult, trianglePoints.electrodes);

            var resistances = ParseResistances(directoryPath);
            if (resistances == null || resistances.Length == 0)
                return null;

            // Resistances pair with triangles by position after sorting. With 120 values for 100
            // triangles, the first 100 are kept; with 80 values for 100 triangles, only the first
            // 80 triangles are built.
            if (resistances.Length > descartesResult.Length)
                resistances = resistances.Take(descartesResult.Length).ToArray();

            var descartesArray = new DescartesTriangle[resistances.Length];
            var normDescartesArray = new NormDescartesTriangle[resistances.Length];
            // Each resistance becomes the ColorIndicator of both the raw and the normalized
            // triangle at the same index, keeping the two arrays aligned.
            for (var i = 0; i < resistances.Length; i++)
            {
                descartesArray[i] = new DescartesTriangle(descartesResult[i].Item1,
                                                          descartesResult[i].Item2,
                                                          descartesResult[i].Item3,
                                                          resistances[i]);

                normDescartesArray[i] = new NormDescartesTriangle(normDescartesTriangleResult[i].Item1,
                                                                  normDescartesTriangleResult[i].Item2,
                                                                  normDescartesTriangleResult[i].Item3,
                                                                  resistances[i]);
            }
            
            return new Data(descartesArray, normDescartesArray, descartesSensors, normDescartesSensors);
        }

        #endregion
    }
}
