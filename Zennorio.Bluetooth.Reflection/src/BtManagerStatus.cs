namespace Zennorio.Bluetooth.Reflection
{
	public enum BtManagerStatus
	{
		/// <summary>
		/// StoppedButReady is zero, so a default-initialized status reads as StoppedButReady.
		/// </summary>
		StoppedButReady = 0,
		NoRadio,
		SearchingForDevice,
		Connecting,
		Connected
	}
}
