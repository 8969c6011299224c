/*
 * Read-only view of one scan result: its address as text, the last name seen and whether it is
 * visible.
 */
namespace Zennorio.Bluetooth.Reflection
{
	public interface IBleSearchResultItem
	{
		string BluetoothAddress { get; }

		string LastNameSeen { get; }

		bool IsVisible { get; }
	}
}
