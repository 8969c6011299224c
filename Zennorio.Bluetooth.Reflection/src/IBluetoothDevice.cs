/*
 * Disposable device contract exposing a name and an address, either as text or as a nullable
 * 64-bit number.
 */
using System;

namespace Zennorio.Bluetooth.Reflection
{
	public interface IBluetoothDevice : IDisposable
	{
		string BluetoothAddressString { get; }

		ulong? BluetoothAddressUInt64 { get; }

		string DeviceName { get; }
	}
}
