// Stand-in for "iter\iter.exe", the maker's solver that IterViewModel starts five times per evaluation. The real
// program is not in the first commit and no package offers one. This one makes no claim to the maker's
// mathematics: it takes one regularised Gauss-Newton step of a plain 2D model (linear finite elements on the
// given triangles, point electrodes at mesh nodes), fitting the logarithms of the measured apparent
// resistivities.
//
// Started with no arguments, in the output folder. Standard input: the smoothing factor (invariant culture).
// Reads from its working directory (layouts as DatWriter and MeasurementViewModel write them):
//   points.dat               "x y" per point, metres
//   triangles.dat            "p1 p2 p3 k": 1-based points, triangle number k (the triangles are taken in k's order)
//   electrodes.dat           the 1-based point of each sensor, in sensor order
//   resistances.dat          one resistivity per triangle
//   smoothing_matrix.dat     the regulariser B, one row of n values per triangle
//   measurement_program.dat  "A B M N" per measurement, 1-based sensor numbers
//   measurement_data.dat     the measured apparent resistivity of each measurement, in the same order
// Writes resistances_shift_vector.bin: one little-endian float32 per triangle, the change of the logarithm of
// its conductivity (the program turns r into 1 / (exp(shift) / r)), so a positive shift lowers the resistivity.
// Standard output: "Progress: N" lines up to 100, "hiba = <misfit>" (the root mean square of
// ln(measured / modelled) before the step) and a message on an error. Exit code 0 on success, 1 for a bad
// standard input, 2 when a file is missing, 3 when a file does not parse or the counts disagree.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;

namespace Iter {

	public static class Program {

		public const string OutputBinName = "resistances_shift_vector.bin";

		/// <summary>
		/// The regularisation weight per unit of smoothing factor, relative to the data term's mean diagonal.
		/// </summary>
		private const double SmoothingWeight = 0.1;

		public static int Main() {
			try {
				Run();
				return 0;
			} catch(StandInException e) {
				Console.WriteLine(e.Message);
				return e.ExitCode;
			}
		}

		private static void Run() {
			var input = Console.In.ReadToEnd().Trim();
			if(!double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out var smoothingFactor) || !(smoothingFactor > 0) || double.IsInfinity(smoothingFactor))
				throw new StandInException(1, $"Standard input must hold the smoothing factor, a positive number, not \"{input}\".");
			Console.WriteLine("Progress: 0");

			var points = Read("points.dat", 2).Select(row => (X: Number(row[0]), Y: Number(row[1]))).ToArray();
			var triangles = Read("triangles.dat", 4)
				.Select(row => (Corners: new[] { Index(row[0], points.Length), Index(row[1], points.Length), Index(row[2], points.Length) }, Key: (int)Number(row[3])))
				.OrderBy(t => t.Key)
				.Select(t => t.Corners)
				.ToArray();
			var electrodes = Read("electrodes.dat", 1).Select(row => Index(row[0], points.Length)).ToArray();
			var resistances = Read("resistances.dat", 1).Select(row => Number(row[0])).ToArray();
			var smoothingRows = Read("smoothing_matrix.dat", triangles.Length);
			var program = Read("measurement_program.dat", 4).Select(row => row.Select(s => Index(s, electrodes.Length)).ToArray()).ToArray();
			var data = Read("measurement_data.dat", 1).Select(row => Number(row[0])).ToArray();
			if(triangles.Length == 0 || resistances.Length != triangles.Length || smoothingRows.Count != triangles.Length)
				throw new StandInException(3, $"Counts disagree: {triangles.Length} triangles, {resistances.Length} resistances, {smoothingRows.Count} smoothing matrix rows.");
			if(data.Length != program.Length)
				throw new StandInException(3, $"Counts disagree: {program.Length} measurements in the program, {data.Length} values in the data.");
			if(resistances.Any(r => !(r > 0) || double.IsInfinity(r)))
				throw new StandInException(3, "Every resistance must be a positive number.");
			Console.WriteLine("Progress: 10");

			// Linear elements: each triangle's area and the gradients of its three corners' basis functions.
			var area = new double[triangles.Length];
			var gradients = new (double X, double Y)[triangles.Length, 3];
			for(var t = 0; t < triangles.Length; t++) {
				var a = points[triangles[t][0]];
				var b = points[triangles[t][1]];
				var c = points[triangles[t][2]];
				var det = (b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y);
				if(det == 0)
					throw new StandInException(3, $"Triangle {t + 1} has no area.");
				area[t] = Math.Abs(det) / 2;
				gradients[t, 0] = ((b.Y - c.Y) / det, (c.X - b.X) / det);
				gradients[t, 1] = ((c.Y - a.Y) / det, (a.X - c.X) / det);
				gradients[t, 2] = ((a.Y - b.Y) / det, (b.X - a.X) / det);
			}

			// The potentials of a unit current into each electrode, for the current model and for a homogeneous one
			// of unit resistivity; the latter turns transfer resistances into apparent resistivities.
			var conductivity = resistances.Select(r => 1 / r).ToArray();
			var potentials = ElectrodePotentials(points.Length, triangles, area, gradients, conductivity, electrodes);
			Console.WriteLine("Progress: 40");
			var unitPotentials = ElectrodePotentials(points.Length, triangles, area, gradients, Enumerable.Repeat(1.0, triangles.Length).ToArray(), electrodes);
			Console.WriteLine("Progress: 60");

			// Each electrode's potential gradient on each triangle.
			var fieldX = new double[electrodes.Length, triangles.Length];
			var fieldY = new double[electrodes.Length, triangles.Length];
			for(var e = 0; e < electrodes.Length; e++) {
				for(var t = 0; t < triangles.Length; t++) {
					for(var k = 0; k < 3; k++) {
						fieldX[e, t] += potentials[triangles[t][k], e] * gradients[t, k].X;
						fieldY[e, t] += potentials[triangles[t][k], e] * gradients[t, k].Y;
					}
				}
			}

			// Residuals ln(measured / modelled) and their sensitivities to the logarithm of each triangle's
			// conductivity (by reciprocity: dR/dsigma = -area * grad u_AB . grad u_MN); measurements whose value
			// or model is not positive are left out.
			var residuals = new List<double>();
			var sensitivities = new List<double[]>();
			for(var i = 0; i < program.Length; i++) {
				int a = program[i][0], b = program[i][1], m = program[i][2], n = program[i][3];
				double Transfer(Matrix<double> u) => u[electrodes[m], a] - u[electrodes[m], b] - u[electrodes[n], a] + u[electrodes[n], b];
				var transfer = Transfer(potentials);
				var apparent = transfer / Transfer(unitPotentials);
				if(!(data[i] > 0) || !(apparent > 0) || double.IsInfinity(apparent))
					continue;
				residuals.Add(Math.Log(data[i]) - Math.Log(apparent));
				var row = new double[triangles.Length];
				for(var t = 0; t < triangles.Length; t++) {
					var dot = (fieldX[a, t] - fieldX[b, t]) * (fieldX[m, t] - fieldX[n, t]) + (fieldY[a, t] - fieldY[b, t]) * (fieldY[m, t] - fieldY[n, t]);
					row[t] = -conductivity[t] * area[t] * dot / transfer;
				}
				sensitivities.Add(row);
			}
			if(residuals.Count == 0)
				throw new StandInException(3, "No measurement has a positive value and model.");
			var misfit = Math.Sqrt(residuals.Average(r => r * r));
			Console.WriteLine("Progress: 70");

			// One step of min |r - J d|^2 + alpha (|B (x + d)|^2 + |d|^2), x the log conductivities: a larger
			// smoothing factor damps the step and smooths the model more.
			var j = Matrix<double>.Build.DenseOfRowArrays(sensitivities);
			var smoothing = Matrix<double>.Build.Dense(triangles.Length, triangles.Length, (r, c) => {
				var v = Number(smoothingRows[r][c]);
				return double.IsFinite(v) ? v : 0;
			});
			var jtj = j.TransposeThisAndMultiply(j);
			var alpha = smoothingFactor * SmoothingWeight * jtj.Diagonal().Average();
			var btb = smoothing.TransposeThisAndMultiply(smoothing);
			var logConductivity = Vector<double>.Build.DenseOfEnumerable(conductivity.Select(c => Math.Log(c)));
			var lhs = jtj + alpha * (btb + Matrix<double>.Build.DenseIdentity(triangles.Length));
			var rhs = j.TransposeThisAndMultiply(Vector<double>.Build.DenseOfEnumerable(residuals)) - alpha * (btb * logConductivity);
			var shift = lhs.Cholesky().Solve(rhs);
			Console.WriteLine("Progress: 90");

			using(var writer = new BinaryWriter(File.Create(OutputBinName))) {
				foreach(var value in shift)
					writer.Write((float)value);
			}
			Console.WriteLine("hiba = " + misfit.ToString("R", CultureInfo.InvariantCulture));
			Console.WriteLine("Progress: 100");
		}

		/// <summary>
		/// Solves the finite-element system once for every electrode: column e holds the potentials of a unit
		/// current into electrode e and out at point 1, which is held at 0. Differences of two columns are
		/// then the potentials of a current from one electrode to the other.
		/// </summary>
		private static Matrix<double> ElectrodePotentials(int pointCount, int[][] triangles, double[] area, (double X, double Y)[,] gradients, double[] conductivity, int[] electrodes) {
			var stiffness = Matrix<double>.Build.Dense(pointCount - 1, pointCount - 1);
			for(var t = 0; t < triangles.Length; t++) {
				for(var k = 0; k < 3; k++) {
					for(var l = 0; l < 3; l++) {
						if(triangles[t][k] == 0 || triangles[t][l] == 0)
							continue;
						stiffness[triangles[t][k] - 1, triangles[t][l] - 1] += conductivity[t] * area[t] * (gradients[t, k].X * gradients[t, l].X + gradients[t, k].Y * gradients[t, l].Y);
					}
				}
			}
			var currents = Matrix<double>.Build.Dense(pointCount - 1, electrodes.Length);
			for(var e = 0; e < electrodes.Length; e++) {
				if(electrodes[e] != 0)
					currents[electrodes[e] - 1, e] = 1;
			}
			var potentials = Matrix<double>.Build.Dense(pointCount, electrodes.Length);
			potentials.SetSubMatrix(1, 0, stiffness.Cholesky().Solve(currents));
			return potentials;
		}

		/// <summary>
		/// The whitespace-separated fields of each non-blank line; every line must have the given count.
		/// </summary>
		private static List<string[]> Read(string fileName, int fieldCount) {
			if(!File.Exists(fileName))
				throw new StandInException(2, $"Missing file: {fileName}");
			var rows = new List<string[]>();
			foreach(var line in File.ReadLines(fileName)) {
				if(string.IsNullOrWhiteSpace(line))
					continue;
				var fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
				if(fields.Length != fieldCount)
					throw new StandInException(3, $"{fileName}: expected {fieldCount} values a line, found {fields.Length}.");
				rows.Add(fields);
			}
			return rows;
		}

		private static double Number(string text) {
			if(!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
				throw new StandInException(3, $"Not a number: \"{text}\"");
			return value;
		}

		/// <summary>
		/// A 1-based number from a file as a 0-based index below count.
		/// </summary>
		private static int Index(string text, int count) {
			if(!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) || value < 1 || value > count)
				throw new StandInException(3, $"Not a number from 1 to {count}: \"{text}\"");
			return value - 1;
		}

		private class StandInException : Exception {
			public StandInException(int exitCode, string message) : base(message) {
				this.ExitCode = exitCode;
			}

			public int ExitCode { get; }
		}
	}
}
