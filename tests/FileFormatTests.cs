/*
 * Writes a square mesh of two triangles, with one value per triangle and sensors on its corners,
 * through DatWriter into a fresh folder. It then reads the mesh back through DatReader and checks
 * that triangles, values, sensor order and the unit-box sensor copy survive, along with the side
 * files. A sensor that matches no mesh point must make the writer throw.
 */
using System;
using System.IO;
using System.Linq;
using ImpedRender.Library.FileFormats;
using ImpedRender.Library.Rendering;
using ImpedRender.Library.Rendering.Coord;
using Microsoft.Xna.Framework;
using Xunit;

namespace PrivoTo.Tests {
	public class FileFormatTests : IDisposable {
		/// <summary>
		/// Each test instance gets a new folder, which Dispose deletes recursively.
		/// </summary>
		private readonly string dir = Directory.CreateTempSubdirectory("dat").FullName;

		// A 1 m square of two triangles; the sensors sit on its corners.
		private static readonly Descartes2D[] Corners = {
			new Descartes2D(0f, 0f), new Descartes2D(1f, 0f), new Descartes2D(1f, 1f), new Descartes2D(0f, 1f),
		};
		private static readonly Triangle2D<Descartes2D>[] Square = {
			new Triangle2D<Descartes2D>(Corners[0], Corners[1], Corners[2], Color.Red),
			new Triangle2D<Descartes2D>(Corners[0], Corners[2], Corners[3], Color.Blue),
		};

		public void Dispose() => Directory.Delete(this.dir, true);

		[Fact]
		public void WrittenMeshReadsBackWithSensorsAndResistances() {
			var sensors = new[] { Corners[2], Corners[0] };
			// The values 5 and 7.5 pair with the triangles in order and come back as their
			// ColorIndicator.
			DatWriter.WriteTo(this.dir, Square, new[] { 5f, 7.5f }, sensors);

			var data = DatReader.ReadFrom(this.dir);

			Assert.Equal(new[] { 5f, 7.5f }, data.DescartesTriangles.Select(t => t.ColorIndicator));
			Assert.Equal(Square.Select(t => (t.Point1, t.Point2, t.Point3)), data.DescartesTriangles.Select(t => (t.Point1, t.Point2, t.Point3)));
			// The sensor order is kept, with Corners[2] first.
			Assert.Equal(sensors, data.DescartesSensorPositions);
			// The unit-box copy keeps the square's corners at the box's corners.
			Assert.Equal(new[] { new NormDescartes2D(1f, 1f), new NormDescartes2D(0f, 0f) }, data.NormDescartesSensorPositions);
			// For this mesh, the edge-divided triangle file is expected to equal the plain one.
			Assert.Equal(File.ReadAllText(Path.Combine(this.dir, FileNames.Triangles)), File.ReadAllText(Path.Combine(this.dir, FileNames.TrianglesAfterEdgeDivision)));
			Assert.Equal(2, File.ReadAllLines(Path.Combine(this.dir, FileNames.SmoothingMatrix)).Length);
		}

		[Fact]
		public void SensorFarFromEveryMeshPointIsRefused() {
			// (0.5, 0.5) is the square's centre, which lies on the shared diagonal but is no
			// vertex, so no mesh point matches it.
			var e = Assert.Throws<ArgumentException>(() => DatWriter.WriteTo(this.dir, Square, new[] { 5f, 5f }, new[] { Corners[0], new Descartes2D(0.5f, 0.5f) }));
			Assert.Contains("Sensor position not found", e.Message);
		}
	}
}
