/*
 * Parent component that CreateAndRegister builds together with its sensor layout, measurement, 2D
 * renderer and evaluation children, adding the four children to the project before itself. The
 * sensor count lives in the layout's shape, and only even values from 16 to 32 are accepted. Its
 * own JSON is an empty object with format version 1. It can save only when both the layout and the
 * measurement can.
 */
using System;
using Zennorio.Core;
using Newtonsoft.Json.Linq;

namespace ImpedRender.Library.Model {
	public class PrivoToLayerComponent : ProjectComponentBase {
		public const string ComponentType = "privoToLayer";
		public const int DefaultSensorCount = 16;
		public const int MinSensorCount = 16;
		public const int MaxSensorCount = 32;
		private const int FormatVersion = 1;

		private PrivoToLayerComponent(string componentName = ComponentType) : base(ComponentType, componentName) {}

		public static PrivoToLayerComponent CreateAndRegister(ProjectArchive project) {
			if (project == null) {
				throw new ArgumentNullException(nameof(project));
			}

			var component = new PrivoToLayerComponent(ComponentType);
			component.SensorLayout = new SensorLayoutComponent("sensorLayout");
			// The measurement is the only child given a reference to this parent component.
			component.Measurement = new PrivoToMeasurementComponent(component, "privoToMeasurement");
			component.Renderer = new PrivoTo2DRendererComponent("privoTo2DRenderer");
			component.Evaluation = new PrivoToEvaluationComponent("privoToEvaluation");
			project.Components.Add(component.SensorLayout);
			project.Components.Add(component.Measurement);
			project.Components.Add(component.Renderer);
			project.Components.Add(component.Evaluation);
			project.Components.Add(component);

			return component;
		}

		public SensorLayoutComponent SensorLayout { get; private set; }
		public PrivoToMeasurementComponent Measurement { get; private set; }
		public PrivoTo2DRendererComponent Renderer { get; private set; }
		public PrivoToEvaluationComponent Evaluation { get; private set; }

		public int SensorCount {
			get => SensorLayout.Shape.SensorCount;
			// Invalid counts throw before the layout is touched; Reset goes through here with the
			// default of 16.
			set {
				if (!IsValidSensorCount(value)) {
					throw new ArgumentException("Invalid sensor count!");
				}

				SensorLayout.ChangeSensorShape(value);
			}
		}

		public override bool CanSave => SensorLayout.CanSave && Measurement.CanSave;

		protected override void OnReset() {
			SensorCount = DefaultSensorCount;
		}

		protected override void OnLoading(int componentFormatVersionFound, JObject json) {
			if (componentFormatVersionFound != FormatVersion) {
				throw new FormatException($"Unknown format version: { componentFormatVersionFound }! (Expected: { FormatVersion })");
			}
		}

		protected override void OnSaving(out int componentFormatVersion, out JObject json) {
			componentFormatVersion = FormatVersion;
			json = new JObject();
		}

		protected override void OnSaved() {}

		/// <summary>
		/// Public wrapper so code outside the class can flag this component as changed.
		/// </summary>
		public void MarkAsChanged() {
			base.MarkAsChanged();
		}

		public static bool IsValidSensorCount(int sensorCount) {
			// With bounds 16 and 32: 16, 24 and 32 pass, while 17 (odd), 14 (too low) and 34 (too
			// high) fail.
			if (sensorCount < MinSensorCount || sensorCount > MaxSensorCount || (sensorCount % 2) != 0) {
				return false;
			}

			return true;
		}
	}
}
