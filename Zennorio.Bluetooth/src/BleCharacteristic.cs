/*
 * Wraps a platform GattCharacteristic belonging to one BleService, exposing its property flags,
 * uncached reads, writes and notification subscription. Each operation first rejects a disposed
 * owning device and, except unsubscribe, a disconnected one, then turns platform exceptions and
 * non-success statuses into BluetoothException. Subscription state is an int flag changed through
 * TrySet before the descriptor write and reset if the write fails. Notifications flow from the
 * platform ValueChanged event through OnValueChanged to the Notify event, which Release clears.
 */
using System;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Zennorio.Bluetooth.Reflection;

namespace Zennorio.Bluetooth
{
    public class BleCharacteristic : IBleCharacteristic
    {
        /// <summary>
        /// Limits the assigned-number name lookup for this UUID to characteristic names; the result
        /// is used by ToString.
        /// </summary>
        private static readonly string[] SigCategories = new[] { "GATT Characteristic and Object" };

        private readonly GattCharacteristic characteristic;
        private readonly string sigName;
        /// <summary>
        /// Kept as an int and accessed only through the Get, Set and TrySet helpers.
        /// </summary>
        private int _isSubscribedToNotify;

        internal BleCharacteristic(BleService parentService, GattCharacteristic gattCharacteristic)
        {
            Service = parentService ?? throw new ArgumentNullException(nameof(parentService));
            characteristic = gattCharacteristic ?? throw new ArgumentNullException(nameof(gattCharacteristic));
            sigName = SigAssignedNumbers.FindName(SigCategories, characteristic.Uuid);
            _isSubscribedToNotify.Set(false);
        }

        /// <summary>
        /// The cast assumes the parent service's device is a BleDevice; any other IBleDevice
        /// implementation throws InvalidCastException on every access.
        /// </summary>
        private BleDevice Device => (BleDevice) Service.Device;

        public IBleService Service { get; }
        public event Action<IBleCharacteristic, DateTimeOffset, IBleValue> Notify;

        public Guid Uuid => characteristic.Uuid;
        public bool IsSubscribedToNotify => _isSubscribedToNotify.Get();

        public string GetDebugProperties()
        {
            return characteristic.CharacteristicProperties.ToString();
        }

        /// <summary>
        /// Each Can property tests one flag of the platform bitmask, so several can be true
        /// together.
        /// </summary>
        public bool CanRead => characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Read);
        public bool CanWriteWithResponse => characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write);
        public bool CanWriteWithoutResponse => characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse);
        public bool CanNotify => characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify);

        private void ThrowIfDisposed()
        {
            if (Device.IsDisposed)
            {
                throw new ObjectDisposedException(null);
            }
        }

        public async Task SubscribeToNotifyAsync()
        {
            ThrowIfDisposed();
            if (!Device.IsConnected)
            {
                throw new BluetoothException("Device not connected!");
            }

            // When TrySet does not succeed the method returns without writing the descriptor, so a
            // repeated subscribe is a no-op.
            if (!_isSubscribedToNotify.TrySet(true, false))
            {
                return;
            }

            Exception failure;

            try
            {
                BluetoothSettings.RaiseDebugLog("WriteClientCharacteristicConfigurationDescriptorAsync Notify");
                // ReSharper disable once ArrangeLambdaBodyBraces
                var status = await BtApiSemaphore.ExecuteAsync(async () => await characteristic
                        .WriteClientCharacteristicConfigurationDescriptorAsync(
                            GattClientCharacteristicConfigurationDescriptorValue.Notify));

                if (status == GattCommunicationStatus.Success)
                {
                    // The handler is attached only after the device accepted the Notify
                    // configuration.
                    characteristic.ValueChanged += OnValueChanged;
                    return;
                }

                failure = new BluetoothException($"Failed to subscribe to notify events! (Status: {status})");
            }
            catch (Exception ex)
            {
                failure = new BluetoothException("Failed to subscribe to notify events!", ex);
            }

            // Any failure, by status or exception, puts the flag back to false before throwing, so
            // a later call can retry.
            _isSubscribedToNotify.Set(false);
            throw failure;
        }

        public async Task UnsubscribeFromNotifyAsync()
        {
            ThrowIfDisposed();

            if (!_isSubscribedToNotify.TrySet(false))
            {
                return;
            }

            // Detaching before the descriptor write means no Notify events arrive afterwards even
            // if that write fails; exceptions from the write propagate unwrapped and the flag
            // stays false.
            characteristic.ValueChanged -= OnValueChanged;

            BluetoothSettings.RaiseDebugLog("WriteClientCharacteristicConfigurationDescriptorAsync None");
            await BtApiSemaphore.ExecuteAsync(async () => await characteristic
                .WriteClientCharacteristicConfigurationDescriptorAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.None));
        }

        private void OnValueChanged(GattCharacteristic sender, GattValueChangedEventArgs e)
        {
            try
            {
                // Events arriving after the device is disposed are dropped silently.
                if (Device.IsDisposed)
                {
                    return;
                }
                Notify?.Invoke(this, e.Timestamp, new BleValue(e.CharacteristicValue));
            }
            catch (Exception ex)
            {
                // Exceptions, including those thrown by Notify subscribers, never reach the
                // platform: a disposed exception during disposal is only logged, anything else
                // goes to RaiseUnhandledException.
                if (ex.IsDisposedException() && Device.IsDisposed)
                {
                    BluetoothSettings.RaiseDebugLog("ValueChanged event handler failed due to being disposed!");
                }
                else
                {
                    BluetoothSettings.RaiseUnhandledException(new BluetoothException("Failed to raise Notify event!", ex));
                }
            }
        }

        public async Task<IBleValue> ReadAsync()
        {
            ThrowIfDisposed();
            if (!Device.IsConnected)
            {
                throw new BluetoothException("Device not connected!");
            }

            GattReadResult result;

            try
            {
                BluetoothSettings.RaiseDebugLog("GattCharacteristic.ReadValueAsync");
                // Uncached makes the read go to the device instead of the system cache.
                result = await characteristic
                    .ReadValueAsync(BluetoothCacheMode.Uncached);
            }
            catch (Exception ex)
            {
                throw new BluetoothException("Failed to read characteristic value!", ex);
            }

            // A null result gives a null status, which is not Success, so it throws with an empty
            // Status text.
            if (result?.Status != GattCommunicationStatus.Success)
            {
                // Protocol error detail is added only when the status is ProtocolError and a code
                // is present.
                if (result != null && result.Status == GattCommunicationStatus.ProtocolError && result.ProtocolError != null)
                {
                    throw new BluetoothException($"Failed to read characteristic value! (Status: {result.Status}; ProtocolError: {ProtocolErrorParser.ParseProtocolError(result.ProtocolError)})");
                }
                throw new BluetoothException($"Failed to read characteristic value! (Status: {result?.Status})");
            }

            return new BleValue(result.Value);
        }

        public async Task WriteAsync(IBleValue value, bool withResponse)
        {
            if (value == null) { throw new ArgumentNullException(nameof(value)); }
            // Empty values are rejected before the disposal and connection checks.
            if (value.Length == 0) { throw new ArgumentException("Must write at least one byte to characteristics!"); }
            ThrowIfDisposed();
            if (!Device.IsConnected)
            {
                throw new BluetoothException("Device not connected!");
            }

            GattCommunicationStatus status;

            try
            {
                BluetoothSettings.RaiseDebugLog("GattCharacteristic.WriteValueAsync");
                // The cast to BleValue sits inside the try, so a different IBleValue
                // implementation surfaces as a wrapped BluetoothException.
                status = await characteristic
                    .WriteValueAsync(((BleValue)value).Buffer, withResponse ? GattWriteOption.WriteWithResponse : GattWriteOption.WriteWithoutResponse);
            }
            catch (Exception ex)
            {
                throw new BluetoothException("Failed to write characteristic value!", ex);
            }

            if (status != GattCommunicationStatus.Success)
            {
                throw new BluetoothException($"Failed to write characteristic value! (Status: {status})");
            }
        }

        internal void Release()
        {
            // Drops all Notify subscribers; the platform handler and subscription flag are left
            // unchanged.
            Notify = null;
        }

        public override string ToString()
        {
            // Falls back to the UUID string when no assigned name was found.
            return string.IsNullOrEmpty(sigName) ? Uuid.ToString() : sigName;
        }
    }
}
