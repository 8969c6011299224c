/*
 * Describes a service with its owning device, its UUID and a read-only list of characteristics,
 * and has async methods to fetch either all characteristics or only the one with a given UUID.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace Zennorio.Bluetooth.Reflection
{
	public interface IBleService
	{
		IBleDevice Device { get; }

		Guid Uuid { get; }

		ReadOnlyCollection<IBleCharacteristic> Characteristics { get; }

		Task GetAllCharacteristicsAsync();

		Task GetSingleCharacteristicOnlyAsync(Guid uuid);
	}
}
