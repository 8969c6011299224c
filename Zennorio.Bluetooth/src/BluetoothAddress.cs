/*
 * Converts between a ulong and colon-separated uppercase hex address text; only the six lowest
 * bytes of the ulong make up the address.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Zennorio.Bluetooth
{
	internal static class BluetoothAddress
	{
		internal static byte[] ToNetworkOrderSixByteArray(ulong _address)
		{
			// On little-endian hosts the first six bytes are the lowest, so reversing them puts
			// the most significant first: 0x112233445566 becomes 11 22 33 44 55 66.
			return BitConverter.GetBytes(_address).Take(6).Reverse().ToArray();
		}

		internal static string ToString(ulong address)
		{
			return string.Join(":", ToNetworkOrderSixByteArray(address).Select(b => b.ToString("X2")));
		}

		internal static ulong? ToUInt64(string address)
		{
			if (string.IsNullOrEmpty(address)) return null;

			// Colons are removed before hex parsing, so "11:22:33:44:55:66" gives 0x112233445566;
			// text that is not hex, or that overflows a ulong, returns null.
			if (!ulong.TryParse(address.Replace(":", string.Empty), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var output)) return null;

			return output;
		}
	}
}
