/*
 * Enumerates the present devices of the class GUID_DEVINTERFACE_SERENUM_BUS_ENUMERATOR through
 * SetupAPI and turns each one whose device registry key holds a PortName into a SerialPortInfo.
 * FindPorts calls QueryUsingSetupAPI, which walks the device information set, opens each device's
 * registry key to get the port name, and then reads the description and hardware IDs through the
 * two Query helpers. Those helpers share one growable byte buffer passed by reference, so each
 * later read reuses the largest array allocated so far. The device information set is destroyed in
 * a finally block, and a failure of the whole query yields an empty array.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Zennorio.Utils
{
	internal static class SetupApiDll
	{
		private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
		private static readonly int KEY_QUERY_VALUE = 0x1;
		private static readonly int ERROR_INSUFFICIENT_BUFFER = 122;
		private static readonly Guid GUID_DEVINTERFACE_SERENUM_BUS_ENUMERATOR = new Guid("4D36E978-E325-11CE-BFC1-08002BE10318");
		private const uint REG_MULTI_SZ = 0x7;
		private static readonly uint REG_SZ = 1;
		/// <summary>
		/// The marshaled size depends on process bitness because Reserved is an IntPtr: 4+16+4+4 =
		/// 28 bytes in a 32-bit process, and 32 bytes in a 64-bit one, where Reserved is 8 bytes at
		/// offset 24.
		/// </summary>
		private static readonly uint SP_DEVINFO_DATA_Size = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
		/// <summary>
		/// Holds a single '\0', the terminator that is trimmed or split on in the decoded UTF-16
		/// property strings.
		/// </summary>
		private static readonly char[] NullChar = new char[1];

		[DllImport("setupapi.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr SetupDiGetClassDevs(
			ref Guid ClassGuid,
			[MarshalAs(UnmanagedType.LPTStr)] string Enumerator,
			IntPtr hwndParent,
			uint Flags
		);

		[DllImport("setupapi.dll", SetLastError = true)]
		private static extern bool SetupDiEnumDeviceInfo(
			IntPtr DeviceInfoSet,
			uint MemberIndex,
			ref SP_DEVINFO_DATA DeviceInfoData
		);

		[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern IntPtr SetupDiOpenDevRegKey(
			IntPtr hDeviceInfoSet,
			ref SP_DEVINFO_DATA deviceInfoData,
			DICS_FLAG scope,
			int hwProfile,
			DIREG keyType,
			int samDesired
		);

		[DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceRegistryPropertyW", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool SetupDiGetDeviceRegistryProperty(
			IntPtr deviceInfoSet,
			ref SP_DEVINFO_DATA deviceInfoData,
			SPDRP property,
			out uint propertyRegDataType,
			byte[] propertyBuffer,
			uint propertyBufferSize,
			out uint requiredSize
		);

		/// <summary>
		/// This binds the same entry point as above, but with IntPtr parameters so that null type
		/// and buffer pointers with size 0 can be passed to learn only the required byte count.
		/// </summary>
		[DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceRegistryPropertyW", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool SetupDiGetDeviceRegistryPropertySize(
			IntPtr deviceInfoSet,
			ref SP_DEVINFO_DATA deviceInfoData,
			SPDRP property,
			IntPtr propertyRegDataType,
			IntPtr propertyBuffer,
			uint propertyBufferSize,
			out uint requiredSize
		);

		[DllImport("setupapi.dll", SetLastError = true)]
		private static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

		/// <summary>
		/// Returns false and an empty description when the property is missing or is not stored as
		/// REG_SZ.
		/// </summary>
		private static bool QueryDeviceDescription(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, ref byte[] lastBuffer, out string description)
		{
			description = "";
			if (!SetupDiGetDeviceRegistryPropertySize(deviceInfoSet, ref deviceInfoData,
						SPDRP.SPDRP_DEVICEDESC, IntPtr.Zero, IntPtr.Zero, 0, out uint requiredSize))
			{
				// With a null buffer the size query is expected to fail with
				// ERROR_INSUFFICIENT_BUFFER; any other error means the property can't be read.
				if (Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER)
					return false;
			}
			// The buffer only ever grows. For example, a 40-byte description allocates 40 bytes,
			// 120 bytes of hardware IDs replace it with a 120-byte array, and a later 30-byte
			// description reuses that array.
			if ((lastBuffer?.Length ?? 0) < requiredSize)
				lastBuffer = new byte[requiredSize];
			if (!SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref deviceInfoData,
					SPDRP.SPDRP_DEVICEDESC, out uint propertyRegDataType, lastBuffer, requiredSize, out requiredSize)
				|| propertyRegDataType != REG_SZ)
			{
				return false;
			}
			// requiredSize now holds the bytes actually written, so only those are decoded.
			// "COM\0" is 8 bytes, decodes to "COM\0", and TrimEnd then drops the terminator.
			description = Encoding.Unicode.GetString(lastBuffer, 0, (int)requiredSize)
				.TrimEnd(NullChar)
				.Trim();
			return true;
		}

		/// <summary>
		/// On any failure hardwareIDs stays the empty array assigned first, so callers can use it
		/// without a null check.
		/// </summary>
		private static bool QueryDeviceHardwareId(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, ref byte[] lastBuffer, out string[] hardwareIDs)
		{
			hardwareIDs = Array.Empty<string>();
			if (!SetupDiGetDeviceRegistryPropertySize(deviceInfoSet, ref deviceInfoData,
						SPDRP.SPDRP_HARDWAREID, IntPtr.Zero, IntPtr.Zero, 0, out uint requiredSize))
			{
				if (Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER)
					return false;
			}
			if ((lastBuffer?.Length ?? 0) < requiredSize)
				lastBuffer = new byte[requiredSize];
			if (!SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref deviceInfoData,
					SPDRP.SPDRP_HARDWAREID, out uint propertyRegDataType, lastBuffer, requiredSize, out requiredSize)
				|| propertyRegDataType != REG_MULTI_SZ)
			{
				return false;
			}
			var strHardwareID = Encoding.Unicode.GetString(lastBuffer, 0, (int)requiredSize);
			// A REG_MULTI_SZ value such as "A\0B\0\0" splits into "A", "B" and empty pieces;
			// RemoveEmptyEntries drops the empties that the terminators produce.
			hardwareIDs = strHardwareID.Split(NullChar, StringSplitOptions.RemoveEmptyEntries);
			return true;
		}

		private static bool QueryUsingSetupAPI(Guid guid, DiGetClassFlags flags, out SerialPortInfo[] ports)
		{
			IntPtr info = IntPtr.Zero;
			var validPorts = new List<SerialPortInfo>();
			try
			{
				info = SetupDiGetClassDevs(ref guid, null, IntPtr.Zero, (uint)flags);
				if (info == INVALID_HANDLE_VALUE)
				{
					ports = new SerialPortInfo[0];
					return false;
				}

				// cbSize must be set before SetupDiEnumDeviceInfo is called. The same struct is
				// reused for every index, and each call overwrites its other fields.
				var devInfo = new SP_DEVINFO_DATA()
				{
					cbSize = SP_DEVINFO_DATA_Size
				};

				byte[] lastBuffer = null;
				// The loop stops at the first index for which enumeration returns false, which is
				// how the end of the set is detected.
				for (uint i = 0; SetupDiEnumDeviceInfo(info, i, ref devInfo); i++)
				{
					var hDeviceRegistryKey = SetupDiOpenDevRegKey(info, ref devInfo,
									DICS_FLAG.DICS_FLAG_GLOBAL, 0, DIREG.DIREG_DEV, KEY_QUERY_VALUE);
					// Devices whose registry key can't be opened are skipped instead of aborting
					// the scan.
					if (hDeviceRegistryKey == INVALID_HANDLE_VALUE)
						continue;
					using (var deviceParametersKey = RegistryKeyHelper.FromHandle(hDeviceRegistryKey, true))
					{
						var portName = deviceParametersKey.GetValueString("PortName");
						// Devices without a PortName value are left out of the result.
						if (string.IsNullOrEmpty(portName))
							continue;
						// Only devices with a readable REG_SZ description are added; a failed
						// hardware ID read still adds the port, with an empty ID array.
						if (QueryDeviceDescription(info, ref devInfo, ref lastBuffer, out var description))
						{
							QueryDeviceHardwareId(info, ref devInfo, ref lastBuffer, out var hardwareId);
							validPorts.Add(new SerialPortInfo(portName, description, null, hardwareId: hardwareId));
						}
					}
				}
				// Names starting with "LPT" in any case, such as "LPT1" or "lpt1", are dropped.
				ports = validPorts.Where(p => !p.PortName.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)).ToArray();
				return true;
			}
			catch
			{
				ports = new SerialPortInfo[0];
				return false;
			}
			finally
			{
				// The nested try keeps an exception from the cleanup call from escaping the
				// finally block.
				try
				{
					SetupDiDestroyDeviceInfoList(info);
				}
				catch {}
			}
		}

		/// <summary>
		/// Returns only devices flagged as present, sorted with SerialPortInfo's own comparison; if
		/// the query fails, the result is an empty array.
		/// </summary>
		internal static SerialPortInfo[] FindPorts()
		{
			if (!QueryUsingSetupAPI(GUID_DEVINTERFACE_SERENUM_BUS_ENUMERATOR,
				DiGetClassFlags.DIGCF_PRESENT, out var ports))
			{
				return new SerialPortInfo[0];
			}
			Array.Sort(ports);
			return ports;
		}

		/// <summary>
		/// Only DICS_FLAG_GLOBAL is passed in this code.
		/// </summary>
		private enum DICS_FLAG : int
		{
			DICS_FLAG_GLOBAL = 0x00000001, // global registry storage
			DICS_FLAG_CONFIGSPECIFIC = 0x00000002, // config-specific registry storage
			DICS_FLAG_CONFIGGENERAL = 0x00000004, // config-specific storage, but for any/all configs,
		}

		private enum DIREG : int
		{
			DIREG_DEV = 0x00000001,                  // Open/Create/Delete device key
			DIREG_DRV = 0x00000002,                  // Open/Create/Delete driver key
			DIREG_BOTH = 0x00000004,                 // Delete both driver and Device key
		}

		[Flags]
		private enum DiGetClassFlags : uint
		{
			DIGCF_DEFAULT = 0x00000001,  // only valid with DIGCF_DEVICEINTERFACE
			DIGCF_PRESENT = 0x00000002,
			DIGCF_ALLCLASSES = 0x00000004,
			DIGCF_PROFILE = 0x00000008,
			DIGCF_DEVICEINTERFACE = 0x00000010,
		}

		/// <summary>
		/// Only SPDRP_DEVICEDESC and SPDRP_HARDWAREID are queried in this code.
		/// </summary>
		private enum SPDRP : uint
		{
			SPDRP_DEVICEDESC = 0x00000000, // DeviceDesc (R/W)
			SPDRP_HARDWAREID = 0x00000001, // HardwareID (R/W)
			SPDRP_COMPATIBLEIDS = 0x00000002, // CompatibleIDs (R/W)
			SPDRP_UNUSED0 = 0x00000003, // unused
			SPDRP_SERVICE = 0x00000004, // Service (R/W)
			SPDRP_UNUSED1 = 0x00000005, // unused
			SPDRP_UNUSED2 = 0x00000006, // unused
			SPDRP_CLASS = 0x00000007, // Class (R--tied to ClassGUID)
			SPDRP_CLASSGUID = 0x00000008, // ClassGUID (R/W)
			SPDRP_DRIVER = 0x00000009, // Driver (R/W)
			SPDRP_CONFIGFLAGS = 0x0000000A, // ConfigFlags (R/W)
			SPDRP_MFG = 0x0000000B, // Mfg (R/W)
			SPDRP_FRIENDLYNAME = 0x0000000C, // FriendlyName (R/W)
			SPDRP_LOCATION_INFORMATION = 0x0000000D, // LocationInformation (R/W)
			SPDRP_PHYSICAL_DEVICE_OBJECT_NAME = 0x0000000E, // PhysicalDeviceObjectName (R)
			SPDRP_CAPABILITIES = 0x0000000F, // Capabilities (R)
			SPDRP_UI_NUMBER = 0x00000010, // UiNumber (R)
			SPDRP_UPPERFILTERS = 0x00000011, // UpperFilters (R/W)
			SPDRP_LOWERFILTERS = 0x00000012, // LowerFilters (R/W)
			SPDRP_BUSTYPEGUID = 0x00000013, // BusTypeGUID (R)
			SPDRP_LEGACYBUSTYPE = 0x00000014, // LegacyBusType (R)
			SPDRP_BUSNUMBER = 0x00000015, // BusNumber (R)
			SPDRP_ENUMERATOR_NAME = 0x00000016, // Enumerator Name (R)
			SPDRP_SECURITY = 0x00000017, // Security (R/W, binary form)
			SPDRP_SECURITY_SDS = 0x00000018, // Security (W, SDS form)
			SPDRP_DEVTYPE = 0x00000019, // Device Type (R/W)
			SPDRP_EXCLUSIVE = 0x0000001A, // Device is exclusive-access (R/W)
			SPDRP_CHARACTERISTICS = 0x0000001B, // Device Characteristics (R/W)
			SPDRP_ADDRESS = 0x0000001C, // Device Address (R)
			SPDRP_UI_NUMBER_DESC_FORMAT = 0X0000001D, // UiNumberDescFormat (R/W)
			SPDRP_DEVICE_POWER_DATA = 0x0000001E, // Device Power Data (R)
			SPDRP_REMOVAL_POLICY = 0x0000001F, // Removal Policy (R)
			SPDRP_REMOVAL_POLICY_HW_DEFAULT = 0x00000020, // Hardware Removal Policy (R)
			SPDRP_REMOVAL_POLICY_OVERRIDE = 0x00000021, // Removal Policy Override (RW)
			SPDRP_INSTALL_STATE = 0x00000022, // Device Install State (R)
			SPDRP_LOCATION_PATHS = 0x00000023, // Device Location Paths (R)
		}

		// https://docs.microsoft.com/en-us/windows/win32/api/setupapi/ns-setupapi-sp_devinfo_data
		private struct SP_DEVINFO_DATA
		{
			public uint cbSize; // DWORD
			public Guid ClassGuid; // GUID
			public uint DevInst; // DWORD
			public IntPtr Reserved; // ULONG_PTR
		};

	}
}
