using System;

namespace Zennorio.Bluetooth.Reflection
{
	/// <summary>
	/// Keeps one BLE device connected and subscribed to one notify characteristic, reconnecting
	/// after a lost link. Log events pass message, exception, file, member and line.
	/// </summary>
	public interface IReliableBleConnectionManager : IDisposable
	{
		BtManagerStatus Status { get; }

		void Start();

		void Stop();

		event Action<string, Exception, string, string, int> DebugLog;

		event Action<string, Exception, string, string, int> ErrorLog;

		event Action<BtManagerStatus> StatusChanged;

		event Action<DateTimeOffset, IBleValue> Notify;
	}
}
