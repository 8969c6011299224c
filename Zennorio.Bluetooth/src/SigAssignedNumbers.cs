using System;
using System.Collections.Generic;
using System.Linq;

namespace Zennorio.Bluetooth {
	/// <summary>
	/// Readable names of common 16-bit UUIDs assigned by the Bluetooth SIG, by category.
	/// </summary>
	internal static class SigAssignedNumbers {
		private static readonly Dictionary<string, Dictionary<ushort, string>> namesByCategory = new Dictionary<string, Dictionary<ushort, string>> {
			["GATT Service"] = new Dictionary<ushort, string> {
				[0x1800] = "Generic Access",
				[0x1801] = "Generic Attribute",
				[0x180A] = "Device Information",
				[0x180F] = "Battery",
			},
			["GATT Characteristic and Object"] = new Dictionary<ushort, string> {
				[0x2A00] = "Device Name",
				[0x2A01] = "Appearance",
				[0x2A04] = "Peripheral Preferred Connection Parameters",
				[0x2A05] = "Service Changed",
				[0x2A19] = "Battery Level",
				[0x2A23] = "System ID",
				[0x2A24] = "Model Number String",
				[0x2A25] = "Serial Number String",
				[0x2A26] = "Firmware Revision String",
				[0x2A27] = "Hardware Revision String",
				[0x2A28] = "Software Revision String",
				[0x2A29] = "Manufacturer Name String",
			},
		};

		/// <summary>
		/// The 16-bit UUIDs stand for 0000xxxx-0000-1000-8000-00805F9B34FB.
		/// </summary>
		private static readonly byte[] BaseUuidTail = new Guid("00000000-0000-1000-8000-00805F9B34FB").ToByteArray().Skip(4).ToArray();

		/// <summary>
		/// Null when the UUID is not a SIG one or is not known in these categories.
		/// </summary>
		internal static string FindName(string[] categories, Guid uuid) {
			byte[] bytes = uuid.ToByteArray();
			if (!bytes.Skip(4).SequenceEqual(BaseUuidTail) || bytes[2] != 0 || bytes[3] != 0) {
				return null;
			}
			ushort shortUuid = BitConverter.ToUInt16(bytes, 0);
			foreach (string category in categories) {
				if (namesByCategory.TryGetValue(category, out var names) && names.TryGetValue(shortUuid, out string name)) {
					return name;
				}
			}
			return null;
		}
	}
}
