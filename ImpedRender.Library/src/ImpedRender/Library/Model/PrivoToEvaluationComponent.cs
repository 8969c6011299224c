/*
 * Optional project component that keeps an array of StartEndInfo process results and persists it
 * as the JSON array "processResults" under format version 1. Every assignment goes through the
 * ProcessResults setter, which turns an empty array into null, stores a clone and marks the
 * component changed. Reset clears the results. Loading parses each array element with
 * StartEndInfo.Parse. Saving writes an empty array when nothing is stored.
 */
using Zennorio.Core;
using static Zennorio.Core.BackgroundProcess;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace ImpedRender.Library.Model {
	public class PrivoToEvaluationComponent : ProjectComponentBase {
		public const string ComponentType = "privoToEvaluation";
		private const int FormatVersion = 1;

		private StartEndInfo[] _processResults;

		public PrivoToEvaluationComponent(string componentName = ComponentType) : base (ComponentType, componentName) {}

		protected override bool IsRequiredComponent => false;

		public StartEndInfo[] ProcessResults {
			get => _processResults;
			set {
				value = value == null || value.Length == 0 ? null : value;

				// Compares references, so a new array with identical contents still counts as a
				// change, while assigning null or empty when already null does not.
				if (_processResults != value) {
					_processResults = (StartEndInfo[])value?.Clone();
					MarkAsChanged();
				}
			}
		}

		public override bool CanSave => true;
		
		protected override void OnReset() {
			ProcessResults = null;
		}

		protected override void OnLoading(int componentFormatVersionFound, JObject json) {
			if (componentFormatVersionFound != FormatVersion) {
				throw new FormatException($"Unknown format version: { componentFormatVersionFound }! (Expected: { FormatVersion })");
			}

			var arr = (JArray)json["processResults"];
			if (arr.Count == 0) {
				ProcessResults = null;
			} else {
				ProcessResults = arr
					.Cast<JObject>()
					.Select(obj => StartEndInfo.Parse(obj))
					.ToArray();
			}
		}

		protected override void OnSaving(out int componentFormatVersion, out JObject json) {
			componentFormatVersion = FormatVersion;

			var arr = ProcessResults?.Length > 0
				? ProcessResults
					.Select(info => info.ToJSON(true))
					.ToArray()
				: new JObject[0];
			json = new JObject(
				new JProperty("processResults", new JArray(arr))
			);
		}

		protected override void OnSaved() {}
	}
}
