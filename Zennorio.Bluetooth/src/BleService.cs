/*
 * Wraps one GATT service of a connected BleDevice and keeps the characteristics last fetched from
 * it. Fetching first checks that the parent device is not disposed and is connected, then requests
 * access, then asks the platform through BtApiSemaphore with the cache bypassed.
 * HandleCharacteristicsResult checks the status, wraps each characteristic, releases the previous
 * set and publishes the new one. Release clears the characteristics and disposes the underlying
 * service.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Zennorio.Bluetooth.Reflection;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;

namespace Zennorio.Bluetooth
{
    /// <summary>
    /// bluetoothGattService
    /// </summary>
    public class BleService : IBleService
    {
        IBleDevice IBleService.Device => this.Device;
        BleDevice Device { get; }

        private readonly GattDeviceService service;

        private readonly string sigName;

        /// <summary>
        /// The two assigned-number categories searched for a readable name for this service's UUID.
        /// </summary>
        private static readonly string[] SigCategories = { "GATT Service", "SDO GATT Service" };



        internal BleService(BleDevice parentDevice, GattDeviceService gattService)
        {
            // Disposal is tracked on the parent device, which ThrowIfDisposed consults, so a
            // service is only as usable as its device.
            this.Device = parentDevice ?? throw new ArgumentNullException(nameof(parentDevice));
            this.service = gattService ?? throw new ArgumentNullException(nameof(gattService));
            // The name found here is used only by ToString.
            this.sigName = SigAssignedNumbers.FindName(SigCategories, this.service.Uuid);
            // Starts as an empty collection, so Characteristics is never null before the first
            // fetch.
            this.Characteristics = new ReadOnlyCollection<IBleCharacteristic>(new IBleCharacteristic[0]);
        }

        public Guid Uuid
        {
            get
            {
                return this.service.Uuid;
            }
        }



        private ReadOnlyCollection<IBleCharacteristic> _characteristics;
        public ReadOnlyCollection<IBleCharacteristic> Characteristics
        {
            get { return BtUtils.Get(ref this._characteristics); }
            // Null is rejected, so readers can always enumerate the collection.
            private set { BtUtils.Set(ref this._characteristics, value ?? throw new ArgumentNullException(nameof(value))); }
        }

        private void ThrowIfDisposed()
        {
            if (this.Device.IsDisposed)
                throw new ObjectDisposedException(null);
        }

        private BleCharacteristic BuildCharacteristic(GattCharacteristic chr)
        {
            return new BleCharacteristic(this, chr);
        }

        /// <summary>
        /// Both fetch methods fail with BluetoothException if the device is disposed or not
        /// connected, or if access is denied, before the platform is asked for characteristics.
        /// </summary>
        public async Task GetAllCharacteristicsAsync()
        {
            this.ThrowIfDisposed();

            if (!this.Device.IsConnected)
            {
                throw new BluetoothException("Device not connected!");
            }

            await TryRequestAccessAsync();

            GattCharacteristicsResult result;
            try
            {
                BluetoothSettings.RaiseDebugLog($"{nameof(GattDeviceService)}.{nameof(GattDeviceService.GetCharacteristicsAsync)}");
                result = await BtApiSemaphore.ExecuteAsync(async () => await this.service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached));
            }
            catch (Exception ex)
            {
                throw new BluetoothException("Failed to get characteristics!", ex);
            }

            this.HandleCharacteristicsResult("Failed to get characteristics!", result);
        }

        private async Task TryRequestAccessAsync()
        {
            DeviceAccessStatus accessStatus;
            try
            {
                BluetoothSettings.RaiseDebugLog($"{nameof(GattDeviceService)}.{nameof(GattDeviceService.RequestAccessAsync)}");
                accessStatus = await BtApiSemaphore.ExecuteAsync(async () => await this.service.RequestAccessAsync());
            }
            catch (Exception ex)
            {
                throw new BluetoothException("Failed to gain access to characteristic!", ex);
            }

            // Any status other than Allowed, such as denied or unspecified, stops the fetch.
            if (accessStatus != DeviceAccessStatus.Allowed)
            {
                throw new BluetoothException($"Failed to gain access to characteristic! (Status: {accessStatus})");
            }
        }

        /// <summary>
        /// A null result or a non-success status throws. ProtocolError with a value adds the parsed
        /// error; ProtocolError without one falls through to the generic message. For example, an
        /// Unreachable status gives "Failed to get characteristics! (Status: Unreachable)", and a
        /// null result leaves the status empty.
        /// </summary>
        private void HandleCharacteristicsResult(string exceptionMessage, GattCharacteristicsResult result)
        {
            if (result is null || result.Status != GattCommunicationStatus.Success)
            {
                if (result != null
                    && result.Status == GattCommunicationStatus.ProtocolError)
                {
                    if (result.ProtocolError.HasValue)
                    {
                        throw new BluetoothException($"{exceptionMessage} (Status: {result.Status}; ProtocolError: {ProtocolErrorParser.ParseProtocolError(result.ProtocolError)})");
                    }
                }

                throw new BluetoothException($"{exceptionMessage} (Status: {result?.Status})");
            }

            try
            {
                // The new wrappers are built before anything is released, so if building throws,
                // the old collection remains in place.
                BleCharacteristic[] chrs = result.Characteristics.Select(chr => this.BuildCharacteristic(chr)).ToArray();

                var disposalHelper = new TryCatchDisposalHelper();
                disposalHelper.CatchAll(() => this.ClearAndReleaseCharacteristics(disposalHelper), "Failed to release old collection of characteristics!");
                if (disposalHelper.HasException)
                {
                    // errors while releasing the old characteristics are only logged; the new collection is still applied
                    BluetoothSettings.RaiseDebugLog("Failed to release old collection of characteristics!", disposalHelper.AllExceptions);
                }

                // Between the clear and this assignment, readers see an empty collection.
                this.Characteristics = new ReadOnlyCollection<IBleCharacteristic>(chrs);
            }
            catch (Exception ex)
            {
                throw new BluetoothException("Failed to update collection of characteristics!", ex);
            }
        }

        /// <summary>
        /// Uses the same result handling as the full fetch, so the collection ends up holding only
        /// the characteristics matching uuid, and those fetched earlier are released.
        /// </summary>
        public async Task GetSingleCharacteristicOnlyAsync(Guid uuid)
        {
            this.ThrowIfDisposed();

            if (!this.Device.IsConnected)
            {
                throw new BluetoothException("Device not connected!");
            }

            await TryRequestAccessAsync();

            GattCharacteristicsResult result;
            try
            {
                BluetoothSettings.RaiseDebugLog($"{nameof(GattDeviceService)}.{nameof(GattDeviceService.GetCharacteristicsForUuidAsync)}");
                result = await BtApiSemaphore.ExecuteAsync(async () => await this.service.GetCharacteristicsForUuidAsync(uuid, BluetoothCacheMode.Uncached));
            }
            catch (Exception ex)
            {
                throw new BluetoothException("Failed to get characteristics!", ex);
            }

            this.HandleCharacteristicsResult("Failed to get characteristics!", result);
        }

        private void ClearAndReleaseCharacteristics(TryCatchDisposalHelper disposalHelper)
        {
            // The field is emptied first and the previous collection is taken from the swap, so
            // released characteristics are not visible to readers while they are being released.
            ReadOnlyCollection<IBleCharacteristic> oldValue = BtUtils.Set(ref this._characteristics, new ReadOnlyCollection<IBleCharacteristic>(new IBleCharacteristic[0]));

            if (oldValue is null || oldValue.Count == 0)
            {
                return;
            }

            foreach (IBleCharacteristic chr in oldValue)
            {
                // The cast holds because every element was made by BuildCharacteristic. Each
                // release is caught on its own, so one failure does not skip the rest.
                disposalHelper.CatchAll(() => ((BleCharacteristic)chr).Release(), "Failed to release characteristic!");
            }
        }

        /// <summary>
        /// Both steps are attempted even if the first fails, so the service is disposed even when
        /// releasing a characteristic throws; RethrowAll is called only after both have run.
        /// </summary>
        internal void Release()
        {
            var disposalHelper = new TryCatchDisposalHelper();

            disposalHelper.CatchAll(() => this.ClearAndReleaseCharacteristics(disposalHelper), "Failed to release collection of characteristics!");
            disposalHelper.CatchAll(() => BtApiSemaphore.Execute(() => this.service.Dispose()), "Failed to dispose service!");

            disposalHelper.RethrowAll();
        }

        public override string ToString()
        {
            // Falls back to the UUID when no assigned-number name was found.
            if (!string.IsNullOrEmpty(this.sigName))
                return this.sigName;
            else
                return this.Uuid.ToString();
        }
    }
}
