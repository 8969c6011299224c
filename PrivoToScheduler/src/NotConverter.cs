/*
 * Negates a boolean for WPF bindings in both directions. Each direction accepts only a bool value
 * and a bool target type and throws ArgumentException otherwise, so a null value or a
 * nullable-bool target also fails.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace PrivoTo.Scheduler {
	public class NotConverter : IValueConverter {
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			if (targetType != typeof(bool)) throw new ArgumentException("Unknown target type: " + targetType.FullName + "!");
			else if (value is bool b) return !b;
			else throw new ArgumentException("Unknown value type: " + value?.GetType().FullName + "!");
		}
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			if (!(value is bool)) throw new ArgumentException("Unknown value type: " + value?.GetType().FullName + "!");
			else if (targetType != typeof(bool)) throw new ArgumentException("Unknown target type: " + targetType.FullName + "!");
			else return !(bool)value;
		}
	}
}
