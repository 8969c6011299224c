/*
 * Builds a sensor layout for an irregular cross-section from measured distances held in one flat
 * array. The array holds the distances from sensor 1 to every other sensor, then from the opposite
 * sensor to the rest, then the penetration depth and the bark thickness. Setters write into it and
 * call OnParametersChanged. That method checks the distances, places sensor 1 at the origin and
 * the opposite sensor on the Y axis, and locates the others by intersecting two circles. It then
 * recentres them on their mean and pulls them inward by the depth. GetIrregularDataSensors alone
 * maps array indices to sensor pairs, and names and lookups derive from it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ImpedRender.Library.Rendering.Coord;

namespace ImpedRender.Library.Model.SensorLayoutShapes {

	public class IrregularSensorLayout : ISensorLayoutShape {

		private readonly int sensorCount;
		private readonly List<Descartes2D> coordinates;
		private readonly List<double> distances;
		/// <summary>
		/// Length is 2n−1 for n sensors: 2n−3 distances, then the depth at index 2n−3 and the bark
		/// thickness at 2n−2.
		/// </summary>
		private readonly double[] irregular;
		double maxRadius = double.NaN;

		public IrregularSensorLayout(int numSensors) {
			if(numSensors < 1) { throw new ArgumentOutOfRangeException(nameof(numSensors)); }

			this.sensorCount = numSensors;
			this.coordinates = new List<Descartes2D>();
			this.distances = new List<double>();
			this.irregular = new double[this.IrregularDataCount];
			this.CoordinatesInCM = new ReadOnlyCollection<Descartes2D>(this.coordinates);
			this.DistancesInCM = new ReadOnlyCollection<double>(this.distances);

			this.InitializeParameters();
		}

		public double PenetrationDepthInCM {
			get { return this.irregular[this.IrregularDataCount - 2]; }
			set {
				if(double.IsNaN(value) || double.IsInfinity(value) || (value < 0)) { throw new ArgumentOutOfRangeException(); }
				this.irregular[this.IrregularDataCount - 2] = value;
				this.OnParametersChanged();
			}
		}

		public double BarkThicknessInCM {
			get { return this.irregular[this.IrregularDataCount - 1]; }
			set {
				if(double.IsNaN(value) || double.IsInfinity(value) || (value < 0)) { throw new ArgumentOutOfRangeException(); }
				this.irregular[this.IrregularDataCount - 1] = value;
				this.OnParametersChanged();
			}
		}

		public int SensorCount => this.sensorCount;

		public string[] ParameterNames {
			get {
				var names = new string[this.IrregularDataCount];
				for(var i = 0; i < names.Length; i++) {
					names[i] = this.GetIrregularDataName(i);
				}
				return names;
			}
		}

		/// <summary>
		/// Distance names are matched ordinally on the formatted text, so "1 - 3" is found but "3 -
		/// 1" is not.
		/// </summary>
		double ISensorLayoutShape.GetParameter(string parameterName) {
			// PD
			if(SensorLayoutParameterNames.Comparer.Equals(parameterName, SensorLayoutParameterNames.PenetrationDepthInCM)) {
				return this.PenetrationDepthInCM;
			}
			// BT
			if(SensorLayoutParameterNames.Comparer.Equals(parameterName, SensorLayoutParameterNames.BarkThicknessInCM)) {
				return this.BarkThicknessInCM;
			}
			// other
			var index = this.GetIrregularDataIndex(parameterName);
			if(index != -1) { return this.irregular[index]; }
			throw new KeyNotFoundException("Unknown sensor layout parameter: \"" + parameterName + "\".");
		}

		void ISensorLayoutShape.SetParameter(string parameterName, double value) {
			// PD
			if(SensorLayoutParameterNames.Comparer.Equals(parameterName, SensorLayoutParameterNames.PenetrationDepthInCM)) {
				this.PenetrationDepthInCM = value;
				return;
			}
			// BT
			if(SensorLayoutParameterNames.Comparer.Equals(parameterName, SensorLayoutParameterNames.BarkThicknessInCM)) {
				this.BarkThicknessInCM = value;
				return;
			}

			// Distances may not be negative or non-finite. Zero passes this check but makes the
			// rebuild fail.
			if(double.IsNaN(value) || double.IsInfinity(value) || (value < 0)) { throw new ArgumentOutOfRangeException(nameof(value)); }

			// other
			var index = this.GetIrregularDataIndex(parameterName);
			if(index != -1) {
				this.irregular[index] = value;
				this.OnParametersChanged();
				return;
			}
			throw new KeyNotFoundException("Unknown sensor layout parameter: \"" + parameterName + "\".");
		}

		public bool HasValidParameters { get; private set; }

		/// <summary>
		/// The first branch copies the array and recomputes the outputs from it. The zero branch
		/// leaves HasValidParameters false, because a zero distance fails validation once anything
		/// recomputes.
		/// </summary>
		public void InitializeParameters(ISensorLayoutShape previousShape = null) {
			if(previousShape is IrregularSensorLayout previous && this.SensorCount == previous.SensorCount) {
				// shallow copy
				Array.Copy(previous.irregular, this.irregular, previous.irregular.Length);
				this.OnParametersChanged();
			} else if(previousShape?.SensorCount == this.SensorCount && previousShape?.HasValidParameters == true) {
				// seed Irregular from the previous shape. Its coordinates lie the penetration depth
				// inside the sensors, toward its center at the origin, so they are moved back out
				// first; the depth is applied again when this layout recomputes.
				var pd = (float)previousShape.GetParameter(SensorLayoutParameterNames.PenetrationDepthInCM);
				// Sensors are 1-based here, matching the pairs returned by
				// GetIrregularDataSensors.
				Descartes2D SensorAt(int sensor) {
					var coordinate = previousShape.CoordinatesInCM[sensor - 1];
					return coordinate * (1 + pd / coordinate.Length);
				}
				for(var i = 0; i < this.irregular.Length; i++) {
					// This is a copy, because GetIrregularDataSensors counts its ref argument down
					// and would otherwise change the loop variable.
					var temp = i;
					var sensors = this.GetIrregularDataSensors(ref temp);
					// Null for the last two indices, the depth and bark thickness, which are set
					// below.
					if(sensors != null) {
						var (sensor1, sensor2) = sensors.Value;
						this.irregular[i] = (SensorAt(sensor2) - SensorAt(sensor1)).Length;
					}
				}

				// seed PD and BT from the other shape
				this.PenetrationDepthInCM = previousShape.GetParameter(SensorLayoutParameterNames.PenetrationDepthInCM);
				this.BarkThicknessInCM = previousShape.GetParameter(SensorLayoutParameterNames.BarkThicknessInCM);
			} else {
				// initialize to zero, values will be provided by the user interface
				for(var i = 0; i < this.irregular.Length; i++) {
					this.irregular[i] = 0;
				}
			}
		}

		public IReadOnlyList<Descartes2D> CoordinatesInCM { get; }

		public IReadOnlyList<double> DistancesInCM { get; }

		public double MaxRadiusInCM => this.maxRadius;

		public event EventHandler Changed;

		private int IrregularDataCount => 2 * this.sensorCount - 1;

		/// <summary>
		/// Walks the distance entries in order while counting index down. It returns the 1-based
		/// pair, or null with index left as the offset past the distances: 0 for the depth and 1
		/// for the bark thickness. Example for 8 sensors: index 7 gives (5, 2), index 12 gives (5,
		/// 8), and index 13 gives null with index 0.
		/// </summary>
		private (int sensor1, int sensor2)? GetIrregularDataSensors(ref int index) {
			// distances from sensor 1
			for(var sensor = 1; sensor < this.sensorCount; sensor++) {
				if(index == 0) { return (1, sensor + 1); }
				index--;
			}
			// distances from the opposite sensor
			for(var sensor = 1; sensor < this.sensorCount; sensor++) {
				// Skips the opposite sensor's distance to itself.
				if(this.sensorCount / 2 == sensor) { continue; }
				if(index == 0) { return (this.sensorCount / 2 + 1, sensor + 1); }
				index--;
			}
			return null;
		}

		private string GetIrregularDataName(int index) {
			var sensors = this.GetIrregularDataSensors(ref index);
			if(sensors != null) {
				return SensorLayoutParameterNames.GetIrregularDataName(sensors.Value.sensor1, sensors.Value.sensor2);
			}
			switch(index) {
				case 0:
					return SensorLayoutParameterNames.PenetrationDepthInCM;
				case 1:
					return SensorLayoutParameterNames.BarkThicknessInCM;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// A linear scan that rebuilds every name. It returns −1 when none matches.
		/// </summary>
		private int GetIrregularDataIndex(string irregularDataName) {
			var count = this.IrregularDataCount;
			for(var i = 0; i < count; i++) {
				if(SensorLayoutParameterNames.Comparer.Equals(this.GetIrregularDataName(i), irregularDataName)) {
					return i;
				}
			}
			return -1;
		}

		private void ClearOutputs() {
			this.coordinates.Clear();
			this.distances.Clear();
			this.maxRadius = double.NaN;
		}

		private void OnParametersChanged() {
			try {
				// distances must be positive
				var distanceCount = this.IrregularDataCount - 2;
				for(var i = 0; i < distanceCount; i++) {
					if(this.irregular[i] <= 0) {
						throw new ArgumentException("Invalid parameter: \"" + this.GetIrregularDataName(i) + "\"");
					}
				}

				// The opposite sensor is half + 1. For odd counts the division rounds down, so 5
				// sensors use sensor 3.
				var half = this.sensorCount / 2;

				// triangle conditions
				for(var i = 1; i < half; i++) {
					if(!TriangleTest(this.irregular[i - 1], this.irregular[i + this.sensorCount - 2], this.irregular[half - 1])) {
						throw new ArgumentException("The stored values vanish the triangle condition!");
					}
				}
				for(var i = half + 1; i < this.sensorCount; i++) {
					if(!TriangleTest(this.irregular[i - 1], this.irregular[i + this.sensorCount - 3], this.irregular[half - 1])) {
						throw new ArgumentException("The stored values vanish the triangle condition!");
					}
				}

				var pd = Math.Abs(this.irregular[this.irregular.Length - 2]);

				this.ClearOutputs();

				// sensor 1 at the origin, the opposite sensor on the Y axis
				var baseline = this.irregular[half - 1];
				this.coordinates.Add(new Descartes2D(0f, 0f));
				for(var i = 1; i < half; i++) {
					// Intersects circles around sensor 1 (radius r1) and the opposite sensor
					// (radius r2): y = (r1² − r2² + b²)/(2b), x = √(r1² − y²). Example: a square
					// of side 10 with 4 sensors has b = 14.14 and r1 = r2 = 10, which puts sensor
					// 2 at (7.07, 7.07). Sensors after the opposite one take negative X.
					var y = (Math.Pow(this.irregular[i - 1], 2) - Math.Pow(this.irregular[i + this.sensorCount - 2], 2) + Math.Pow(baseline, 2)) / baseline / 2;
					this.coordinates.Add(new Descartes2D((float)Math.Sqrt(Math.Pow(this.irregular[i - 1], 2) - y * y), (float)y));
				}
				this.coordinates.Add(new Descartes2D(0f, (float)baseline));
				for(var i = half + 1; i < this.sensorCount; i++) {
					var y = (Math.Pow(this.irregular[i - 1], 2) - Math.Pow(this.irregular[i + this.sensorCount - 3], 2) + Math.Pow(baseline, 2)) / baseline / 2;
					this.coordinates.Add(new Descartes2D((float)(-Math.Sqrt(Math.Pow(this.irregular[i - 1], 2) - y * y)), (float)y));
				}

				// center of the sensors
				double sumX = 0, sumY = 0;
				for(var i = 0; i < this.coordinates.Count; i++) {
					sumX += this.coordinates[i].X;
					sumY += this.coordinates[i].Y;
				}
				// A plain mean of the sensor positions, not the centroid of the enclosed area.
				var center = new Descartes2D((float)(sumX / this.sensorCount), (float)(sumY / this.sensorCount));

				// move to the center and apply the penetration depth
				double maxLength = 0;
				for(var i = 0; i < this.sensorCount; i++) {
					// The center minus the sensor is the sensor's offset from the mean with its
					// sign reversed, a half turn that leaves distances and area unchanged.
					var coordinate = center - this.coordinates[i];
					coordinate -= coordinate * ((float)pd / coordinate.Length);
					this.coordinates[i] = coordinate;
					maxLength = Math.Max(coordinate.Length, maxLength);
				}
				this.maxRadius = maxLength;

				this.HasValidParameters = IsValidArea(this);
			} catch {
				this.ClearOutputs();
				this.HasValidParameters = false;
			}
			this.Changed?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Uses ≥, so degenerate triangles with collinear sides pass.
		/// </summary>
		private static bool TriangleTest(double a, double b, double c) => a + b >= c && a + c >= b && b + c >= a;

		/// <summary>
		/// Area in square centimetres of the polygon through the sensors in list order, and the
		/// ellipse layout uses it too. With no depth, a 10 cm square gives 100 and fails, while a
		/// 15 cm square gives 225 and passes.
		/// </summary>
		internal static bool IsValidArea(ISensorLayoutShape shape) => GetArea(shape) >= 197;

		private static double GetArea(ISensorLayoutShape shape) => Math.Abs(GetSignedArea(shape));

		/// <summary>
		/// The shoelace formula over consecutive points, wrapping from the last point to the first.
		/// Its sign depends on winding order, which GetArea discards.
		/// </summary>
		private static double GetSignedArea(ISensorLayoutShape shape) {
			double area = 0;
			var points = shape.CoordinatesInCM;
			for(var i = 0; i < points.Count; i++) {
				double x1 = points[i].X;
				double y1 = points[i].Y;
				double x2 = points[(i + 1) % points.Count].X;
				double y2 = points[(i + 1) % points.Count].Y;
				area += x1 * y2 - x2 * y1;
			}
			return area / 2;
		}
	}

}
