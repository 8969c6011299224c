using System;
using Xunit;
using Zennorio.Utils;

namespace PrivoTo.Tests {
	public class DevicesTests {
		[Fact]
		public void MergeCopiesBluetoothNameAndDirectionOntoThePortOfTheSameName() {
			var ports = new[] {
				new SerialPortInfo("COM3", "USB Serial Device", null),
				new SerialPortInfo("COM5", "Standard Serial over Bluetooth link", null),
				new SerialPortInfo("COM6", "Standard Serial over Bluetooth link", null),
			};
			var btPorts = new[] {
				new BluetoothSerialPortInfo("COM6", null, false),
				new BluetoothSerialPortInfo("com5", "Caliper_1A2B", true),
			};

			SerialPortInfo[] merged = SerialPortInfo.Merge(ports, btPorts);

			Assert.Equal(new[] { "COM3", "COM5", "COM6" }, Array.ConvertAll(merged, p => p.PortName));
			Assert.Null(merged[0].BluetoothName);
			Assert.Null(merged[0].IsBluetoothOutgoing);
			Assert.Equal("Caliper_1A2B", merged[1].BluetoothName);
			Assert.True(merged[1].IsBluetoothOutgoing);
			Assert.False(merged[2].IsBluetoothOutgoing);
		}
	}
}
