using System;
using System.IO.Ports;
using System.Linq;

namespace Zennorio.Utils
{
	/// <summary>
	/// One present COM port: its name, the device description and, once merged with the
	/// Bluetooth port list, the remote Bluetooth device's name and the port's direction.
	/// </summary>
	public class SerialPortInfo : IComparable
	{
		private readonly string description;

		public SerialPortInfo(string portName, string description, string bluetoothName, string[] hardwareId = null, bool? isBluetoothOutgoing = null)
		{
			this.PortName = portName ?? throw new ArgumentNullException(nameof(portName));
			this.description = description;
			this.BluetoothName = bluetoothName;
			this.HardwareId = hardwareId ?? Array.Empty<string>();
			this.IsBluetoothOutgoing = isBluetoothOutgoing;
		}

		public string PortName { get; }

		/// <summary>
		/// "description (COM3)", as Windows names the port, or the port name alone.
		/// </summary>
		public string DisplayName => string.IsNullOrWhiteSpace(this.description)
			? this.PortName
			: this.description + " (" + this.PortName + ")";

		public string BluetoothName { get; }

		/// <summary>
		/// Null for a port that is not a Bluetooth port (or not known to be one).
		/// </summary>
		public bool? IsBluetoothOutgoing { get; }

		public string[] HardwareId { get; }

		/// <summary>
		/// On Windows the present ports of the Ports setup class, elsewhere the port names .NET
		/// lists; sorted either way.
		/// </summary>
		public static SerialPortInfo[] FindQuick()
		{
			if (OperatingSystem.IsWindows())
				return SetupApiDll.FindPorts();

			SerialPortInfo[] ports = SerialPort.GetPortNames()
				.Distinct()
				.Select(name => new SerialPortInfo(name, null, null))
				.ToArray();
			Array.Sort(ports);
			return ports;
		}

		/// <summary>
		/// Copies the Bluetooth name and direction onto the port of the same name. Without
		/// Bluetooth ports the ports array itself is returned.
		/// </summary>
		public static SerialPortInfo[] Merge(SerialPortInfo[] ports, BluetoothSerialPortInfo[] btPorts)
		{
			if (ports == null || btPorts == null || btPorts.Length == 0)
				return ports;

			return ports.Select(port => {
				BluetoothSerialPortInfo bt = btPorts.FirstOrDefault(b => string.Equals(b.PortName, port.PortName, StringComparison.OrdinalIgnoreCase));
				return (bt == null)
					? port
					: new SerialPortInfo(port.PortName, port.description, bt.BluetoothName, port.HardwareId, bt.IsOutgoing);
			}).ToArray();
		}

		/// <summary>
		/// Orders by the name's letters, then by its number, so COM2 comes before COM10.
		/// </summary>
		public int CompareTo(object obj)
		{
			if (!(obj is SerialPortInfo other))
				return 1;
			SplitNumber(this.PortName, out string prefix1, out long number1);
			SplitNumber(other.PortName, out string prefix2, out long number2);
			int result = string.Compare(prefix1, prefix2, StringComparison.OrdinalIgnoreCase);
			if (result == 0)
				result = number1.CompareTo(number2);
			return (result != 0) ? result : string.Compare(this.PortName, other.PortName, StringComparison.Ordinal);
		}

		private static void SplitNumber(string portName, out string prefix, out long number)
		{
			int start = portName.Length;
			while (start > 0 && char.IsDigit(portName[start - 1]))
				start--;
			prefix = portName.Substring(0, start);
			if (!long.TryParse(portName.Substring(start), out number))
				number = -1;
		}
	}
}
