/*
 * Collects the devices reported by the shared scanner into a dictionary keyed case-insensitively
 * by address, and raises ContentChanged from a timer thread. The scanner callbacks update the
 * dictionary under syncLock and then set _hasChanged. Each timer tick clears the flag atomically
 * and raises the event only if the flag was set, so a burst of changes within one interval yields
 * a single event. StartSearch arms the timer before registering with the scanner, and StopSearch
 * unregisters before stopping it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zennorio.Bluetooth.Reflection;

namespace Zennorio.Bluetooth {
	/// <summary>
	/// The BLE devices that BleScannerSingleton has seen since StartSearch, by address, with the
	/// last name seen and whether they still advertise. RuntimeAssemblyLoader creates it by name.
	/// </summary>
	public sealed class BleSearchResults : IBleSearchResults, IBleScannerListener {
		private readonly object syncLock = new object();
		private readonly Dictionary<string, Item> items = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
		private readonly ThreadSafeTimer contentChangedTimer;
		private int _hasChanged;

		public BleSearchResults() {
			contentChangedTimer = ThreadSafeTimer.CreateStopped(OnContentChangedTimerTick);
			contentChangedTimer.Interval = TimeSpan.FromSeconds(1);
		}

		public event Action ContentChanged;

		/// <summary>
		/// The timer applies a new interval only at its next Restart, so a change made during a
		/// search waits for the next StartSearch.
		/// </summary>
		public TimeSpan ContentChangedInterval {
			get => contentChangedTimer.Interval;
			set => contentChangedTimer.Interval = value;
		}

		public void StartSearch() {
			contentChangedTimer.Restart(immediately: false);
			BleScannerSingleton.Instance.AddListener(this);
		}

		public void StopSearch() {
			BleScannerSingleton.Instance.RemoveListener(this);
			contentChangedTimer.Stop();
		}

		public IBleSearchResultItem[] GetSnapshot() {
			lock (syncLock) {
				return items.Values.ToArray();
			}
		}

		public void Dispose() {
			StopSearch();
			contentChangedTimer.Dispose();
			ContentChanged = null;
		}

		void IBleScannerListener.OnDeviceAdded(IBleDevice device) {
			string address = device.BluetoothAddressString;
			if (address == null) {
				return;
			}
			lock (syncLock) {
				items.TryGetValue(address, out Item old);
				// An advertisement without a name keeps the name seen before: "Sensor" followed by
				// an empty name still lists "Sensor".
				string name = string.IsNullOrEmpty(device.DeviceName) ? old?.LastNameSeen : device.DeviceName;
				items[address] = new Item(address, name, true);
			}
			_hasChanged.Set(true);
		}

		void IBleScannerListener.OnDeviceRemoved(IBleDevice device) {
			string address = device.BluetoothAddressString;
			lock (syncLock) {
				if (address == null || !items.TryGetValue(address, out Item old)) {
					return;
				}
				// Items are immutable, so every change replaces the entry, and snapshots already
				// handed out keep their old values.
				items[address] = new Item(address, old.LastNameSeen, false);
			}
			_hasChanged.Set(true);
		}

		void IBleScannerListener.OnBluetoothRadioChanged(bool hasRadio) {
			if (hasRadio) {
				return;
			}
			// without a radio nothing advertises any more
			lock (syncLock) {
				// The values are copied first because assigning to the dictionary while
				// enumerating it would throw.
				foreach (Item old in items.Values.ToArray()) {
					items[old.BluetoothAddress] = new Item(old.BluetoothAddress, old.LastNameSeen, false);
				}
			}
			_hasChanged.Set(true);
		}

		private void OnContentChangedTimerTick() {
			try {
				if (_hasChanged.TrySet(false)) {
					ContentChanged?.Invoke();
				}
			} catch (Exception ex) {
				BluetoothSettings.RaiseUnhandledException(ex);
			}
		}

		private sealed class Item : IBleSearchResultItem {
			internal Item(string bluetoothAddress, string lastNameSeen, bool isVisible) {
				BluetoothAddress = bluetoothAddress;
				LastNameSeen = lastNameSeen;
				IsVisible = isVisible;
			}

			public string BluetoothAddress { get; }
			public string LastNameSeen { get; }
			public bool IsVisible { get; }
		}
	}
}
