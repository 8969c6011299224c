/*
 * Keeps at most one BLE advertisement watcher alive while at least one listener is registered, and
 * forwards its added and removed devices to every listener. AddListener and RemoveListener change
 * the listener list under syncLock; the first listener starts a watcher and the restart timer, and
 * the last one stops both. Every half second the timer tick re-reads whether a default radio
 * exists, tells listeners when that changes, releases the watcher while the radio is missing, and
 * builds a new watcher if none is running. Event handlers copy the listener list under the lock
 * and call listeners outside it.
 */
using System;
using System.Collections.Generic;
using Zennorio.Bluetooth.Reflection;

namespace Zennorio.Bluetooth
{
    /// <summary>
    /// helper singleton object that keeps single reference to one watcher and releases it once not needed
    /// </summary>
    public class BleScannerSingleton : IBleScannerSingleton
    {
        /// <summary>
        /// Guards _listeners and the checks that decide whether to start or stop the watcher; the
        /// watcher field itself is read and swapped through BtUtils.
        /// </summary>
        private readonly object syncLock = new object();

        private ZennorioBleDeviceWatcher _currentWatcher;

        private readonly List<IBleScannerListener> _listeners = new List<IBleScannerListener>();

        /// <summary>
        /// Drives OnRestartTimerTick; it runs only between the first listener being added and the
        /// last being removed.
        /// </summary>
        private readonly ThreadSafeTimer restartTimer;
        /// <summary>
        /// Private, so Instance is the only object; the timer is created stopped with a 0.5 second
        /// interval and waits for the first listener.
        /// </summary>
        private BleScannerSingleton()
        {
            this.restartTimer = ThreadSafeTimer.CreateStopped(OnRestartTimerTick);
            this.restartTimer.Interval = TimeSpan.FromSeconds(0.5);
        }



        /// <summary>
        /// Every watcher gets both handlers, so the instance holds the only path from watcher
        /// events to listeners.
        /// </summary>
        private ZennorioBleDeviceWatcher CreateWatcher()
        {
            ZennorioBleDeviceWatcher watcher = new ZennorioBleDeviceWatcher();
            watcher.Added += this.Watcher_Added;
            watcher.Removed += this.Watcher_Removed;
            return watcher;
        }

        private void ReleaseWatcher(ZennorioBleDeviceWatcher watcher)
        {
            // Null is accepted, so a swap that returns no previous watcher releases nothing.
            watcher?.Dispose();
        }

        /// <summary>
        /// The new watcher is installed first and the one it replaced is disposed before the new
        /// one starts, so two watchers never run at the same time.
        /// </summary>
        private void StartWatcher()
        {
            ZennorioBleDeviceWatcher watcher = this.CreateWatcher();

            ZennorioBleDeviceWatcher existingWatcher = BtUtils.Set(ref this._currentWatcher, watcher);
            this.ReleaseWatcher(existingWatcher);

            watcher.StartIfFirstCall();
        }

        /// <summary>
        /// Installs null and disposes whatever was there; the restart timer is left running.
        /// </summary>
        private void StopWatcher(bool stopRestartTimer = true)
        {
            ZennorioBleDeviceWatcher existingWatcher = BtUtils.Set(ref this._currentWatcher, null);
            this.ReleaseWatcher(existingWatcher);
        }

        /// <summary>
        /// Runs inside AddListener's lock; the radio state is recorded first so the callback
        /// AddListener makes afterwards reports a current value.
        /// </summary>
        private void OnFirstListenerAdded()
        {
            bool latest = BluetoothRadio.HasDefaultRadio();
            SetLastHasBluetoothRadio(latest, out _);

            try
            {
                StartWatcher();
            }
            catch
            {
                // The radio is checked again to decide whether the failure is expected: with no
                // radio it is only logged, and with a radio present the exception propagates out
                // of AddListener.
                if (!BluetoothRadio.HasDefaultRadio())
                {
                    // starting fails while the radio is off; the restart timer tries again later
                    BluetoothSettings.RaiseDebugLog("Failed to start watcher because Bt. radio is off.");
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                // Started even when the watcher failed to start, so the tick can retry once the
                // radio comes back or the failure has passed.
                this.restartTimer.Restart(true);
            }
        }

        /// <summary>
        /// Called with syncLock held, from RemoveListener or from a tick that finds no listeners.
        /// </summary>
        private void OnLastListenerRemoved()
        {
            this.StopWatcher();
            this.restartTimer.Stop();
        }

        /// <summary>
        /// Listeners are copied into an array under the lock and called after it is released. A
        /// listener may then add or remove listeners during its callback without changing the list
        /// being iterated, and a slow listener does not hold the lock.
        /// </summary>
        private void Watcher_Added(ZennorioBleDeviceWatcher sender, BleDevice device)
        {
            BluetoothSettings.RaiseDebugLog($"BleScanner.Added {device.BluetoothAddressString} {device.DeviceName}|{device.VerticalBarSeparatedProperties}");

            IBleScannerListener[] listeners;
            lock (this.syncLock)
            {
                listeners = this._listeners.ToArray();
            }
            foreach (IBleScannerListener listener in listeners)
            {
                listener.OnDeviceAdded(device);
            }
        }

        private void Watcher_Removed(ZennorioBleDeviceWatcher sender, BleDevice device)
        {
            BluetoothSettings.RaiseDebugLog($"BleScanner.Removed {device.BluetoothAddressString} {device.DeviceName}");

            IBleScannerListener[] listeners;
            lock (this.syncLock)
            {
                listeners = this._listeners.ToArray();
            }
            foreach (IBleScannerListener listener in listeners)
            {
                listener.OnDeviceRemoved(device);
            }
        }

        /// <summary>
        /// Takes syncLock itself only to copy the list, so it is called without the lock held.
        /// </summary>
        private void NotifyAllListeners_BtRadioChanged_Locked(bool hasRadio)
        {
            BluetoothSettings.RaiseDebugLog($"BleScanner.BtRadioChanged {hasRadio}");

            IBleScannerListener[] listeners;
            lock (this.syncLock)
            {
                listeners = this._listeners.ToArray();
            }
            foreach (IBleScannerListener listener in listeners)
            {
                listener.OnBluetoothRadioChanged(hasRadio);
            }
        }

        private void OnRestartTimerTick()
        {
            try
            {
                // A tick that has already been queued can still fire after the last listener is
                // removed; this path stops the watcher and the timer again. The check and the stop
                // hold the lock, so a listener added meanwhile keeps its watcher.
                lock (this.syncLock)
                {
                    if (!this.IsScanning)
                    {
                        this.OnLastListenerRemoved();
                        return;
                    }
                }

                // The radio can appear or vanish between ticks; valueChanged is true only when
                // this reading differs from the stored one, so listeners hear about each change
                // once.
                bool latest = BluetoothRadio.HasDefaultRadio();
                SetLastHasBluetoothRadio(latest, out bool valueChanged);

                if (valueChanged)
                {
                    this.NotifyAllListeners_BtRadioChanged_Locked(latest);
                }

                if (!latest)
                {
                    // cannot listen for advertisements through bt. radio. just release the watcher
                    this.StopWatcher();
                    return;
                }

                // if radio is active, just check watcher's state. and start it only, if it is missing or has stopped
                ZennorioBleDeviceWatcher currentWatcher = BtUtils.Get(ref _currentWatcher);

                // A watcher that exists but reports HasStopped is treated like a missing one and
                // replaced.
                bool isWatcherRunning = currentWatcher != null && !currentWatcher.HasStopped;
                if (isWatcherRunning)
                {
                    return;
                }

                try
                {
                    // Under the lock, so a watcher is never started after the last listener left.
                    lock (this.syncLock)
                    {
                        // IsScanning is checked again, because the last listener may have been
                        // removed after the first check.
                        if (!this.IsScanning)
                        {
                            return;
                        }
                        BluetoothSettings.RaiseDebugLog("Restarting watcher because Bt. radio is on and there are listeners.");
                        this.StartWatcher();
                    }
                }
                catch (Exception ex)
                {
                    // A failed restart is only logged, and the next tick tries again.
                    BluetoothSettings.RaiseDebugLog("Failed to start watcher!", ex);
                }
            }
            catch (Exception ex)
            {
                // Catches anything else so that no exception escapes the timer callback.
                BluetoothSettings.RaiseUnhandledException(ex);
            }
        }

        /// <summary>
        /// Created once when the class is initialised; all callers share this instance.
        /// </summary>
        public static readonly BleScannerSingleton Instance = new BleScannerSingleton();



        /// <summary>
        /// Static and stored as an int, read and written only through BtUtils.
        /// </summary>
        private static int _lastHasBluetoothRadio = 0;

        private static bool LastHasBluetoothRadio => BtUtils.Get(ref _lastHasBluetoothRadio);

        /// <summary>
        /// valueChanged compares the previous value with the new one: stored false and new true
        /// gives true, stored true and new true gives false.
        /// </summary>
        private static void SetLastHasBluetoothRadio(bool newValue, out bool valueChanged)
        {
            bool existingValue = BtUtils.Set(ref _lastHasBluetoothRadio, newValue);
            valueChanged = existingValue != newValue;
        }

        /// <summary>
        /// A null listener throws, and a duplicate is ignored without a radio callback. The first
        /// listener added starts scanning while the lock is still held.
        /// </summary>
        public void AddListener(IBleScannerListener listener)
        {
            if (listener is null)
                throw new ArgumentNullException(nameof(listener));

            lock (this.syncLock)
            {
                if (this._listeners.Contains(listener))
                {
                    BluetoothSettings.RaiseDebugLog("Adding listener: already added.");
                    return;
                }
                else
                {
                    BluetoothSettings.RaiseDebugLog("Adding listener: success.");
                    this._listeners.Add(listener);

                    if (this._listeners.Count == 1)
                    {
                        this.OnFirstListenerAdded();
                    }
                }
            }

            // do callback outside of the lock
            listener.OnBluetoothRadioChanged(LastHasBluetoothRadio);
        }

        /// <summary>
        /// Removing an unknown listener only logs. Removing the last one stops the watcher and the
        /// timer while the lock is still held, so a concurrent AddListener cannot see a
        /// half-stopped state.
        /// </summary>
        public void RemoveListener(IBleScannerListener listener)
        {
            if (listener is null)
                throw new ArgumentNullException(nameof(listener));

            lock (this.syncLock)
            {
                if (!this._listeners.Contains(listener))
                {
                    BluetoothSettings.RaiseDebugLog("Removing listener: nothing to remove.");
                    return;
                }
                else
                {
                    BluetoothSettings.RaiseDebugLog("Removing listener: success.");
                    this._listeners.Remove(listener);

                    if (this._listeners.Count == 0)
                    {
                        // after removing last listener, stop watcher
                        this.OnLastListenerRemoved();
                    }
                }
            }
        }

        /// <summary>
        /// Means that listeners are registered, not that a watcher is running; with the radio off
        /// this stays true while no watcher exists.
        /// </summary>
        public bool IsScanning
        {
            get
            {
                lock (this.syncLock)
                {
                    return this._listeners.Count > 0;
                }
            }
        }
    }
}
