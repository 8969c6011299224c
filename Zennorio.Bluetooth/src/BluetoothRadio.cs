using System;
using Windows.Devices.Bluetooth;
using Windows.Devices.Radios;

namespace Zennorio.Bluetooth {
	internal static class BluetoothRadio {
		/// <summary>
		/// True when the default Bluetooth adapter supports Bluetooth LE and its radio is on;
		/// throws when the Windows Bluetooth API fails.
		/// </summary>
		internal static bool HasDefaultRadio() {
			BluetoothAdapter adapter = BluetoothAdapter.GetDefaultAsync().AsTask().GetAwaiter().GetResult();
			if (adapter == null || !adapter.IsLowEnergySupported) {
				return false;
			}
			Radio radio = adapter.GetRadioAsync().AsTask().GetAwaiter().GetResult();
			return radio != null && radio.State == RadioState.On;
		}
	}
}
