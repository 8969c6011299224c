namespace Zennorio.Bluetooth.Reflection
{
	/// <summary>
	/// Callbacks of a BLE scan: devices that advertise (again or under a new name), devices no
	/// longer seen, and the Bluetooth radio appearing or going away.
	/// </summary>
	public interface IBleScannerListener
	{
		void OnDeviceAdded(IBleDevice device);

		void OnDeviceRemoved(IBleDevice device);

		void OnBluetoothRadioChanged(bool hasRadio);
	}
}
