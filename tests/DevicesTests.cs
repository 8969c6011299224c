using System;
using System.Collections.Generic;
using ImpedRender.Library.SerialCommunication;
using Xunit;
using Zennorio.Core;
using Zennorio.Core.SerialPort;
using Zennorio.Core.SerialPort.Caliper;
using Zennorio.Utils;
using static ImpedRender.Library.SerialCommunication.SerialCommand;

namespace PrivoTo.Tests {
	public class DevicesTests {
		/// <summary>
		/// Feeds the reply lines as CommunicationBase does (each line with its CRLF put back) and gives the
		/// judgement after each line.
		/// </summary>
		private static List<ResponseReadability> Judge(SerialCommand command, out RawSerialResponse response, params string[] lines) {
			var judgements = new List<ResponseReadability>();
			response = RawSerialResponse.Empty;
			foreach (var line in lines) {
				response = response.AppendAndParse(line + "\r\n");
				judgements.Add(command.CheckResponse(response));
			}
			return judgements;
		}

		[Fact]
		public void SetCommandsWantOk() {
			Assert.Equal(new[] { ResponseReadability.WaitForMore, ResponseReadability.Success }, Judge(SetA(3), out _, " ", " ok! "));
			Assert.Equal(new[] { ResponseReadability.Error }, Judge(SetM(2), out _, "12"));
		}

		[Fact]
		public void BatteryWantsExactlyOneNumber() {
			Assert.Equal(new[] { ResponseReadability.Success }, Judge(GetBattery, out var response, "12.5"));
			Assert.Equal(12.5f, response.GetFirstNumber());
			Assert.Equal(new[] { ResponseReadability.WaitForMore, ResponseReadability.Success }, Judge(GetBattery, out _, "", "7 "));
			Assert.Equal(new[] { ResponseReadability.Error }, Judge(GetBattery, out _, "1 2"));
			Assert.Equal(new[] { ResponseReadability.Error }, Judge(GetBattery, out _, "x"));
			Assert.Equal(new[] { ResponseReadability.Error }, Judge(GetBattery, out _, "Ok!"));
		}

		[Fact]
		public void MeasurementsWantFourteenNumbersOverOneOrMoreLines() {
			Assert.Equal(
				new[] { ResponseReadability.WaitForMore, ResponseReadability.Success },
				Judge(GetMeasurements, out var response, "1 -2.5 3e2 NaN 5 6 7 ", "8,9 10 11 12 13 0"));
			var numbers = response.GetNumbers();
			Assert.Equal(14, numbers.Length);
			Assert.Equal(300f, numbers[2]);
			Assert.True(float.IsNaN(numbers[3]));
			Assert.Equal(0f, numbers[13]);
			Assert.Equal(new[] { ResponseReadability.Success }, Judge(GetMeasurements, out _, "1 2 3 4 5 6 7 8 9 10 11 12 13 14 "));
			Assert.Equal(new[] { ResponseReadability.Error }, Judge(GetMeasurements, out _, "1 2 3 4 5 6 7 8 9 10 11 12 13 14 15"));
		}

		[Fact]
		public void CaliperParserReadsLengthAndBattery() {
			var parser = new BluetoothCaliperParser(new ImmediateUIThread(), RegexCompiler.Default);
			var received = new List<CaliperMeasurement>();
			parser.DataReceived += (s, m) => received.Add(m);

			Assert.Equal(ParseResult.Success, parser.OnLineRead("DATA = +1234 mm, BAT = 3700 mV"));
			Assert.Equal(ParseResult.Inconclusive, parser.OnLineRead("  "));
			Assert.Equal(ParseResult.Error, parser.OnLineRead("DATA = -5 mm, BAT = 3700 mV"));

			var measurement = Assert.Single(received);
			Assert.Equal(1234, measurement.LengthInMillimeters);
			Assert.Equal(3700, measurement.BatteryInMillivolts);
		}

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
