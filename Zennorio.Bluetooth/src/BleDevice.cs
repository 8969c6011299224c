/*
 * Wraps one Bluetooth LE device from the Windows Runtime, opened either from a DeviceInformation
 * id (instance ConnectAsync) or from a raw address (static ConnectAsync). Every call into the
 * Bluetooth API goes through BtApiSemaphore. After opening, the device's ConnectionStatusChanged
 * and NameChanged events keep the connection flag, pairing state and name current; the handlers
 * are also invoked once by hand so the initial values are read. Service queries need a successful
 * ConnectAsync first and replace the whole Services collection, and disposal releases the services
 * before the device.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;

using Zennorio.Bluetooth.Reflection;

using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace Zennorio.Bluetooth {
	public class BleDevice : BluetoothDeviceBase, IBleDevice {

		/// <summary>
		/// Null until ConnectAsync opens the device and again after ReleaseLEDevice; every read and
		/// write goes through BtUtils.
		/// </summary>
		private BluetoothLEDevice _leDevice = null;

		/// <summary>
		/// Starts as an empty collection, and the Services setter rejects null, so readers never
		/// see null.
		/// </summary>
		private ReadOnlyCollection<IBleService> _services = new ReadOnlyCollection<IBleService>(new IBleService[0]);

		internal BleDevice(DeviceInformation deviceInformation) : base(deviceInformation) {
		}

		private BluetoothLEDevice LEDevice {
			get => BtUtils.Get(ref _leDevice);
			set => BtUtils.Set(ref _leDevice, value);
		}

		/// <summary>
		/// Reports disconnected once the device has been released, and ignores events from any
		/// device object that is no longer the current one. The exception is swallowed only when it
		/// is a disposed-object error raised after this instance was disposed; any other exception
		/// is passed to RaiseUnhandledException rather than thrown.
		/// </summary>
		private void LEDevice_ConnectionStatusChanged(BluetoothLEDevice leDevice, object args) {
			try {
				if (LEDevice == null) {
					SetIsConnected_NoChecks(false);
					return;
				}
				if (LEDevice != leDevice) {
					return;
				}
				UpdateIsPaired(null);
				IsConnected = leDevice != null && leDevice.ConnectionStatus == BluetoothConnectionStatus.Connected;
			} catch (Exception ex) when (BluetoothSettings.IsDisposedException(ex) && IsDisposed) {
				BluetoothSettings.RaiseDebugLog("ConnectionStatusChanged event handler failed due to being disposed!", null);
			} catch (Exception ex) {
				BluetoothSettings.RaiseUnhandledException(ex);
			}
		}

		/// <summary>
		/// Uses the same filtering and exception handling as the connection handler, and leaves the
		/// name unchanged when no device is given.
		/// </summary>
		private void LEDevice_NameChanged(BluetoothLEDevice leDevice, object args) {
			try {
				if (LEDevice != leDevice) {
					return;
				}
				if (leDevice != null) {
					SetDeviceName(leDevice.Name);
				}
			} catch (Exception ex) when (BluetoothSettings.IsDisposedException(ex) && IsDisposed) {
				BluetoothSettings.RaiseDebugLog("NameChanged event handler failed due to being disposed!", null);
			} catch (Exception ex) {
				BluetoothSettings.RaiseUnhandledException(ex);
			}
		}

		private void ReleaseLEDevice() {
			BtApiSemaphore.Execute(() => {
				// Nullify immediately to prevent other thread from accessing disposed object.
				var leDevice = BtUtils.Set(ref _leDevice, null);
				// The handlers are detached before Dispose, so the released object no longer calls
				// back into this instance.
				if (leDevice != null) {
					leDevice.ConnectionStatusChanged -= LEDevice_ConnectionStatusChanged;
					leDevice.NameChanged -= LEDevice_NameChanged;
					leDevice.Dispose();
				}
			});
		}

		/// <summary>
		/// Returns at once if a device is already held. A null from FromIdAsync becomes a
		/// BluetoothException, and that exception, like any other failure, is wrapped again as
		/// "Failed to get ble device!".
		/// </summary>
		public async Task ConnectAsync() {
			ThrowIfDisposed();
			if (LEDevice != null) {
				return;
			}
			try {
				BluetoothSettings.RaiseDebugLog("BluetoothLEDevice.FromIdAsync", null);
				await BtApiSemaphore.ExecuteAsync(async () => {
					// An overlapping call may have opened the device while this one waited.
					if (LEDevice != null) {
						return;
					}
					var device = await BluetoothLEDevice.FromIdAsync(DeviceInfo.Id);
					if (device == null) {
						throw new BluetoothException("Connection error, no permission to access device!");
					}
					LEDevice = device;
					device.ConnectionStatusChanged += LEDevice_ConnectionStatusChanged;
					device.NameChanged += LEDevice_NameChanged;
				});
			} catch (Exception ex) {
				throw new BluetoothException("Failed to get ble device!", ex);
			}
			// The events fire only on change, so the handlers are called here to load the current
			// connection state and name.
			LEDevice_ConnectionStatusChanged(LEDevice, EventArgs.Empty);
			LEDevice_NameChanged(LEDevice, EventArgs.Empty);
		}

		/// <summary>
		/// Builds the BleDevice inside the semaphore from the opened device's DeviceInformation.
		/// Any failure throws before result is used, so the lines after the try block never see a
		/// null result.
		/// </summary>
		public static async Task<BleDevice> ConnectAsync(ulong address) {
			BleDevice result = null;
			try {
				BluetoothSettings.RaiseDebugLog("BluetoothLEDevice.FromBluetoothAddressAsync", null);
				await BtApiSemaphore.ExecuteAsync(async () => {
					var device = await BluetoothLEDevice.FromBluetoothAddressAsync(address);
					if (device == null) {
						throw new BluetoothException("Connection error, no permission to access device!");
					}
					result = new BleDevice(device.DeviceInformation);
					result.LEDevice = device;
					device.ConnectionStatusChanged += result.LEDevice_ConnectionStatusChanged;
					device.NameChanged += result.LEDevice_NameChanged;
				});
			} catch (Exception ex) {
				throw new BluetoothException("Failed to get ble device!", ex);
			}
			result.LEDevice_ConnectionStatusChanged(result.LEDevice, EventArgs.Empty);
			result.LEDevice_NameChanged(result.LEDevice, EventArgs.Empty);
			return result;
		}

		public override ulong? GetRawBluetoothAddress_UInt64() {
			return LEDevice?.BluetoothAddress;
		}

		/// <summary>
		/// Throws unless ConnectAsync has succeeded. The Uncached mode queries the device itself
		/// instead of the system cache.
		/// </summary>
		public async Task GetAllServicesAsync() {
			ThrowIfDisposed();
			if (LEDevice == null) {
				throw new BluetoothException("This method may not be called before a successful call to ConnectAsync!");
			}
			GattDeviceServicesResult result;
			try {
				BluetoothSettings.RaiseDebugLog("BluetoothLEDevice.GetGattServicesAsync", null);
				result = await BtApiSemaphore.ExecuteAsync(async () => {
					return await LEDevice?.GetGattServicesAsync(BluetoothCacheMode.Uncached);
				});
			} catch (Exception ex) {
				throw new BluetoothException("Failed to get services!", ex);
			}
			HandleServicesResult("Failed to get services!", result);
		}

		/// <summary>
		/// A null result or any status other than Success throws. For ProtocolError with a value,
		/// the parsed protocol error is added to the message; otherwise only the status is shown.
		/// </summary>
		private void HandleServicesResult(string exceptionMessage, GattDeviceServicesResult result) {
			if (result?.Status != GattCommunicationStatus.Success) {
				if (result != null && result.Status == GattCommunicationStatus.ProtocolError) {
					if (result.ProtocolError.HasValue) {
						throw new BluetoothException($"{exceptionMessage} (Status: {result.Status}; ProtocolError: {ProtocolErrorParser.ParseProtocolError(result.ProtocolError)})");
					}
				}
				throw new BluetoothException($"{exceptionMessage} (Status: {result?.Status})");
			}
			try {
				// The new wrappers are built before the old ones are released, so if construction
				// throws, the previous collection stays in place.
				var services = result.Services.Select(srv => new BleService(this, srv)).ToArray();
				var disposalHelper = new TryCatchDisposalHelper();
				disposalHelper.CatchAll(() => ClearAndReleaseServices(disposalHelper), "Failed to release old collection of services!");
				// Failures while releasing the old services are only logged, so the new collection
				// is still installed.
				if (disposalHelper.HasException) {
					BluetoothSettings.RaiseDebugLog("Failed to release old collection of services!", disposalHelper.AllExceptions);
				}
				Services = new ReadOnlyCollection<IBleService>(services);
			} catch (Exception ex) {
				throw new BluetoothException("Failed to update collection of services!", ex);
			}
		}

		/// <summary>
		/// Works like GetAllServicesAsync but fetches only services matching uuid, and the result
		/// still replaces the whole collection.
		/// </summary>
		public async Task GetSingleServiceOnlyAsync(Guid uuid) {
			ThrowIfDisposed();
			if (LEDevice == null) {
				throw new BluetoothException("This method may not be called before a successful call to ConnectAsync!");
			}
			GattDeviceServicesResult result;
			try {
				BluetoothSettings.RaiseDebugLog("BluetoothLEDevice.GetGattServicesForUuidAsync", null);
				result = await BtApiSemaphore.ExecuteAsync(async () => {
					return await LEDevice?.GetGattServicesForUuidAsync(uuid, BluetoothCacheMode.Uncached);
				});
			} catch (Exception ex) {
				throw new BluetoothException("Failed to get service!", ex);
			}
			HandleServicesResult("Failed to get service!", result);
		}

		public ReadOnlyCollection<IBleService> Services {
			get => BtUtils.Get(ref _services);
			private set => BtUtils.Set(ref _services, value ?? throw new ArgumentNullException(nameof(value)));
		}

		/// <summary>
		/// Swaps in an empty collection before releasing anything, so readers see either the old
		/// services or none. Each release runs in its own CatchAll, so one failure does not skip
		/// the rest.
		/// </summary>
		private void ClearAndReleaseServices(TryCatchDisposalHelper disposalHelper) {
			var services = BtUtils.Set(ref _services, new ReadOnlyCollection<IBleService>(new IBleService[0]));
			if (services == null || services.Count == 0) {
				return;
			}
			foreach (var srv in services) {
				disposalHelper.CatchAll(() => ((BleService)srv).Release(), "Failed to release service!");
			}
		}

		/// <summary>
		/// Services are released before the device they belong to. RethrowAll runs after both steps
		/// have been attempted, so a failure in the first does not stop the second.
		/// </summary>
		protected override void OnDispose() {
			base.OnDispose();
			var disposalHelper = new TryCatchDisposalHelper();
			disposalHelper.CatchAll(() => ClearAndReleaseServices(disposalHelper), "Failed to release collection of services!");
			disposalHelper.CatchAll(() => ReleaseLEDevice(), "Failed to dispose of ble device!");
			disposalHelper.RethrowAll();
		}
	}
}
