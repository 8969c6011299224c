using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;

namespace Zennorio.Utils
{
	/// <summary>
	/// A Bluetooth Classic serial port (SPP) with the name of its remote device and whether it is
	/// the outgoing port (this computer connects) or the incoming one.
	/// </summary>
	public class BluetoothSerialPortInfo
	{
		private const string PortsClassGuid = "{4D36E978-E325-11CE-BFC1-08002BE10318}";
		private const string BluetoothDevicesKey = @"SYSTEM\CurrentControlSet\Services\BTHPORT\Parameters\Devices\";
		private const string NoAddress = "000000000000";

		/// <summary>
		/// The port in the device name, e.g. "Standard Serial over Bluetooth link (COM5)".
		/// </summary>
		private static readonly Regex PortNameRegex = new Regex(@"\((COM\d+)\)", RegexOptions.IgnoreCase);

		/// <summary>
		/// The remote address in the device ID, e.g. "BTHENUM\{00001101-...}_LOCALMFG&0002\7&1A2B3C4D&0&001A7DDA7113_C00000000";
		/// an incoming port has the address 000000000000.
		/// </summary>
		private static readonly Regex AddressRegex = new Regex(@"&([0-9A-F]{12})_[^\\]*$", RegexOptions.IgnoreCase);

		public BluetoothSerialPortInfo(string portName, string bluetoothName, bool isOutgoing)
		{
			this.PortName = portName;
			this.BluetoothName = bluetoothName;
			this.IsOutgoing = isOutgoing;
		}

		public string PortName { get; }
		public string BluetoothName { get; }
		public bool IsOutgoing { get; }

		/// <summary>
		/// Lists the COM ports that Windows' Bluetooth stack enumerates (through WMI); throws
		/// where WMI or the Bluetooth registry cannot be read.
		/// </summary>
		public static BluetoothSerialPortInfo[] FindPorts()
		{
			var ports = new List<BluetoothSerialPortInfo>();
			using (var searcher = new ManagementObjectSearcher(
				"SELECT Name, PNPDeviceID FROM Win32_PnPEntity WHERE ClassGuid = '" + PortsClassGuid + "' AND PNPDeviceID LIKE 'BTHENUM%'"))
			using (var results = searcher.Get())
			{
				foreach (var mo in results)
				{
					using (mo)
					{
						Match portName = PortNameRegex.Match(mo["Name"] as string ?? "");
						Match address = AddressRegex.Match(mo["PNPDeviceID"] as string ?? "");
						if (!portName.Success || !address.Success)
							continue;
						bool isOutgoing = address.Groups[1].Value != NoAddress;
						string bluetoothName = isOutgoing ? GetDeviceName(address.Groups[1].Value) : null;
						ports.Add(new BluetoothSerialPortInfo(portName.Groups[1].Value.ToUpperInvariant(), bluetoothName, isOutgoing));
					}
				}
			}
			return ports.ToArray();
		}

		/// <summary>
		/// The name Windows stored for the paired device, a null-terminated UTF-8 REG_BINARY.
		/// </summary>
		private static string GetDeviceName(string address)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(BluetoothDevicesKey + address.ToLowerInvariant()))
			{
				if (!(key?.GetValue("Name") is byte[] name))
					return null;
				return Encoding.UTF8.GetString(name).TrimEnd('\0');
			}
		}
	}
}
