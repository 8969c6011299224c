using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

using ImpedRender.Library.ViewModel;

namespace LayoutRender.WindowsDX
{
	/// <summary>
	/// Colours a connection status: the caliper's or the measurement device's. Stopped is black,
	/// a connection being searched for or opened is orange, a live connection is green, and a
	/// status not known yet is dark red.
	/// </summary>
	public class SerialPortConnectionBrushConverter : IValueConverter
	{
		public static readonly Brush DarkUnknownRiskBrush = CreateFrozenBrush(Color.FromRgb(0x8B, 0x1A, 0x1A));

		private static readonly Brush ConnectingBrush = Brushes.DarkOrange;

		private static readonly Brush ConnectedBrush = Brushes.Green;

		private static Brush CreateFrozenBrush(Color color)
		{
			var brush = new SolidColorBrush(color);
			brush.Freeze();
			return brush;
		}

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is BluetoothCaliperViewModel.StatusOption caliperStatus)
			{
				switch (caliperStatus)
				{
					case BluetoothCaliperViewModel.StatusOption.Stopped: return Brushes.Black;
					case BluetoothCaliperViewModel.StatusOption.Searching: return ConnectingBrush;
					case BluetoothCaliperViewModel.StatusOption.Connected: return ConnectedBrush;
				}
			}
			else if (value is MeasurementViewModel.StatusOptions deviceStatus)
			{
				switch (deviceStatus)
				{
					case MeasurementViewModel.StatusOptions.Disconnected: return Brushes.Black;
					case MeasurementViewModel.StatusOptions.Opening: return ConnectingBrush;
					case MeasurementViewModel.StatusOptions.Reading: return ConnectedBrush;
					case MeasurementViewModel.StatusOptions.Closing: return ConnectingBrush;
				}
			}

			return DarkUnknownRiskBrush;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
