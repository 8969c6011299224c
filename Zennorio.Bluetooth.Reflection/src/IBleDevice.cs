/*
 * Marks a Bluetooth LE device without adding any members.
 */
namespace Zennorio.Bluetooth.Reflection
{
	public interface IBleDevice : IBluetoothDevice
	{
	}
}
