/*
 * Checks the sensor layout shapes built by SensorLayoutShapeFactory from a type name, a sensor
 * count and named parameters: circle, ellipse and irregular. The checks cover positions in cm,
 * distances along the outline, and invalid parameter sets. It also loads colour schemes from a
 * folder of JSON files, interpolates and rescales them, and rejects bad colour strings. Finally it
 * checks when Histogram flags its last column as large.
 */
using System;
using System.IO;
using System.Linq;
using ImpedRender.Library;
using ImpedRender.Library.Model;
using ImpedRender.Library.Model.SensorLayoutShapes;
using ImpedRender.Library.ViewModel;
using Microsoft.Xna.Framework;
using Xunit;

namespace PrivoTo.Tests {
	public class ModelTests {
		/// <summary>
		/// Positions must be valid, equal in count, and match to three decimals.
		/// </summary>
		private static void AssertPositions(ISensorLayoutShape shape, params (float x, float y)[] expected) {
			Assert.True(shape.HasValidParameters);
			Assert.Equal(expected.Length, shape.CoordinatesInCM.Count);
			for (var i = 0; i < expected.Length; i++) {
				Assert.Equal(expected[i].x, shape.CoordinatesInCM[i].X, 3);
				Assert.Equal(expected[i].y, shape.CoordinatesInCM[i].Y, 3);
			}
		}

		/// <summary>
		/// Parameters are applied one by one in the order given.
		/// </summary>
		private static ISensorLayoutShape Create(string type, int sensors, params (string name, double value)[] parameters) {
			var shape = SensorLayoutShapeFactory.Create(type, sensors);
			foreach (var (name, value) in parameters) shape.SetParameter(name, value);
			return shape;
		}

		[Fact]
		public void CircleSpacesSensorsEvenlyInsideThePenetrationDepth() {
			// A circumference of 20π gives radius 10, and a penetration depth of 1 puts the
			// sensors on radius 9. Sensor 1 sits at the top and each next sensor is 45° further
			// anticlockwise, so the diagonal ones sit at ±9/√2 ≈ ±6.364.
			var circle = Create("circle", 8, ("C", 20 * Math.PI), ("PD", 1));
			var r = 9 / Math.Sqrt(2);
			AssertPositions(circle, (0, 9), ((float)-r, (float)r), (-9, 0), ((float)-r, (float)-r), (0, -9), ((float)r, (float)-r), (9, 0), ((float)r, (float)r));
			// Distances run along the circumference from sensor 1, before the penetration depth.
			Assert.Equal(new[] { 0, 7.9, 15.7, 23.6, 31.4, 39.3, 47.1, 55.0 }, circle.DistancesInCM);
		}

		[Fact]
		public void EllipsePutsDiagonal1OnTheSensor1Axis() {
			// 79.327 cm is the perimeter of an ellipse with axes of 30 and 20 cm.
			var ellipse = Create("ellipse", 4, ("D1", 30), ("D2", 20), ("C", 79.327));
			// Sensor 1 lies on the 30 cm diagonal at 15 cm and sensor 2 on the 20 cm one at 10 cm,
			// both times the factor the test expects.
			AssertPositions(ellipse, (0, 15f * 0.99911f), (-10f * 0.99911f, 0), (0, -15f * 0.99911f), (10f * 0.99911f, 0));
			// 79.327 / 4 sensors = 19.83, which is shown to one decimal as 19.8.
			Assert.Equal(19.8, ellipse.DistancesInCM[1]);
		}

		[Fact]
		public void IrregularLayoutFollowsTheMeasuredDistances() {
			// A 15 x 20 cm rectangle with a 25 cm diagonal from sensor 1 to sensor 3.
			var irregular = Create("irregular", 4, ("1 - 2", 15), ("1 - 3", 25), ("1 - 4", 20), ("3 - 2", 20), ("3 - 4", 15));
			// The 25 cm diagonal runs along y from (0, 12.5) to (0, -12.5). Sensor 2 at (-12, 3.5)
			// is √(144+81) = 15 from sensor 1 and √(144+256) = 20 from sensor 3, and sensor 4
			// mirrors it.
			AssertPositions(irregular, (0, 12.5f), (-12, 3.5f), (0, -12.5f), (12, -3.5f));
			// 50 cm breaks the triangle inequality with 1-3 = 25 and 1-4 = 20 (25 + 20 < 50), so
			// no position fits and the coordinates go empty.
			irregular.SetParameter("3 - 4", 50);
			Assert.False(irregular.HasValidParameters);
			Assert.Empty(irregular.CoordinatesInCM);

			// Taken over from a circle of radius 10 with 1 cm penetration depth, and then copied.
			var fromCircle = new IrregularSensorLayout(8);
			// Taking over from the circle keeps its inner radius of 9 cm.
			fromCircle.InitializeParameters(Create("circle", 8, ("C", 20 * Math.PI), ("PD", 1)));
			Assert.Equal(9, fromCircle.MaxRadiusInCM, 3);
			var copy = new IrregularSensorLayout(8);
			copy.InitializeParameters(fromCircle);
			Assert.True(copy.HasValidParameters);
			Assert.Equal(9, copy.MaxRadiusInCM, 3);
		}

		[Fact]
		public void SchemesOfAFolderAreLoadedRescaledAndColourValues() {
			var dir = Directory.CreateTempSubdirectory("schemes").FullName;
			try {
				File.WriteAllText(Path.Combine(dir, "red.json"), "{\"colors\":[{\"value\":1,\"rgba\":\"FF0000FF\"},{\"value\":2,\"rgba\":\"FFFFFFFF\"}]}");
				File.WriteAllText(Path.Combine(dir, "Blue.json"), "{\"colors\":[{\"value\":10,\"rgba\":\"C8640CFF\"},{\"value\":0,\"rgba\":\"000000FF\"}]}");
				// Only the two .json files are expected to load; the .txt file is skipped.
				File.WriteAllText(Path.Combine(dir, "notes.txt"), "not a scheme");

				var schemes = ColorSchemeViewModel.LoadFromDirectory(dir);

				// Names are the file names without extension, and "Blue" sorts before "red".
				Assert.Equal(new[] { "Blue", "red" }, schemes.Select(s => s.Name));
				var blue = schemes[0].Scheme;
				// Blue runs from black at 0 to (200,100,12) at 10, even though the file lists them
				// in reverse. 2.5 is a quarter of the way, so the colour is 200/4 = 50, 100/4 = 25
				// and 12/4 = 3.
				Assert.Equal(new Color(50, 25, 3, 255), blue.GetColorAt(2.5f));
				// Values below the first stop and above the last are clamped to the end colours.
				Assert.Equal(new Color(0, 0, 0, 255), blue.GetColorAt(-5f));
				Assert.Equal(new Color(200, 100, 12, 255), blue.GetColorAt(11f));
				// The copy maps 0..10 onto 100..200, so 125 is again a quarter of the way and
				// gives the same colour.
				var rescaled = schemes[0].CreateCopy(100f, 200f).Scheme;
				Assert.Equal(new[] { 100f, 200f }, rescaled.Values);
				Assert.Equal(new Color(50, 25, 3, 255), rescaled.GetColorAt(125f));
			} finally {
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void SchemeWithABadColourStringIsRefused() {
			// "GG" is no hex pair, and a six-digit string lacks the alpha byte; both throw
			// FormatException.
			Assert.Throws<FormatException>(() => ColorScheme.LoadFromJSON("{\"colors\":[{\"value\":0,\"rgba\":\"000000FF\"},{\"value\":1,\"rgba\":\"GG0000FF\"}]}"));
			Assert.Throws<FormatException>(() => ColorScheme.LoadFromJSON("{\"colors\":[{\"value\":0,\"rgba\":\"000000\"}]}"));
		}

		[Fact]
		public void HistogramFlagsALargeLastColumn() {
			// Thinning out towards the top: the last column is the smallest.
			var thinning = Enumerable.Range(0, 100).Select(i => i * i / 100f).ToArray();
			Assert.False(Histogram.From(thinning).HasLargeLastColumn);
			// Thirty more values at 98 pile up in the top column.
			var piledUp = thinning.Concat(Enumerable.Repeat(98f, 30)).ToArray();
			Assert.True(Histogram.From(piledUp).HasLargeLastColumn);
			// Evenly spread: every column holds as many as the last.
			Assert.False(Histogram.From(Enumerable.Range(0, 100).Select(i => (float)i).ToArray()).HasLargeLastColumn);
		}
	}
}
