/*
 * Models sensors placed around an elliptic cross-section given by two diagonals, a circumference,
 * a penetration depth and a bark thickness. Every setter validates and stores its value, then
 * calls OnParametersChanged, which refills the output lists in place. It computes positions evenly
 * spaced by angle on the ellipse scaled by the circumference correction, perimeter distances from
 * sensor 0, positions pulled inward by the depth, and the largest radius. A failed rebuild clears
 * the outputs and marks the parameters invalid, and Changed is raised either way.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ImpedRender.Library.Rendering.Coord;

namespace ImpedRender.Library.Model.SensorLayoutShapes {

	public class EllipseSensorLayout : ISensorLayoutShape {

		private readonly int sensorCount;
		private readonly List<Descartes2D> coordinates;
		private readonly List<double> distances;
		private double d1, d2;
		private double c;
		private double pd, bt;
		/// <summary>
		/// NaN whenever no outputs exist, either before the first successful rebuild or after a
		/// failed one.
		/// </summary>
		double maxRadius = double.NaN;

		public EllipseSensorLayout(int numSensors) {
			if(numSensors < 1) { throw new ArgumentOutOfRangeException(nameof(numSensors)); }

			this.sensorCount = numSensors;
			this.coordinates = new List<Descartes2D>();
			this.distances = new List<double>();
			// These views wrap the lists themselves, so clearing and refilling the lists in a
			// rebuild shows through without replacing the properties.
			this.CoordinatesInCM = new ReadOnlyCollection<Descartes2D>(this.coordinates);
			this.DistancesInCM = new ReadOnlyCollection<double>(this.distances);

			// InitializeParameters goes through the setters, so the early rebuilds see half-set
			// values. After D1 alone, C is still 0, the correction is 0 and that rebuild fails.
			this.InitializeParameters();
		}

		public double Diagonal1InCM {
			get { return this.d1; }
			set {
				// NaN, infinity and values below 0.1 cm are rejected before anything changes. An
				// accepted value triggers a full rebuild and a Changed event.
				if(double.IsNaN(value) || double.IsInfinity(value) || (value < 0.1)) { throw new ArgumentOutOfRangeException(); }
				this.d1 = value;
				this.OnParametersChanged();
			}
		}

		public double Diagonal2InCM {
			get { return this.d2; }
			set {
				if(double.IsNaN(value) || double.IsInfinity(value) || (value < 0.1)) { throw new ArgumentOutOfRangeException(); }
				this.d2 = value;
				this.OnParametersChanged();
			}
		}

		public double CircumferenceInCM {
			get { return this.c; }
			set {
				if(double.IsNaN(value) || double.IsInfinity(value) || (value < 0.1)) { throw new ArgumentOutOfRangeException(); }
				this.c = value;
				this.OnParametersChanged();
			}
		}

		public double PenetrationDepthInCM {
			get { return this.pd; }
			set {
				if(double.IsNaN(value) || double.IsInfinity(value) || (value < 0)) { throw new ArgumentOutOfRangeException(); }
				this.pd = value;
				this.OnParametersChanged();
			}
		}

		public double BarkThicknessInCM {
			get { return this.bt; }
			set {
				if(double.IsNaN(value) || double.IsInfinity(value) || (value < 0)) { throw new ArgumentOutOfRangeException(); }
				this.bt = value;
				this.OnParametersChanged();
			}
		}

		/// <summary>
		/// Ratio of the given circumference to the perimeter estimated from the diagonals,
		/// 2(π·D1·D2 + (D1−D2)²)/(D1+D2), which is π·D for a circle. Example: D1 = D2 = 10 and C =
		/// 33 give an estimate of 31.42 and a correction of about 1.05.
		/// </summary>
		private double Correction => this.c / (2 * (Math.PI * this.d1 * this.d2 + Math.Pow(this.d1 - this.d2, 2)) / (this.d1 + this.d2));

		public double CorrectedMajorAxisInCM {
			get {
				if(!this.HasValidParameters) { throw new InvalidOperationException(); }
				// The axis is scaled by the correction, then shortened by the penetration depth at
				// both ends. It throws while the parameters are invalid.
				return this.Correction * (Math.Max(this.Diagonal1InCM, this.Diagonal2InCM) - 2 * this.PenetrationDepthInCM);
			}
		}

		public double CorrectedMinorAxisInCM {
			get {
				if(!this.HasValidParameters) { throw new InvalidOperationException(); }
				return this.Correction * (Math.Min(this.Diagonal1InCM, this.Diagonal2InCM) - 2 * this.PenetrationDepthInCM);
			}
		}

		public int SensorCount => this.sensorCount;

		public string[] ParameterNames => new[] {
			SensorLayoutParameterNames.Diagonal1InCM,
			SensorLayoutParameterNames.Diagonal2InCM,
			SensorLayoutParameterNames.CircumferenceInCM,
			SensorLayoutParameterNames.PenetrationDepthInCM,
			SensorLayoutParameterNames.BarkThicknessInCM,
		};

		double ISensorLayoutShape.GetParameter(string parameterName) {
			// D1
			if(SensorLayoutParameterNames.Comparer.Equals(parameterName, SensorLayoutParameterNames.Diagonal1InCM)) {
				return this.Diagonal1InCM;
			}
			// D2
			if(SensorLayoutParameterNames.Comparer.Equals(parameterName, SensorLayoutParameterNames.Diagonal2InCM)) {
				return this.Diagonal2InCM;
			}
			// C
			if(SensorLayoutParameterNames.Comparer.Equals(parameterName, SensorLayoutParameterNames.CircumferenceInCM)) {
				return this.CircumferenceInCM;
			}
			// PD
			if(SensorLayoutParameterNames.Comparer.Equals(parameterName, SensorLayoutParameterNames.PenetrationDepthInCM)) {
				return this.PenetrationDepthInCM;
			}
			// BT
			if(SensorLayoutParameterNames.Comparer.Equals(parameterName, SensorLayoutParameterNames.BarkThicknessInCM)) {
				return this.BarkThicknessInCM;
			}
			throw new KeyNotFoundException("Unknown sensor layout parameter: \"" + parameterName + "\".");
		}

		void ISensorLayoutShape.SetParameter(string parameterName, double value) {
			// D1
			if(SensorLayoutParameterNames.Comparer.Equals(parameterName, SensorLayoutParameterNames.Diagonal1InCM)) {
				this.Diagonal1InCM = value;
				return;
			}
			// D2
			if(SensorLayoutParameterNames.Comparer.Equals(parameterName, SensorLayoutParameterNames.Diagonal2InCM)) {
				this.Diagonal2InCM = value;
				return;
			}
			// C
			if(SensorLayoutParameterNames.Comparer.Equals(parameterName, SensorLayoutParameterNames.CircumferenceInCM)) {
				this.CircumferenceInCM = value;
				return;
			}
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
			throw new KeyNotFoundException("Unknown sensor layout parameter: \"" + parameterName + "\".");
		}

		public bool HasValidParameters { get; private set; }

		public void InitializeParameters(ISensorLayoutShape previousShape = null) {
			// try to seed from another shape of the same type
			if(previousShape is EllipseSensorLayout previous) {
				this.Diagonal1InCM = previous.Diagonal1InCM;
				this.Diagonal2InCM = previous.Diagonal2InCM;
				this.CircumferenceInCM = previous.CircumferenceInCM;
				this.PenetrationDepthInCM = previous.PenetrationDepthInCM;
				this.BarkThicknessInCM = previous.BarkThicknessInCM;
			} else {
				// seed with some defaults
				this.Diagonal1InCM = 1 / Math.PI / 1;
				this.Diagonal2InCM = 1 / Math.PI / 1;
				this.CircumferenceInCM = 1;
				this.PenetrationDepthInCM = 0;
				this.BarkThicknessInCM = 0;
			}
		}

		public IReadOnlyList<Descartes2D> CoordinatesInCM { get; }

		public IReadOnlyList<double> DistancesInCM { get; }

		public double MaxRadiusInCM => this.maxRadius;

		public event EventHandler Changed;

		private void ClearOutputs() {
			this.coordinates.Clear();
			this.distances.Clear();
			this.maxRadius = double.NaN;
		}

		private void OnParametersChanged() {
			try {
				var correction = this.Correction;
				// Outside 0.85 to 1.15, the circumference and the diagonals disagree by more than
				// 15 percent.
				if(correction > 1.15 || correction < 0.85) {
					throw new ArgumentException("Not an ellipse.");
				}
				// The longer diagonal may be at most twice the shorter, whichever is given first.
				if(Math.Max(this.d1, this.d2) / Math.Min(this.d1, this.d2) > 2) {
					// For example, diagonals of 30 and 14 give a ratio of about 2.14 and are
					// rejected.
					throw new ArgumentException("Ellipse too slim.");
				}

				this.ClearOutputs();

				// sensors evenly spaced by angle
				for(var i = 0; i < this.sensorCount; i++) {
					// Sensor 0 sits at (0, correction·D1/2) on the Y axis, and later sensors
					// follow counterclockwise with Y pointing up, with D2 along the X axis.
					var angle = i * 2 * Math.PI / this.sensorCount;
					this.coordinates.Add(new Descartes2D((float)(-correction * this.d2 / 2 * Math.Sin(angle)), (float)(correction * this.d1 / 2 * Math.Cos(angle))));
				}

				// distances along the perimeter
				for(var i = 0; i < this.sensorCount; i++) {
					double distance = 0;
					// A left Riemann sum with 1000 steps of the arc-length integrand, from angle 0
					// to sensor i's angle, so each value follows the perimeter counterclockwise
					// from sensor 0. Example: a circle with D = 10, four sensors and correction 1
					// gives sensor 1 (π/2)·5 = 7.85, which is rounded to 7.9.
					for(var step = 0; step < 1000; step++) {
						var angle = step * i * 2 * Math.PI / this.sensorCount / 1000;
						distance += i * Math.PI * Math.Sqrt(Math.Pow(this.d2, 2) * Math.Pow(Math.Cos(angle), 2) + Math.Pow(this.d1, 2) * Math.Pow(Math.Sin(angle), 2)) / this.sensorCount / 1000 * correction;
					}
					this.distances.Add(Math.Round(10 * distance) / 10);
				}

				// apply the penetration depth
				double maxLength = 0;
				for(var i = 0; i < this.sensorCount; i++) {
					var coordinate = this.coordinates[i];
					// Moves the point toward the origin along its radius by the depth, so a point
					// 5 cm out with a depth of 1 ends up 4 cm out.
					coordinate -= coordinate * ((float)this.pd / coordinate.Length);
					this.coordinates[i] = coordinate;
					maxLength = Math.Max(coordinate.Length, maxLength);
				}
				this.maxRadius = maxLength;

				// Valid only if the polygon through the moved sensors encloses at least 197 square
				// centimetres, using the irregular layout's area check.
				this.HasValidParameters = IrregularSensorLayout.IsValidArea(this);
			} catch {
				this.ClearOutputs();
				this.HasValidParameters = false;
			}
			this.Changed?.Invoke(this, EventArgs.Empty);
		}
	}

}
