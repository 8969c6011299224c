using System;
using System.ComponentModel;
using System.Threading;
using Windows.Devices.Enumeration;
using Zennorio.Bluetooth.Reflection;

namespace Zennorio.Bluetooth {
	/// <summary>
	/// What every Bluetooth device holds: its address and name, whether it is connected and
	/// paired (changes raise PropertyChanged), and disposal.
	/// </summary>
	public abstract class BluetoothDeviceBase : DisposableBase, IBluetoothDevice, INotifyPropertyChanged {
		private readonly object connectedLock = new object();
		private bool _isConnected;
		private string _deviceName;
		private int _isPaired;

		protected BluetoothDeviceBase(DeviceInformation deviceInfo) {
			DeviceInfo = deviceInfo;
			_deviceName = deviceInfo?.Name;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public DeviceInformation DeviceInfo { get; }

		public abstract ulong? GetRawBluetoothAddress_UInt64();

		public ulong? BluetoothAddressUInt64 => GetRawBluetoothAddress_UInt64();

		/// <summary>
		/// "00:11:22:33:44:55", or null while the address is unknown.
		/// </summary>
		public string BluetoothAddressString {
			get {
				ulong? address = BluetoothAddressUInt64;
				return address.HasValue ? BluetoothAddress.ToString(address.Value) : null;
			}
		}

		public string DeviceName => BtUtils.Get(ref _deviceName);

		/// <summary>
		/// True when the name changed. An empty name (an advertisement without one) keeps the
		/// name already known.
		/// </summary>
		public bool SetDeviceName(string name) {
			if (string.IsNullOrEmpty(name) || string.Equals(BtUtils.Set(ref _deviceName, name), name, StringComparison.Ordinal)) {
				return false;
			}
			RaisePropertyChanged(nameof(DeviceName));
			return true;
		}

		public bool IsConnected {
			get {
				lock (connectedLock) {
					return _isConnected;
				}
			}
			protected set {
				ThrowIfDisposed();
				SetIsConnected_NoChecks(value);
			}
		}

		protected void SetIsConnected_NoChecks(bool value) {
			lock (connectedLock) {
				if (_isConnected == value) {
					return;
				}
				_isConnected = value;
				Monitor.PulseAll(connectedLock);
			}
			RaisePropertyChanged(nameof(IsConnected));
		}

		public bool IsPaired => _isPaired.Get();

		/// <summary>
		/// Null reads the pairing state from the device information.
		/// </summary>
		protected void UpdateIsPaired(bool? isPaired) {
			bool value = isPaired ?? DeviceInfo?.Pairing?.IsPaired ?? false;
			if (_isPaired.Set(value) != value) {
				RaisePropertyChanged(nameof(IsPaired));
			}
		}

		/// <summary>
		/// The state for a log line, e.g. "Connected|NotPaired".
		/// </summary>
		public string VerticalBarSeparatedProperties => (IsConnected ? "Connected" : "NotConnected") + "|" + (IsPaired ? "Paired" : "NotPaired");

		/// <summary>
		/// Blocks until the device is connected or the timeout has passed.
		/// </summary>
		public void WaitUntilConnected(TimeSpan timeout, out bool connected) {
			DateTime deadline = DateTime.UtcNow + timeout;
			lock (connectedLock) {
				while (!_isConnected) {
					TimeSpan timeLeft = deadline - DateTime.UtcNow;
					if (timeLeft <= TimeSpan.Zero || !Monitor.Wait(connectedLock, timeLeft)) {
						break;
					}
				}
				connected = _isConnected;
			}
		}

		private void RaisePropertyChanged(string propertyName) {
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
