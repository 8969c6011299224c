using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;

namespace Zennorio.Utils
{
	internal static class RegistryKeyHelper
	{
		/// <summary>
		/// Wraps a raw HKEY; with ownsHandle, disposing the key closes the handle.
		/// </summary>
		internal static RegistryKey FromHandle(IntPtr hKey, bool ownsHandle)
		{
			return RegistryKey.FromHandle(new SafeRegistryHandle(hKey, ownsHandle));
		}

		/// <summary>
		/// A REG_SZ value, or null when it is missing or of another kind.
		/// </summary>
		internal static string GetValueString(this RegistryKey key, string name)
		{
			return key.GetValue(name) as string;
		}
	}
}
