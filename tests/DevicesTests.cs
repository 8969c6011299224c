/*
 * Checks device-side parsing and port handling: how serial command replies are judged line by
 * line, how caliper lines are parsed, how Bluetooth details are merged onto serial ports, how the
 * BLE device list is built, and how MultiPortTextListener opens and closes ports. A silent fake
 * port counts its open instances in a static counter, so the listener test can wait for every port
 * it opened to be disposed. WaitUntil polls conditions, because the listener changes its status on
 * other threads.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ImpedRender.Library.Model;
using ImpedRender.Library.SerialCommunication;
using Xunit;
using Zennorio.Bluetooth.Reflection;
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
			// Each line is appended with its CRLF and judged after appending, so a result such as
			// [WaitForMore, Success] means the first line alone was incomplete; the out parameter
			// holds the last accumulated response.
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
			// A blank line makes a set command wait, and " ok! " with surrounding spaces completes
			// it; a bare number in reply is an Error.
			Assert.Equal(new[] { ResponseReadability.WaitForMore, ResponseReadability.Success }, Judge(SetA(3), out _, " ", " ok! "));
			Assert.Equal(new[] { ResponseReadability.Error }, Judge(SetM(2), out _, "12"));
		}

		[Fact]
		public void BatteryWantsExactlyOneNumber() {
			// One number succeeds and an empty line waits; two numbers, a non-number or an "Ok!"
			// reply are Errors.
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
			// Fifteen numbers exceed the fourteen expected and are judged an Error.
			Assert.Equal(new[] { ResponseReadability.Error }, Judge(GetMeasurements, out _, "1 2 3 4 5 6 7 8 9 10 11 12 13 14 15"));
		}

		[Fact]
		public void CaliperParserReadsLengthAndBattery() {
			var parser = new BluetoothCaliperParser(new ImmediateUIThread(), RegexCompiler.Default);
			var received = new List<CaliperMeasurement>();
			parser.DataReceived += (s, m) => received.Add(m);

			// A blank line is Inconclusive, and a negative length is an Error that raises no
			// DataReceived, which is why only one measurement arrives.
			Assert.Equal(ParseResult.Success, parser.OnLineRead("DATA = +1234 mm, BAT = 3700 mV"));
			Assert.Equal(ParseResult.Inconclusive, parser.OnLineRead("  "));
			Assert.Equal(ParseResult.Error, parser.OnLineRead("DATA = -5 mm, BAT = 3700 mV"));

			var measurement = Assert.Single(received);
			Assert.Equal(1234, measurement.LengthInMillimeters);
			Assert.Equal(3700, measurement.BatteryInMillivolts);
		}

		[Fact]
		public void MergeCopiesBluetoothNameAndDirectionOntoThePortOfTheSameName() {
			// COM6 has no Bluetooth name, and its outgoing flag is false.
			var ports = new[] {
				new SerialPortInfo("COM3", "USB Serial Device", null),
				new SerialPortInfo("COM5", "Standard Serial over Bluetooth link", null),
				new SerialPortInfo("COM6", "Standard Serial over Bluetooth link", null),
			};
			var btPorts = new[] {
				new BluetoothSerialPortInfo("COM6", null, false),
				new BluetoothSerialPortInfo("com5", "Caliper_1A2B", true),
			};

			// "com5" matches "COM5" despite the different case, the result keeps the order of the
			// serial port list, and a port with no Bluetooth entry gets null for both name and
			// direction.
			SerialPortInfo[] merged = SerialPortInfo.Merge(ports, btPorts);

			Assert.Equal(new[] { "COM3", "COM5", "COM6" }, Array.ConvertAll(merged, p => p.PortName));
			Assert.Null(merged[0].BluetoothName);
			Assert.Null(merged[0].IsBluetoothOutgoing);
			Assert.Equal("Caliper_1A2B", merged[1].BluetoothName);
			Assert.True(merged[1].IsBluetoothOutgoing);
			Assert.False(merged[2].IsBluetoothOutgoing);
		}

		/// <summary>
		/// IsVisible defaults to true, so both search results count as visible.
		/// </summary>
		private sealed record BleResult(string BluetoothAddress, string LastNameSeen, bool IsVisible = true) : IBleSearchResultItem;

		[Fact]
		public void PreviouslySelectedCaliperIsListedOnceUnderItsOwnAddress() {
			var list = new SerialDeviceInfo.ListBuilder();
			// The saved address is "AA:01" and the search reports "aa:01"; they are listed once,
			// under the name from the search.
			list.SetPreviouslySelectedBleDevice("AA:01", "Caliper_A");
			list.SetBleDevices(new IBleSearchResultItem[] { new BleResult("aa:01", "Caliper_A2"), new BleResult("BB:02", "Caliper_B") });
			Assert.Equal(new[] { "Bluetooth: Caliper_A2", "Bluetooth: Caliper_B" }, Array.ConvertAll(list.ToArray(false), item => item.DisplayName));

			// Another device is chosen while only the old one's search result is known.
			list.SetPreviouslySelectedBleDevice("CC:03", "Caliper_C");
			// Only one entry besides BB:02 may remain, and it must show the newly chosen device's
			// saved name and address, not the old search result.
			var item = Assert.Single(list.ToArray(false), entry => entry.SerialInfo.BleAddress != "BB:02");
			Assert.Equal(("Bluetooth: Caliper_C", "CC:03"), (item.DisplayName, item.SerialInfo.BleAddress));
		}

		/// <summary>
		/// Test helper: a serial port that opens under any name and never receives a line.
		/// </summary>
		public sealed class SilentPort : ITextSerialPortReader {
			/// <summary>
			/// Shared by every instance and changed with Interlocked, because ports are opened and
			/// disposed on the listener's threads; zero means no port is left open.
			/// </summary>
			internal static int OpenCount;
			public bool IsOpen { get; private set; }
			public string PortName { get; private set; }
			public event Action<SerialPortStatus> StatusChanged;

			public void Open(SerialPortParameters parameters) {
				PortName = parameters.PortName;
				IsOpen = true;
				Interlocked.Increment(ref OpenCount);
				StatusChanged?.Invoke(SerialPortStatus.Open);
			}

			/// <summary>
			/// Each read waits 10 ms and then times out, so a reader loop sees no data without
			/// spinning at full speed.
			/// </summary>
			public int Read(char[] buffer, int startIndex, int count) {
				Thread.Sleep(10);
				throw new TimeoutException();
			}

			public void Dispose() {
				// The count is lowered only for an open port, so a second Dispose does not push it
				// below zero.
				if (IsOpen) Interlocked.Decrement(ref OpenCount);
				IsOpen = false;
			}
		}

		private static async Task<bool> WaitUntil(Func<bool> condition) {
			// Polls for up to 500 × 10 ms = 5 s and returns the condition's final value.
			for (int i = 0; i < 500 && !condition(); i++) await Task.Delay(10);
			return condition();
		}

		[Fact]
		public async Task CaliperSearchOpensAgainAfterACloseThatKeptItsPortAndClosesItsPortsAfterAFailure() {
			var ui = new ImmediateUIThread();
			var listener = new MultiPortTextListener<SilentPort>(ui, () => new[] { "COM7" });
			Func<ISerialPortTextParser> parsers = () => new BluetoothCaliperParser(ui, RegexCompiler.Default);
			listener.BeginOpen(parsers);
			Assert.True(await WaitUntil(() => listener.Status == SerialPortStatus.Open));
			// The first close keeps the serial port, and reopening must still reach Open; the
			// second close disposes it, so the open count must fall back to 0.
			listener.BeginClose(CloseReason.UserAction, disposeSerialPort: false, disposeParser: true);
			Assert.True(await WaitUntil(() => listener.Status == SerialPortStatus.Closed));
			listener.BeginOpen(parsers);
			Assert.True(await WaitUntil(() => listener.Status == SerialPortStatus.Open));
			listener.BeginClose(CloseReason.UserAction, disposeSerialPort: true, disposeParser: true);
			Assert.True(await WaitUntil(() => listener.Status == SerialPortStatus.Closed && SilentPort.OpenCount == 0));

			// The parser for the second port cannot be made: the first port's listener is closed.
			int made = 0;
			var failing = new MultiPortTextListener<SilentPort>(ui, () => new[] { "COM8", "COM9" });
			// The first factory call returns a parser and the second throws, so opening the second
			// port fails; the listener must end Closed with every port it opened disposed.
			failing.BeginOpen(() => ++made == 2 ? throw new InvalidOperationException() : parsers());
			Assert.True(await WaitUntil(() => made == 2 && failing.Status == SerialPortStatus.Closed));
			Assert.True(await WaitUntil(() => SilentPort.OpenCount == 0));
		}
	}
}
