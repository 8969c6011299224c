using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace LayoutRender.WindowsDX
{
	/// <summary>
	/// The electrode spacings offered for a sensor count: 1 to a quarter of the count, each of
	/// which gives a valid measurement order.
	/// </summary>
	public class ElectrodeSpacingsConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value is int sensorCount ? Enumerable.Range(1, sensorCount / 4).ToArray() : new int[0];
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
