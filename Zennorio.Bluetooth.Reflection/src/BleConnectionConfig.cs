using System;
using System.Threading.Tasks;

namespace Zennorio.Bluetooth.Reflection
{
	/// <summary>
	/// Which device to connect to (the first whitelisted advertiser, or a text MAC address such as
	/// "00:11:22:33:44:55") and which notify characteristic to subscribe to.
	/// </summary>
	public class BleConnectionConfig
	{
		public enum ConnectOption
		{
			Scan,
			Connect_By_MacAddress
		}

		public BleConnectionConfig(string bleDeviceId, ConnectOption connectOption, Guid serviceId, Guid characteristicId)
		{
			this.DeviceAddress = bleDeviceId;
			this.DeviceConnectOption = connectOption;
			this.NotifyCharacteristicService = serviceId;
			this.NotifyCharacteristic = characteristicId;
		}

		public string DeviceAddress { get; }

		public ConnectOption DeviceConnectOption { get; }

		public Guid NotifyCharacteristicService { get; }

		public Guid NotifyCharacteristic { get; }

		/// <summary>
		/// False: only the notify service, or characteristic, is fetched from the device.
		/// </summary>
		public bool GetAllServices { get; set; }

		public bool GetAllCharacteristics { get; set; }

		public Func<IBleDevice, Task> BeforeSubscribingToNotifications { get; set; }

		/// <summary>
		/// Reconnect when no notification came for this long; zero turns it off.
		/// </summary>
		public TimeSpan NoDataTimeout { get; set; }
	}
}
