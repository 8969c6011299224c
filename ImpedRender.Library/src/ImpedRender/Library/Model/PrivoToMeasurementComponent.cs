using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ImpedRender.Library.FileFormats;
using Zennorio.Core;
using Newtonsoft.Json.Linq;

namespace ImpedRender.Library.Model {
	/// <summary>
	/// The measurement files of a layer: the order, the values and the expanded rows of the last complete
	/// reading, as they were in the output directory, and the sensor count they were measured with.
	/// </summary>
	public class PrivoToMeasurementComponent : ProjectComponentBase {
		public const string ComponentType = "privoToMeasurement";
		private const int FormatVersion = 1;
		private static readonly string[] MeasurementFileNames = { FileNames.MeasurementOrder, FileNames.MeasurementData, FileNames.ExpandedMeasurementData, FileNames.FullHardwareData };

		private readonly PrivoToLayerComponent layer;
		private readonly object syncLock = new object();
		private int measuredSensorCount;
		private int measurementCount;

		public PrivoToMeasurementComponent(PrivoToLayerComponent layer, string componentName = ComponentType) : base(ComponentType, componentName) {
			this.layer = layer ?? throw new ArgumentNullException(nameof(layer));
		}

		public bool HasMeasurementDataFiles => DataFiles.FileExists(FileNames.MeasurementData, true, true);

		/// <summary>
		/// Measurements only fit the sensor count they were taken with.
		/// </summary>
		public override bool CanSave {
			get {
				lock (syncLock) {
					return !HasMeasurementDataFiles || measuredSensorCount == layer.SensorCount;
				}
			}
		}

		public int GetMeasurementCount() {
			lock (syncLock) {
				return measurementCount;
			}
		}

		/// <summary>
		/// Takes the measurement files of the directory in place of the stored ones, if it holds measurement
		/// data; returns whether it did.
		/// </summary>
		public bool PrepareAddMeasurementDataFiles(string directoryPath) {
			if (!File.Exists(Path.Combine(directoryPath, FileNames.MeasurementData))) {
				return false;
			}

			lock (syncLock) {
				foreach (var fileName in MeasurementFileNames) {
					var filePath = Path.Combine(directoryPath, fileName);
					if (File.Exists(filePath)) {
						var content = File.ReadAllBytes(filePath);
						DataFiles.PrepareAddFile(new MemoryStream(content), fileName, overwriteIfExists: true);
						if (fileName == FileNames.MeasurementData) {
							measurementCount = CountValueLines(new MemoryStream(content));
						}
					} else {
						DataFiles.PrepareDeleteFile(fileName);
					}
				}
				measuredSensorCount = layer.SensorCount;
			}
			MarkAsChanged();

			return true;
		}

		/// <summary>
		/// Writes the saved measurement files into the directory.
		/// </summary>
		public void ExtractFilesTo(string directoryPath) {
			foreach (var fileName in MeasurementFileNames) {
				if (DataFiles.FileExists(fileName, true)) {
					DataFiles.ReadFile(fileName, stream => {
						using (var target = File.Create(Path.Combine(directoryPath, fileName))) {
							stream.CopyTo(target);
						}
					});
				}
			}
		}

		protected override void OnReset() {
			lock (syncLock) {
				measuredSensorCount = 0;
				measurementCount = 0;
			}
		}

		protected override void OnLoading(int componentFormatVersionFound, JObject json) {
			if (componentFormatVersionFound != FormatVersion) {
				throw new FormatException($"Unknown format version: { componentFormatVersionFound }! (Expected: { FormatVersion })");
			}

			lock (syncLock) {
				measuredSensorCount = (int)json["sensorCount"];
				if (DataFiles.FileExists(FileNames.MeasurementData, true)) {
					DataFiles.ReadFile(FileNames.MeasurementData, stream => measurementCount = CountValueLines(stream));
				}
			}
		}

		protected override void OnSaving(out int componentFormatVersion, out JObject json) {
			componentFormatVersion = FormatVersion;
			lock (syncLock) {
				json = new JObject(new JProperty("sensorCount", measuredSensorCount));
			}
		}

		protected override void OnSaved() {}

		// The values of measurement_data.dat are its non-blank lines.
		private static int CountValueLines(Stream stream) {
			using (var reader = new StreamReader(stream)) {
				int count = 0;
				string line;
				while ((line = reader.ReadLine()) != null) {
					if (!string.IsNullOrWhiteSpace(line)) {
						count++;
					}
				}
				return count;
			}
		}

		/// <summary>
		/// Reads measurement_program.dat: one "A B M N" row of electrode numbers a line.
		/// </summary>
		/// <exception cref="FormatException">A line is not four whole numbers.</exception>
		public static ABMN[] LoadMeasurementOrder(string filePath) {
			var order = new List<ABMN>();
			var lines = File.ReadAllLines(filePath);
			for (int i = 0; i < lines.Length; i++) {
				if (string.IsNullOrWhiteSpace(lines[i])) {
					continue;
				}
				var parts = lines[i].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
				var electrodes = new int[4];
				bool valid = parts.Length == 4;
				for (int j = 0; valid && j < 4; j++) {
					valid = int.TryParse(parts[j], NumberStyles.Integer, CultureInfo.InvariantCulture, out electrodes[j]);
				}
				if (!valid) {
					throw new FormatException($"Line {i + 1} is not four electrode numbers (A B M N): \"{lines[i]}\"");
				}
				order.Add(new ABMN(electrodes));
			}
			return order.ToArray();
		}

		/// <summary>
		/// True for a non-empty order whose rows hold four different electrodes, each from 1 to the sensor count.
		/// </summary>
		public static bool IsValidMeasurementOrder(ABMN[] order, int sensorCount) {
			return order != null && order.Length > 0 && order.All(abmn => {
				var electrodes = new[] { abmn.A, abmn.B, abmn.M, abmn.N };
				return electrodes.All(electrode => electrode >= 1 && electrode <= sensorCount) && electrodes.Distinct().Count() == 4;
			});
		}

		/// <summary>
		/// Writes measurement_data.dat: one value a line, in the invariant culture.
		/// </summary>
		public static void WriteFixedMeasurementDataDat(ref float[] values, string filePath) {
			using (var writer = new StreamWriter(filePath, false, Encoding.ASCII)) {
				writer.NewLine = "\r\n";
				foreach (var value in values) {
					writer.WriteLine(value.ToString("R", CultureInfo.InvariantCulture));
				}
			}
		}
	}
}
