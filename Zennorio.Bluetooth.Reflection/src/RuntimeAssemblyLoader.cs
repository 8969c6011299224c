/*
 * Loads the Bluetooth implementation assembly from the program's base directory at run time. It
 * creates that assembly's connection manager and search results through reflection and casts them
 * to this library's interfaces. IsSupportedOS lets callers check the Windows version before
 * calling either factory.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Zennorio.Bluetooth.Reflection
{
	/// <summary>
	/// Callers never reference the Windows Runtime Bluetooth library Zennorio.Bluetooth at
	/// compile time: it is loaded from beside the program, on Windows 10 or later only.
	/// </summary>
	public static class RuntimeAssemblyLoader
	{
		private const string BluetoothAssemblyFileName = "Zennorio.Bluetooth.dll";
		private const string ConnectionManagerTypeName = "Zennorio.Bluetooth.ReliableBleConnectionManager";
		private const string SearchResultsTypeName = "Zennorio.Bluetooth.BleSearchResults";

		public static bool IsSupportedOS(out string reason)
		{
			reason = RuntimeInformation.OSDescription;
			if (!OperatingSystem.IsWindowsVersionAtLeast(10))
			{
				reason += "; Bluetooth LE needs Windows 10 or later";
				return false;
			}
			return true;
		}

		public static IReliableBleConnectionManager CreateBleConnectionManager(BleConnectionConfig config)
		{
			// The type must have a public static From(BleConnectionConfig). If it does not, from
			// is null and Invoke throws NullReferenceException. Exceptions thrown inside From
			// arrive wrapped in TargetInvocationException.
			MethodInfo from = GetBluetoothType(ConnectionManagerTypeName).GetMethod("From", new[] { typeof(BleConnectionConfig) });
			return (IReliableBleConnectionManager)from.Invoke(null, new object[] { config });
		}

		public static IBleSearchResults CreateBleSearch()
		{
			return (IBleSearchResults)Activator.CreateInstance(GetBluetoothType(SearchResultsTypeName));
		}

		private static Type GetBluetoothType(string typeName)
		{
			// Each factory call resolves the same path from AppContext.BaseDirectory. Passing
			// throwOnError makes a missing type throw instead of returning null.
			Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, BluetoothAssemblyFileName));
			return assembly.GetType(typeName, throwOnError: true);
		}
	}
}
