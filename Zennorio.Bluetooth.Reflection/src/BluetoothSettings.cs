using System;
using System.Runtime.CompilerServices;

namespace Zennorio.Bluetooth.Reflection
{
	/// <summary>
	/// Process-wide hooks of the Bluetooth library: its log, its unhandled exceptions and the
	/// filter that decides which advertisements a scan takes.
	/// </summary>
	public static class BluetoothSettings
	{
		/// <summary>
		/// RO_E_CLOSED: a Windows Runtime object was used after it was closed.
		/// </summary>
		private const int RO_E_CLOSED = unchecked((int)0x80000013);

		public static event Action<string, Exception, string, string, int> DebugLog;

		public static event Action<Exception, string, string, int> UnhandledException;

		/// <summary>
		/// Called with the address and the advertised name; every advertisement is taken unless
		/// it is set.
		/// </summary>
		public static Func<string, string, bool> IsWhitelistedAdvertisement { get; set; } = (address, name) => true;

		/// <summary>
		/// Also log the advertisements that the filter does not take.
		/// </summary>
		public static bool LogAllAdvertisements { get; set; }

		public static void RaiseDebugLog(string message, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
		{
			// A failing log handler must not break the Bluetooth code that logs.
			try { DebugLog?.Invoke(message, exception, file, member, line); }
			catch { }
		}

		public static void RaiseUnhandledException(Exception exception, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
		{
			try { UnhandledException?.Invoke(exception, file, member, line); }
			catch { }
		}

		/// <summary>
		/// True when the exception, or one it wraps, comes from using a disposed or closed object.
		/// </summary>
		public static bool IsDisposedException(this Exception exception)
		{
			for (Exception ex = exception; ex != null; ex = ex.InnerException)
			{
				if (ex is ObjectDisposedException || ex.HResult == RO_E_CLOSED)
					return true;
			}
			return false;
		}
	}
}
