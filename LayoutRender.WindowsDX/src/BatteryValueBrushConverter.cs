/*
 * Picks the brush for a caliper battery display from a multi-binding. It reads a caliper status
 * and a low-charge flag out of the bound values and maps them to red, a risk brush or black.
 */
using System;
using System.Windows.Media;
using System.Windows.Data;
using System.Globalization;

using ImpedRender.Library.ViewModel;

namespace LayoutRender.WindowsDX
{
	public class BatteryValueBrushConverter : IMultiValueConverter
	{
		private static Brush Convert(BluetoothCaliperViewModel.StatusOption status, bool batteryHasLowCharge)
		{
			// Low charge wins over every status, including the one not set yet.
			if (batteryHasLowCharge)
			{
				return Brushes.Red;
			}

			// The status before its first change lies outside the enum
			if (status == (BluetoothCaliperViewModel.StatusOption)(-1))
			{
				return SerialPortConnectionBrushConverter.DarkUnknownRiskBrush;
			}

			return Brushes.Black;
		}

		/// <summary>
		/// Values are matched by type, not position, so the binding order does not matter. A later
		/// value of the same type overwrites an earlier one, and values of other types are ignored.
		/// Until both a status and a bool are present, it returns null instead of a brush.
		/// </summary>
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			BluetoothCaliperViewModel.StatusOption? caliperStatus = null;
			bool? batteryHasLowCharge = null;

			if (values != null)
			{
				for (int i = 0; i < values.Length; i++)
				{
					object value = values[i];

					if (value is BluetoothCaliperViewModel.StatusOption status)
					{
						caliperStatus = status;
						continue;
					}

					if (value is bool lowCharge)
					{
						batteryHasLowCharge = lowCharge;
						continue;
					}
				}
			}

			if (caliperStatus.HasValue && batteryHasLowCharge.HasValue)
			{
				return Convert(caliperStatus.Value, batteryHasLowCharge.Value);
			}

			return null;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
