/*
 * Maps a float value to an XNA colour by blending linearly between colour stops sorted by value.
 * Stops come from the constructor or from JSON whose "colors" array holds objects with "value" and
 * an eight-digit hex "rgba" string. The constructor checks the stops, copies them and sorts them;
 * GetColorAt and CreateCopy both rely on that ascending, duplicate-free order.
 */
using System.Linq;

namespace ImpedRender.Library
{
    public class ColorScheme
    {
        public ColorScheme(params ColorData[] colorData)
        {
            if (colorData == null || colorData.Length == 0)
                throw new System.ArgumentException("At least one item must be present!");
            // Duplicate values collapse in the set, so stops 0, 0.5, 0.5 give a count of 2 against
            // a length of 3 and are rejected.
            System.Collections.Generic.HashSet<float> distinctValue = new System.Collections.Generic.HashSet<float>(from data in colorData select data.Value);
            if (distinctValue.Count != colorData.Length)
				throw new System.ArgumentException("The value component of color data items must be unique!");
			colors = new ColorData[colorData.Length];
			// Sorting a copy leaves the caller's array in its own order.
			System.Array.Copy(colorData, colors, colorData.Length);
			System.Array.Sort(colors, (ColorData d1, ColorData d2) => d1.Value.CompareTo(d2.Value));
			Values = new System.Collections.ObjectModel.ReadOnlyCollection<float>((from c in colors select c.Value).ToArray());
		}
		public static ColorScheme LoadFromJSON(string json)
		{
			Newtonsoft.Json.Linq.JObject root = Newtonsoft.Json.Linq.JObject.Parse(json,
				new Newtonsoft.Json.Linq.JsonLoadSettings { LineInfoHandling = Newtonsoft.Json.Linq.LineInfoHandling.Load });
			// The cast throws if "colors" is present but is not a JSON array.
			Newtonsoft.Json.Linq.JArray items = (Newtonsoft.Json.Linq.JArray)root["colors"];
			return new ColorScheme((from item in items
									let obj = (Newtonsoft.Json.Linq.JObject)item
									let value = (float)obj["value"]
									let color = ParseColorString((string)obj["rgba"])
									select new ColorScheme.ColorData(value, color)).ToArray());
		}
		private static Microsoft.Xna.Framework.Color ParseColorString(string rgba)
		{
			rgba = rgba?.Trim();
			if (string.IsNullOrEmpty(rgba))
				throw new System.FormatException("The string may not be null or empty!");
			// Exactly two hex digits per channel in R, G, B, A order, so "FF000080" gives red with
			// alpha 128.
			if (rgba.Length != 8)
				throw new System.FormatException("Invalid color string length! (" + rgba + ")");
			byte r, g, b, a;
			if (!byte.TryParse(rgba.Substring(0, 2), System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out r) ||
				!byte.TryParse(rgba.Substring(2, 2), System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out g) ||
				!byte.TryParse(rgba.Substring(4, 2), System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out b) ||
				!byte.TryParse(rgba.Substring(6, 2), System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out a))
				throw new System.FormatException("Invalid color string format! (" + rgba + ")");
			return new Microsoft.Xna.Framework.Color(r, g, b, a);
		}
		public System.Collections.Generic.IReadOnlyList<float> Values { get; }
		public Microsoft.Xna.Framework.Color GetColorAt(float value)
		{
			// Rounds the blended channel and clamps it to 0..255 so the byte cast cannot wrap.
			byte Interpolate(byte lower, byte upper, float amount)
			{
				double result = (1.0 - amount) * lower + amount * upper;
				return (byte)System.Math.Min(255, System.Math.Max(0, (int)System.Math.Round(result)));
			}

			if (float.IsNaN(value) || float.IsInfinity(value))
				throw new System.ArgumentOutOfRangeException(nameof(value));
			// Values at or outside the end stops clamp to the end colours instead of
			// extrapolating.
			if (value <= colors[0].Value)
				return colors[0].Color;
			if (value >= colors[colors.Length - 1].Value)
				return colors[colors.Length - 1].Color;
			ColorData lower = default, upper = default;
			// The loop finds the first stop at or above the value; the earlier clamping ensures
			// one is found with i at least 1.
			for (int i = 1; i < colors.Length; i++)
			{
				if (value <= colors[i].Value)
				{
					upper = colors[i];
					lower = colors[i - 1];
					break;
				}
			}
			if (lower.Value == value)
				return lower.Color;
			if (upper.Value == value)
				return upper.Color;
			// With stops at 0 and 10 and a value of 2.5, amount is 0.25, so a red channel going
			// from 0 to 200 becomes 50.
			float amount = (value - lower.Value) / (upper.Value - lower.Value);
			return new Microsoft.Xna.Framework.Color(Interpolate(lower.Color.R, upper.Color.R, amount), Interpolate(lower.Color.G, upper.Color.G, amount),
														Interpolate(lower.Color.B, upper.Color.B, amount), Interpolate(lower.Color.A, upper.Color.A, amount));
		}
		public ColorScheme CreateCopy(float newMin, float newMax)
		{
			if (float.IsNaN(newMin) || float.IsInfinity(newMin))
				throw new System.ArgumentOutOfRangeException(nameof(newMin));
			if (float.IsNaN(newMax) || float.IsInfinity(newMax))
				throw new System.ArgumentOutOfRangeException(nameof(newMax));
			// An empty or reversed range is rejected.
			if (newMin >= newMax)
				throw new System.ArgumentException();
			float minWert = colors[0].Value, maxWert = colors[colors.Length - 1].Value;
			ColorData[] newMappings = new ColorData[colors.Length];
			for (int i = 0; i < newMappings.Length; i++)
				// A single colour has no range and goes to newMin.
				newMappings[i] = new ColorData((maxWert > minWert ? (colors[i].Value - minWert) / (maxWert - minWert) : 0f) * (newMax - newMin) + newMin, colors[i].Color);
			return new ColorScheme(newMappings);
		}
		/// <summary>
		/// A single stop, pairing a value with a colour; it rejects NaN and infinite values.
		/// </summary>
		public struct ColorData
		{
			public ColorData(float value, Microsoft.Xna.Framework.Color color)
			{
				if (float.IsNaN(value) || float.IsInfinity(value))
					throw new System.ArgumentOutOfRangeException(nameof(value));
				Value = value;
				Color = color;
			}
			public float Value { get; }
			public Microsoft.Xna.Framework.Color Color { get; }
		}
		/// <summary>
		/// Sorted by ascending Value with unique values and at least one entry, as the constructor
		/// enforces.
		/// </summary>
		private readonly ColorData[] colors;
    }
}
