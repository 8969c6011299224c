using System;
using System.Globalization;

namespace ImpedRender.Library.Model.SensorLayoutShapes {

	/// <summary>Names of parameters stored in <see cref="ISensorLayoutShape"/>.</summary>
	public static class SensorLayoutParameterNames {

		/// <summary>De facto standard for string comparisons of sensor layout parameter names.</summary>
		public static readonly StringComparer Comparer = StringComparer.Ordinal;

		// elliptic

		/// <summary>Name of elliptic circumference.</summary>
		public const string CircumferenceInCM = "C";

		/// <summary>Name of elliptic diagonal 1.</summary>
		public const string Diagonal1InCM = "D1";

		/// <summary>Name of elliptic diagonal 2.</summary>
		public const string Diagonal2InCM = "D2";

		// irregular

		/// <summary>The name of the sensor distance parameters is <code>"<paramref name="sensor1" />, <paramref name="sensor2" />"</code>.</summary>
		/// <remarks><para><paramref name="sensor1" /> and <paramref name="sensor2" /> are 1-based; they are inclusive with order-less semantics.</para></remarks>
		public static string GetIrregularDataName(int sensor1, int sensor2) => string.Format(CultureInfo.InvariantCulture, "{0} - {1}", sensor1, sensor2);

		/// <summary>The inverse of <see cref="GetIrregularDataName(int, int)"/> for parameters.</summary>
		public static (int sensor1, int sensor2)? ParseIrregularDataName(string distanceBetween) {
			// parse "<int> - <int>"
			if(string.IsNullOrWhiteSpace(distanceBetween)) {
				return null;
			}

			var middle = distanceBetween.IndexOf(" - ", StringComparison.Ordinal);
			if(middle == -1) {
				return null;
			}

			// ReSharper disable once TooWideLocalVariableScope
			int sensor1, sensor2;
			// The separator is 3 characters long, so the second number starts at middle + 3.
			if(!int.TryParse(distanceBetween.Substring(0, middle), NumberStyles.Integer, CultureInfo.InvariantCulture, out sensor1) ||
			   !int.TryParse(distanceBetween.Substring(middle + 3), NumberStyles.Integer, CultureInfo.InvariantCulture, out sensor2)) {
				return null;
			}
			return (sensor1, sensor2);
		}

		// both

		/// <summary>Name of penetration depth.</summary>
		public const string PenetrationDepthInCM = "PD";

		/// <summary>Name of bark thickness.</summary>
		public const string BarkThicknessInCM = "BT";
	}

}
