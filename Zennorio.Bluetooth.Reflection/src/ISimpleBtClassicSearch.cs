/*
 * Search contract that Start runs with a predicate picking the target device; it exposes the
 * searching flag, the found device and a status-change event.
 */
using System;

namespace Zennorio.Bluetooth.Reflection
{
	public interface ISimpleBtClassicSearch
	{
		bool IsSearching { get; }

		IBtClassicDevice DeviceFound { get; }

		void Start(Func<IBtClassicDevice, bool> isTargetDevice);

		void Stop();

		event Action SearchStatusChanged;
	}
}
