// Stand-in for "distmesh", the maker's triangulation program that the evaluation starts (through
// TriangulationViewModel) to mesh the trunk's cross-section between the sensors. The real program is not in the
// first commit and no package offers it. This one makes no claim to its algorithm: it meshes the sensor polygon
// with rings of points on copies of the polygon scaled about its centroid, so the polygon must be star-shaped
// about that point (a trunk's cross-section is).
//
// Started with no arguments. Standard input (invariant culture, blank lines skipped):
//   MaxSize                  the largest edge length the mesh may aim at, as a fraction of the polygon's mean radius
//   InitSize                 the edge length the mesh aims at, the same way (smaller gives smaller triangles); the
//                            smaller of the two is taken
//   x y                      one line per boundary point, in metres, in sensor order
// Writes into its working directory:
//   distmesh_points.dat      one "x y" line per mesh point, in metres; the boundary points come first, unchanged
//   distmesh_triangles.dat   one "p1 p2 p3" line per triangle, 1-based indexes into distmesh_points.dat
// Standard output: "Progress: N" lines, and a message on an error. Exit code 0 on success, 1 for a bad standard
// input (fewer than three boundary points, a size that is not positive), 2 when the polygon can't be meshed so
// (no area, or not star-shaped about its centroid).

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Distmesh {

	public static class Program {

		public const string PointsFileName = "distmesh_points.dat";
		public const string TrianglesFileName = "distmesh_triangles.dat";

		public static int Main() {
			var lines = new List<double[]>();
			string line;
			while((line = Console.In.ReadLine()) != null) {
				if(string.IsNullOrWhiteSpace(line))
					continue;
				var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
				var values = new double[parts.Length];
				for(var i = 0; i < parts.Length; i++) {
					if(!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]) || !double.IsFinite(values[i]))
						return Fail(1, $"Not a number: \"{parts[i]}\"");
				}
				lines.Add(values);
			}

			if(lines.Count < 2 || lines[0].Length != 1 || lines[1].Length != 1 || lines.Skip(2).Any(v => v.Length != 2))
				return Fail(1, "Standard input must hold MaxSize, InitSize and one \"x y\" line per boundary point.");
			var size = Math.Min(lines[0][0], lines[1][0]);
			if(!(size > 0))
				return Fail(1, "MaxSize and InitSize must be positive.");
			var boundary = lines.Skip(2).Select(v => (X: v[0], Y: v[1])).ToArray();
			if(boundary.Length < 3)
				return Fail(1, $"The boundary needs at least three points, it has {boundary.Length}.");
			Console.WriteLine("Progress: 0");

			// The centroid of the polygon's area, its perimeter, and each corner's arc length from the first one.
			var n = boundary.Length;
			double area2 = 0, cx = 0, cy = 0, perimeter = 0;
			var arc = new double[n + 1];
			for(var i = 0; i < n; i++) {
				var p = boundary[i];
				var q = boundary[(i + 1) % n];
				var cross = p.X * q.Y - q.X * p.Y;
				area2 += cross;
				cx += (p.X + q.X) * cross;
				cy += (p.Y + q.Y) * cross;
				perimeter += Distance(p, q);
				arc[i + 1] = perimeter;
			}
			if(Math.Abs(area2) <= 1e-12 * perimeter * perimeter)
				return Fail(2, "The boundary encloses no area.");
			var centre = (X: cx / (3 * area2), Y: cy / (3 * area2));
			var edgeLength = size * boundary.Average(p => Distance(p, centre));
			var ringCount = Math.Max(1, (int)Math.Ceiling(1 / size - 1e-9));

			// The point at arc-length fraction u of the polygon scaled by s about the centre.
			(double X, double Y) PointAt(double u, double s) {
				var length = u * perimeter;
				var i = 0;
				while(i < n - 1 && arc[i + 1] <= length)
					i++;
				var t = arc[i + 1] > arc[i] ? (length - arc[i]) / (arc[i + 1] - arc[i]) : 0;
				var p = boundary[i];
				var q = boundary[(i + 1) % n];
				return (centre.X + s * (p.X + t * (q.X - p.X) - centre.X), centre.Y + s * (p.Y + t * (q.Y - p.Y) - centre.Y));
			}

			// The boundary points come first, so that each keeps its number; then the centre and the inner rings.
			var points = new List<(double X, double Y)>(boundary);
			var outer = new Ring();
			for(var i = 0; i < n; i++) {
				var divisions = Math.Max(1, (int)Math.Ceiling(Distance(boundary[i], boundary[(i + 1) % n]) / edgeLength - 1e-9));
				for(var j = 0; j < divisions; j++) {
					var u = (arc[i] + (arc[i + 1] - arc[i]) * j / divisions) / perimeter;
					if(j == 0) {
						outer.Add(i, u);
					} else {
						outer.Add(points.Count, u);
						points.Add(PointAt(u, 1));
					}
				}
			}

			var triangles = new List<int[]>();
			var inner = new Ring();
			inner.Add(points.Count, 0);
			points.Add(centre);
			for(var k = 1; k <= ringCount; k++) {
				Ring ring;
				if(k == ringCount) {
					ring = outer;
				} else {
					var s = (double)k / ringCount;
					var count = Math.Max(3, (int)Math.Ceiling(s * perimeter / edgeLength - 1e-9));
					ring = new Ring();
					for(var j = 0; j < count; j++) {
						ring.Add(points.Count, (double)j / count);
						points.Add(PointAt((double)j / count, s));
					}
				}
				Stitch(triangles, inner, ring);
				inner = ring;
				Console.WriteLine(FormattableString.Invariant($"Progress: {10 + 80 * k / ringCount}"));
			}

			// A clockwise boundary gives clockwise triangles: they are turned, so that every triangle must have a
			// positive area, which fails where a ring crosses the next one.
			foreach(var t in triangles) {
				if(area2 < 0)
					(t[1], t[2]) = (t[2], t[1]);
				var a = points[t[0]];
				var b = points[t[1]];
				var c = points[t[2]];
				if((b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y) <= 1e-12 * edgeLength * edgeLength)
					return Fail(2, "The boundary is not star-shaped about its centroid.");
			}

			var text = new StringBuilder();
			foreach(var p in points)
				text.Append(((float)p.X).ToString("R", CultureInfo.InvariantCulture)).Append(' ').AppendLine(((float)p.Y).ToString("R", CultureInfo.InvariantCulture));
			File.WriteAllText(PointsFileName, text.ToString(), Encoding.ASCII);
			text.Clear();
			foreach(var t in triangles)
				text.AppendLine(FormattableString.Invariant($"{t[0] + 1} {t[1] + 1} {t[2] + 1}"));
			File.WriteAllText(TrianglesFileName, text.ToString(), Encoding.ASCII);

			Console.WriteLine(FormattableString.Invariant($"{points.Count} points, {triangles.Count} triangles"));
			Console.WriteLine("Progress: 100");
			return 0;
		}

		/// <summary>
		/// Joins two neighbouring rings with triangles, walking both by arc-length fraction: each step takes the
		/// ring whose next point comes first. A ring of one point (the centre) gives a fan.
		/// </summary>
		private static void Stitch(List<int[]> triangles, Ring inner, Ring outer) {
			int i = 0, j = 0;
			while(i < inner.Count || j < outer.Count) {
				var nextInner = i + 1 < inner.Count ? inner.U[i + 1] : 1;
				var nextOuter = j + 1 < outer.Count ? outer.U[j + 1] : 1;
				if(j < outer.Count && (i == inner.Count || nextOuter <= nextInner)) {
					triangles.Add(new[] { inner.Points[i % inner.Count], outer.Points[j], outer.Points[(j + 1) % outer.Count] });
					j++;
				} else {
					if(inner.Count > 1)
						triangles.Add(new[] { inner.Points[i], outer.Points[j % outer.Count], inner.Points[(i + 1) % inner.Count] });
					i++;
				}
			}
		}

		private static double Distance((double X, double Y) p, (double X, double Y) q) => Math.Sqrt((p.X - q.X) * (p.X - q.X) + (p.Y - q.Y) * (p.Y - q.Y));

		private static int Fail(int exitCode, string message) {
			Console.WriteLine(message);
			return exitCode;
		}

		/// <summary>
		/// One closed ring of mesh points, each with its arc-length fraction along the polygon.
		/// </summary>
		private class Ring {
			public readonly List<int> Points = new List<int>();
			public readonly List<double> U = new List<double>();

			public int Count => this.Points.Count;

			public void Add(int point, double u) {
				this.Points.Add(point);
				this.U.Add(u);
			}
		}
	}
}
