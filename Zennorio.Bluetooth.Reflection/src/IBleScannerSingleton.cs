/*
 * Lets callers add and remove scanner listeners and check whether a scan is running.
 */
namespace Zennorio.Bluetooth.Reflection
{
	public interface IBleScannerSingleton
	{
		void AddListener(IBleScannerListener listener);

		void RemoveListener(IBleScannerListener listener);

		bool IsScanning { get; }
	}
}
