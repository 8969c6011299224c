/*
 * Classic Bluetooth device contract that adds an alternate name, a paired flag, async
 * initialization, and async pairing (automatic or by PIN) and unpairing.
 */
using System.Threading.Tasks;

namespace Zennorio.Bluetooth.Reflection
{
	public interface IBtClassicDevice : IBluetoothDevice, System.IDisposable
	{
		string AltName { get; }

		bool IsPaired { get; }

		Task InitializeAsync();

		Task PairAsync_Auto();

		Task PairAsync_WithPin(string pin);

		Task UnpairAsync();
	}
}
