using System;

namespace Zennorio.Bluetooth.Reflection
{
	/// <summary>
	/// A live list of the BLE devices seen while searching; ContentChanged is raised at most once
	/// per ContentChangedInterval, and only after the list changed.
	/// </summary>
	public interface IBleSearchResults : IDisposable
	{
		TimeSpan ContentChangedInterval { get; set; }

		event Action ContentChanged;

		void StartSearch();

		void StopSearch();

		IBleSearchResultItem[] GetSnapshot();
	}
}
