namespace Zennorio.Bluetooth.Reflection
{
	public enum BtManagerStatus
	{
		/// <summary>
		/// Stopped is zero, so a default-initialized status reads as Stopped.
		/// </summary>
		Stopped = 0,
		WaitingForBluetoothRadio,
		Searching,
		Connecting,
		Connected
	}
}
