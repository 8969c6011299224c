/*
 * Runs one active BLE advertisement scan and turns its results into Added and Removed events for
 * BleDevice objects. Each received advertisement is filtered by type, signal strength and
 * whitelist; the device is then connected once and tracked by address with a last-seen time. A
 * timer with a one-second interval raises Removed for devices not seen for thirty seconds. When
 * the scan stops, every device still marked added is reported removed. All shared state is guarded
 * by syncLock, and start and stop each take effect only on their first call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using static Zennorio.Bluetooth.Reflection.BluetoothSettings;

namespace Zennorio.Bluetooth
{
    /// <summary>
    /// Raises an event when a BLE device is added.
    /// </summary>
    internal class ZennorioBleDeviceWatcher : DisposableBase
    {
        /// <summary>
        /// Raised for a new device, for a known device that had been removed and is seen again, or
        /// when SetDeviceName returns true for it; it is invoked outside syncLock.
        /// </summary>
        internal event Action<ZennorioBleDeviceWatcher, BleDevice> Added;
        internal event Action<ZennorioBleDeviceWatcher, BleDevice> Removed;

        private readonly object syncLock = new object();
        /// <summary>
        /// Keyed by the raw Bluetooth address; entries stay after removal, so a returning device
        /// reuses its BleDevice instead of connecting again.
        /// </summary>
        private readonly Dictionary<ulong, DeviceInfo> devices = new Dictionary<ulong, DeviceInfo>();
        private readonly BluetoothLEAdvertisementWatcher watcher = new BluetoothLEAdvertisementWatcher();
        /// <summary>
        /// Completed with the scan's error code by the first Stopped event, which is what
        /// StoppedTask and HasStopped report.
        /// </summary>
        private readonly TaskCompletionSource<BluetoothError> tcsStopped = new TaskCompletionSource<BluetoothError>();
        private readonly ThreadSafeTimer removedTimer;

        private static readonly TimeSpan DeviceRemovalTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan DeviceRemovalCheckInterval = TimeSpan.FromSeconds(1);

        private bool isStarted;
        private bool isStopped;

        internal ZennorioBleDeviceWatcher()
        {
            watcher.ScanningMode = BluetoothLEScanningMode.Active;
            watcher.Received += Watcher_Received;
            watcher.Stopped += Watcher_Stopped;

            removedTimer = ThreadSafeTimer.CreateStopped(OnRemovedTimerTick);
            removedTimer.Interval = DeviceRemovalCheckInterval;
        }

        /// <summary>
        /// Uses the stop path without the dispose check so that disposal itself can stop the scan
        /// before the timer is disposed and the handlers are dropped.
        /// </summary>
        protected override void OnDispose()
        {
            BeginStop_WithoutDisposeCheck();

            removedTimer.Dispose();
            ClearEventHandlers();
        }

        /// <summary>
        /// isStarted is set before Start is called, so a failing Start is not retried by later
        /// calls.
        /// </summary>
        internal void StartIfFirstCall()
        {
            ThrowIfDisposed();

            lock (syncLock)
            {
                if (isStarted)
                {
                    return;
                }
                isStarted = true;

                try
                {
                    RaiseDebugLog("BluetoothLEAdvertisementWatcher.Start()");
                    watcher.Start();
                }
                catch (Exception ex)
                {
                    // Only this one HResult is rewrapped with a message about the radio; every
                    // other exception is rethrown unchanged.
                    if (ex.HResult == -2147020577)
                    {
                        throw new Reflection.BluetoothException("Bluetooth radio may not be turned ON!", ex);
                    }
                    throw;
                }
                // The removal check begins only after the scan has started, with its first tick
                // right away.
                removedTimer.Restart(immediately: true);
            }
        }

        internal void BeginStop()
        {
            ThrowIfDisposed();
            BeginStop_WithoutDisposeCheck();
        }

        /// <summary>
        /// isStopped makes this idempotent: whether it is reached from BeginStop, from disposal or
        /// from the watcher's own Stopped event, the watcher and timer are stopped once.
        /// </summary>
        private void BeginStop_WithoutDisposeCheck()
        {
            lock (syncLock)
            {
                if (isStopped)
                {
                    return;
                }
                isStopped = true;

                RaiseDebugLog("BluetoothLEAdvertisementWatcher.Stop()");
                watcher.Stop();

                removedTimer.Stop();
            }
        }

        internal Task StoppedTask => tcsStopped.Task;

        internal bool HasStopped => tcsStopped.Task.IsCompleted;

        /// <summary>
        /// Exceptions are caught and reported through RaiseUnhandledException rather than escaping
        /// the watcher's event callback.
        /// </summary>
        private void Watcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            try
            {
                if (IsDisposed) return;

                string address = BluetoothAddress.ToString(args.BluetoothAddress);
                string name = args.Advertisement.LocalName;
                BluetoothLEAdvertisementType advType = args.AdvertisementType;
                if (advType == BluetoothLEAdvertisementType.NonConnectableUndirected)
                {
                    return;
                }
                short rssi = args.RawSignalStrengthInDBm;
                if (rssi <= -127)  // N/A
                {
                    return;
                }

                bool raiseAdded;
                DeviceInfo device;
                lock (syncLock)
                {
                    if (isStopped)
                    {
                        return;
                    }

                    // Advertisements are logged if whitelisted, or all of them if
                    // LogAllAdvertisements is on, but only whitelisted ones go further.
                    bool isWhitelisted = IsWhitelistedAdvertisement(address, name);
                    if (isWhitelisted || LogAllAdvertisements)
                    {
                        RaiseDebugLog($"BleAdv.Received {address} {name} {advType} {rssi}");
                    }
                    if (!isWhitelisted)
                    {
                        return;
                    }

                    // A first sighting connects synchronously while syncLock is held and always
                    // raises Added. For a known device, the non-short-circuit | makes
                    // SetDeviceName run even when IsAdded is false.
                    if (!devices.TryGetValue(args.BluetoothAddress, out device))
                    {
                        // new device
                        BleDevice bleDevice = BleDevice.ConnectAsync(args.BluetoothAddress).GetAwaiter().GetResult();
                        bleDevice.SetDeviceName(name);
                        device = new DeviceInfo(bleDevice);
                        devices.Add(args.BluetoothAddress, device);
                        raiseAdded = true;
                    }
                    else
                    {
                        // device already connected
                        raiseAdded = !device.IsAdded | device.Device.SetDeviceName(name);
                    }

                    // Both branches refresh the last-seen time and mark the device added, which
                    // restarts its thirty-second removal countdown.
                    device.SetLastSeen();
                    device.IsAdded = true;
                }

                if (raiseAdded)
                {
                    Added?.Invoke(this, device.Device);
                }
            }
            catch (Exception ex)
            {
                RaiseUnhandledException(new Reflection.BluetoothException("Failed to handle BluetoothLEAdvertisementWatcher.Received", ex));
            }
        }

        /// <summary>
        /// Checks each added device against the timeout. For example, a device last seen at t=0 s
        /// is removed by the first tick at or after t=30 s, so within about one check interval past
        /// the timeout.
        /// </summary>
        private void OnRemovedTimerTick()
        {
            try
            {
                if (IsDisposed) return;

                lock (syncLock)
                {
                    if (isStopped)
                    {
                        return;
                    }

                    DateTime utcNow = DateTime.UtcNow;
                    foreach (DeviceInfo device in devices.Values)
                    {
                        if (!device.IsAdded)
                        {
                            continue;
                        }

                        TimeSpan timeSinceLastSeen = utcNow - device.LastSeen;
                        if (timeSinceLastSeen >= DeviceRemovalTimeout)
                        {
                            // Clearing IsAdded first keeps later ticks from reporting the same
                            // device again until a new advertisement marks it added.
                            device.IsAdded = false;
                            Removed?.Invoke(this, device.Device);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RaiseUnhandledException(new Reflection.BluetoothException("BLE device removal check failed!", ex));
            }
        }

        private void Watcher_Stopped(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementWatcherStoppedEventArgs args)
        {
            try
            {
                if (IsDisposed)
                {
                    // Disposal stopped the scan; the stop task still completes.
                    tcsStopped.TrySetResult(args.Error);
                    return;
                }

                RaiseDebugLog($"BleAdv.Stopped {args.Error}");

                // Marks this instance stopped, so Received and timer ticks return early from now
                // on, even when the scan ended without BeginStop.
                BeginStop_WithoutDisposeCheck();

                // Only the call that completes the task collects the still-added devices, so a
                // repeated Stopped event raises no duplicate Removed events; IsAdded is left
                // unchanged here.
                bool wasSet = tcsStopped.TrySetResult(args.Error);
                DeviceInfo[] devicesToBeRemoved = Array.Empty<DeviceInfo>();
                if (wasSet)
                {
                    lock (syncLock)
                    {
                        devicesToBeRemoved = devices.Values.Where(info => info.IsAdded).ToArray();
                    }
                }

                foreach (DeviceInfo device in devicesToBeRemoved)
                {
                    Removed?.Invoke(this, device.Device);
                }
            }
            catch (Exception ex)
            {
                RaiseUnhandledException(new Reflection.BluetoothException("Failed to handle BluetoothLEAdvertisementWatcher.Stopped", ex));
            }
        }

        private void ClearEventHandlers()
        {
            Added = null;
            Removed = null;
        }

        /// <summary>
        /// Per-address tracking record: the connected device, whether Added is currently in effect,
        /// and the last UTC time an accepted advertisement was seen.
        /// </summary>
        private class DeviceInfo
        {
            internal DeviceInfo(BleDevice device)
            {
                Device = device ?? throw new ArgumentNullException(nameof(device));
            }

            internal BleDevice Device { get; }
            internal bool IsAdded { get; set; }
            internal DateTime LastSeen { get; private set; }

            internal void SetLastSeen()
            {
                LastSeen = DateTime.UtcNow;
            }
        }
    }
}
