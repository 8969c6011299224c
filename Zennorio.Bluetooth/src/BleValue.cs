/*
 * Wraps a Windows Runtime buffer and offers its bytes as an array, as a bounded copy, or as hex,
 * ASCII or UTF-8 text.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Windows.Storage.Streams;
using Zennorio.Bluetooth.Reflection;

namespace Zennorio.Bluetooth {
	/// <summary>
	/// A characteristic's value as Windows hands it over.
	/// </summary>
	internal class BleValue : IBleValue {
		internal BleValue(IBuffer buffer) {
			Buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
		}

		internal IBuffer Buffer { get; }

		public int Length => (int)Buffer.Length;

		public byte[] ToArray() => Buffer.ToArray();

		public int CopyTo(byte[] dstArray, int dstOffset, int maxCount, int srcOffset = 0) {
			// The count is the smallest of maxCount, the bytes left after srcOffset and the room
			// after dstOffset. For example, Length 10, srcOffset 4, a 16-byte array at offset 14
			// and maxCount 8 give 2.
			int count = Math.Min(maxCount, Math.Min(Length - srcOffset, dstArray.Length - dstOffset));
			if (count <= 0) {
				return 0;
			}
			Buffer.CopyTo((uint)srcOffset, dstArray, dstOffset, count);
			return count;
		}

		public string ToHexString(string separator = " ") => string.Join(separator, ToArray().Select(b => b.ToString("X2")));

		public string ToAsciiString() => Encoding.ASCII.GetString(ToArray());

		public string ToUtf8String() => Encoding.UTF8.GetString(ToArray());
	}
}
