/*
 * Gathers small Windows helpers: it builds a readable OS version string and the Windows 10 and 11
 * checks from values under HKLM CurrentVersion, reads the system UUID through WMI, searches
 * exception trees, converts paths to and from the \\?\ long-path form, and sets a TLS and a
 * Bluetooth option. Every HKLM read goes through TryGetObjectFromHKLM, which turns a missing key,
 * a missing value or an exception into false. The Try-prefixed methods wrap a throwing counterpart
 * or catch internally, reporting failure as an empty string, false or an out exception.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net;

namespace Zennorio.Utils
{
	public static class ZennorioUtils
	{
		/// <summary>
		/// Rooted paths of this many characters or more get the long-path prefix in ToLongPath.
		/// </summary>
		private const int MAX_PATH = 248;
		private const string Prefix = @"\\?\";

		/// <summary>
		/// A null result or any exception from GetOSFriendlyVersion becomes an empty string.
		/// </summary>
		public static string TryGetOSFriendlyVersion()
		{
			try
			{
				var version = GetOSFriendlyVersion();
				if (version == null)
					return string.Empty;
				return version;
			}
			catch
			{
				return string.Empty;
			}
		}

		public static string GetOSFriendlyVersion()
		{
			// ret is null when ProductName is missing; on a Windows 11 build the Replace below would
			// then throw, which TryGetOSFriendlyVersion turns into an empty string.
			if (TryGetValueFromHKLM<string>(
						@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", @"ProductName", out var ret) &&
						!ret.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase))
			{
				ret = $"Microsoft {ret}";
			}
			// Missing values stay null and are dropped by PrefixIfNotEmpty when the string is
			// assembled.
			TryGetValueFromHKLM<string>(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", @"DisplayVersion",
				out var displayVersion);
			TryGetValueFromHKLM<string>(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", @"CurrentBuild",
				out var currentBuild);
			TryGetValueFromHKLM<string>(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", @"CSDVersion",
				out var servicePack);
			// UBR is used only when it is read back as an int (a DWORD); any other stored type
			// leaves the revision out.
			int? currentBuildRevision = TryGetValueFromHKLM<int>(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion",
				@"UBR", out var ubr) ? ubr : (int?)null;

			// currentBuild>=22000 ? "11" : "10"
			// InvariantCulture because 'int.TryParse()' on Persian Win7
			// can't parse a non-persian currentBuild
			if (int.TryParse(currentBuild, NumberStyles.Integer,
					CultureInfo.InvariantCulture, out var numCurrentBuild) &&
					numCurrentBuild >= 22000)
			{
				// For example, ProductName "Windows 10 Pro" with CurrentBuild "22000" and UBR 5
				// gives "Microsoft Windows 11 Pro (build 22000.5)".
				ret = ret.Replace("Windows 10", "Windows 11");
			}

			// InvariantCulture because try get this string in Persian :)
			return (ret + PrefixIfNotEmpty(displayVersion) + PrefixIfNotEmpty(servicePack) + " (build " + currentBuild +
					PrefixIfNotEmpty(currentBuildRevision?.ToString(CultureInfo.InvariantCulture), '.') + ")");
		}

		/// <summary>
		/// A null result or any exception from the WMI query becomes an empty string.
		/// </summary>
		public static string TryGetSystemUUID()
		{
			try
			{
				return GetSystemUUID() ?? string.Empty;
			}
			catch
			{
				return string.Empty;
			}
		}

		public static string GetSystemUUID()
		{
			var uuids = new List<string>();
			// BIOS Identifier 
			using (var searcher = new ManagementObjectSearcher(
				"SELECT UUID FROM Win32_ComputerSystemProduct"))
			using (var moc = searcher.Get())
			{
				foreach (var mo in moc)
				{
					using (mo)
					{
						// Rows whose UUID is missing or not a string are skipped.
						if (mo["UUID"] is string uuid)
							uuids.Add(uuid);
					}
				}
			}

			// Sorting makes the joined result independent of WMI row order; for example, "B" and
			// "A" give "A,B".
			uuids.Sort();
			return (uuids != null && uuids.Count > 0 ? string.Join(",", uuids.ToArray()) : null)?.Trim();
		}

		/// <summary>
		/// Searches depth-first. The exception itself is tested before its inner ones, so an
		/// AggregateException matches itself when TException is AggregateException. Returns null
		/// when nothing matches.
		/// </summary>
		public static Exception FindFirstException<TException>(Exception exception)
			where TException : Exception
		{
			if (exception == null)
				return null;
			if (exception is TException ret)
				return ret;
			if (exception is AggregateException aggregate)
			{
				// With 'AggregateException', the 'InnerException'
				// equals 'first inner exception',
				// not the last one which was thrown.
				for (var i = 0; i < aggregate.InnerExceptions.Count; i++)
				{
					var found = FindFirstException<TException>(aggregate.InnerExceptions[i]);
					if (found != null)
						return found;
				}
				return null;
			}
			return FindFirstException<TException>(exception.InnerException);
		}

		/// <summary>
		/// Changes process-wide ServicePointManager settings. Assigning SecurityProtocol replaces
		/// the set of enabled protocols, so only TLS 1.2 stays enabled afterwards.
		/// </summary>
		public static bool TryApplyWin7TlsFix(out Exception exception)
		{
			exception = null;
			try
			{
				// TLS 1.2 fix
				ServicePointManager.Expect100Continue = true;
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
				return true;
			}
			catch (Exception ex)
			{
				exception = ex;
				return false;
			}
		}

		/// <summary>
		/// Blank or relative input is returned untrimmed, a path that already has the prefix or is
		/// short comes back trimmed, and only longer rooted paths are prefixed. For example, a
		/// 300-character "C:\..." path becomes "\\?\C:\...".
		/// </summary>
		public static string ToLongPath(string fullPath)
		{
			if (string.IsNullOrWhiteSpace(fullPath))
				return fullPath;
			var trimmedPath = fullPath.Trim();
			if (trimmedPath.StartsWith(Prefix, StringComparison.Ordinal))
				return trimmedPath;
			// https://docs.microsoft.com/en-us/windows/desktop/FileIO/naming-a-file#paths
			if (!Path.IsPathRooted(trimmedPath))
				return fullPath;
			if (trimmedPath.Length < MAX_PATH)
				return trimmedPath;
			// A network share (\\server\share) takes the prefix's UNC form, \\?\UNC\server\share.
			return trimmedPath.StartsWith(@"\\", StringComparison.Ordinal) ? (Prefix + @"UNC" + trimmedPath.Substring(1)) : (Prefix + trimmedPath);
		}

		/// <summary>
		/// Reverses ToLongPath. "\\?\UNC\srv\share" skips 4+3 = 7 characters to give "\srv\share",
		/// and the added backslash restores "\\srv\share". Leading whitespace is removed only when
		/// the prefix is present.
		/// </summary>
		public static string RemoveLongPathPrefix(string path)
		{
			if (string.IsNullOrEmpty(path))
				return path;
			var normalPath = path.TrimStart();
			if (!normalPath.StartsWith(Prefix, StringComparison.Ordinal))
				return path;
			if (normalPath.StartsWith(Prefix + @"UNC\", StringComparison.Ordinal))
				return @"\" + normalPath.Substring(Prefix.Length + 3);
			return normalPath.Substring(Prefix.Length);
		}

		/// <summary>
		/// The stored object must already be of type T. A DWORD reads back as int, so asking for
		/// long fails, and a numeric string is not converted.
		/// </summary>
		public static bool TryGetValueFromHKLM<T>(string path, string key, out T value)
		{
			if (TryGetObjectFromHKLM(path, key,
						out var obj) &&
						obj is T objT)
			{
				value = objT;
				return true;
			}
			value = default;
			return false;
		}

		/// <summary>
		/// Accepts the value either as a DWORD or as a string of digits parsed with the invariant
		/// culture, so a build number stored either way works.
		/// </summary>
		public static bool TryGetOrParseValueFromHKLM(string path, string key, out int value)
		{
			value = 0;
			if (!TryGetObjectFromHKLM(path, key, out var obj))
				return false;
			if (obj is int num)
			{
				value = num;
				return true;
			}
			if (obj is string strNum && int.TryParse(strNum, NumberStyles.Integer,
					CultureInfo.InvariantCulture, out var parsedNum))
			{
				value = parsedNum;
				return true;
			}
			return false;
		}

		/// <summary>
		/// A missing subkey, a missing value or any exception (for example, from lacking
		/// permission) all return false with value null.
		/// </summary>
		private static bool TryGetObjectFromHKLM(string path, string key, out object value)
		{
			value = null;
			try
			{
				using (var subKey = Registry.LocalMachine.OpenSubKey(path))
				{
					if (subKey == null)
						return false;
					var myValue = subKey.GetValue(key);
					if (myValue == null)
						return false;
					value = myValue;
					return true;
				}
			}
			catch
			{
				return false;
			}
		}

		public static bool IsAtLeastWin10()
		{
			try
			{
				// "CurrentBuild": Windows 10
				// https://docs.microsoft.com/en-us/windows/release-information/
				if (!TryGetOrParseValueFromHKLM(
							@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", @"CurrentBuild",
							out var numCurrentBuild))
				{
					return false;
				}
				// Build 10240 or higher counts as Windows 10 or later; an unreadable build counts
				// as older.
				return (numCurrentBuild >= 10240);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Returns false with a null exception when the build can't be read or is below 22000. A
		/// non-null exception therefore means the registry write itself failed.
		/// </summary>
		public static bool TrySetWin11BluetoothDiscoveryModeToAdvanced(out Exception exception)
		{
			exception = null;
			try
			{
				// "CurrentBuild": Windows 10/Windows 11
				// https://docs.microsoft.com/en-us/windows/release-information/
				if (!TryGetOrParseValueFromHKLM(
							@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", @"CurrentBuild",
							out var numCurrentBuild))
				{
					return false;
				}
				var isWin11 = (numCurrentBuild >= 22000);
				if (!isWin11)
					return false;

				// The write goes to HKEY_CURRENT_USER, so it affects only the current user;
				// Registry.SetValue creates the key if it is missing.
				Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Bluetooth",
					@"AdvancedDiscoveryMode",
					1,
					RegistryValueKind.DWord);
				return true;
			}
			catch (Exception ex)
			{
				exception = ex;
				return false;
			}
		}

		/// <summary>
		/// Null or whitespace gives an empty string; otherwise the trimmed text follows the prefix.
		/// For example, (" 5 ", '.') gives ".5".
		/// </summary>
		internal static string PrefixIfNotEmpty(string str, char prefix = ' ')
		{
			return (string.IsNullOrWhiteSpace(str) ? string.Empty : (prefix + str.Trim()));
		}
	}
}
