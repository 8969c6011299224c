/*
 * Keeps one BLE device connected and subscribed to a notify characteristic, using a state machine
 * stored as an int in _currentStatus with the states StoppedButReady, NoRadio, SearchingForDevice,
 * Connecting and Connected. Every transition goes through ChangeStatusTo. It first runs a leaving
 * hook, which stops the search and radio polling and also drops the device unless the target is
 * Connecting or Connected. It then runs an entering hook that starts the new state's work: a radio
 * poll timer, a scanner listener, the async connect, or a watch on the device's connection flag.
 * Failures and lost links feed back through GetReconnectInitialStatus, which picks the next state
 * from radio presence, the connect option and whether a device is known. Shared fields are read
 * and swapped with Interlocked, Start and Stop serialize on startStopLock, and status, logs and
 * notification data leave only through events.
 */
using System;
using System.Linq;
using System.Threading;
using Interlocked = System.Threading.Interlocked;
using System.Runtime.CompilerServices;

using System.Threading.Tasks;
using System.ComponentModel;

using Zennorio.Bluetooth.Reflection;

namespace Zennorio.Bluetooth
{
    public class ReliableBleConnectionManager : Zennorio.Bluetooth.Reflection.IReliableBleConnectionManager
    {
        /// <summary>
        /// Poll period for the radio check timer while the status is NoRadio; each tick calls
        /// OnBluetoothRadioCheck.
        /// </summary>
        static readonly TimeSpan BtRadioCheckInterval = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// Runs only while the status is NoRadio: OnEnteringStatus starts it and OnLeavingStatus
        /// stops it on every transition.
        /// </summary>
        readonly ThreadSafeTimer btRadioCheckTimer;
        /// <summary>
        /// One listener per manager, so the same object can be added to and removed from the shared
        /// scanner singleton again and again.
        /// </summary>
        readonly IBleScannerListener bleScannerListener;

        /// <summary>
        /// Private; callers use From or FromDevice. The listener is created first because
        /// StartDeviceSearch and StopDeviceSearch hand it to the scanner. A null config throws, but
        /// only after SetCurrentDevice has already stored the device.
        /// </summary>
        ReliableBleConnectionManager(BleDevice device, BleConnectionConfig connectionConfig)
        {
            bleScannerListener = new BleScannerListener(this);
            SetCurrentDevice(device);
            this.config = connectionConfig ?? throw new ArgumentNullException(nameof(connectionConfig));

            // Created stopped, so radio polling begins only when the status enters NoRadio.
            btRadioCheckTimer = ThreadSafeTimer.CreateStopped(OnBluetoothRadioCheck);
            btRadioCheckTimer.Interval = BtRadioCheckInterval;
        }

        /// <summary>
        /// Starts with no device, so a later Start searches unless the config connects by MAC
        /// address.
        /// </summary>
        public static ReliableBleConnectionManager From(BleConnectionConfig config) => 
            new ReliableBleConnectionManager(null, config);
        
        /// <summary>
        /// With a device already stored, Start goes straight to Connecting when a radio is present
        /// and skips the search.
        /// </summary>
        public static ReliableBleConnectionManager FromDevice(BleDevice initialDevice, BleConnectionConfig config)
        {
            if (initialDevice == null) throw new ArgumentNullException(nameof(initialDevice));
            return new ReliableBleConnectionManager(initialDevice, config);
        }

        readonly BleConnectionConfig config;
        /// <summary>
        /// 0 while alive and 1 once Dispose has run; accessed only through Interlocked.
        /// </summary>
        int _isDisposed = 0;

        /// <summary>
        /// CompareExchange with equal values serves as an atomic read that never changes the field.
        /// </summary>
        public bool IsDisposed =>
            Interlocked.CompareExchange(ref _isDisposed, 0, 0) != 0;

        void ThrowIfDisposed()
        {
            if (IsDisposed) throw new ObjectDisposedException(null);
        }

        /// <summary>
        /// The Exchange makes teardown run once, because a second or concurrent call sees 1 and
        /// returns. Handlers are cleared before the status is reset, so no StoppedButReady event
        /// comes from disposal. After this, Status throws.
        /// </summary>
        public void Dispose()
        {
            bool isAlreadyDisposed = Interlocked.Exchange(ref _isDisposed, 1) != 0;

            if (isAlreadyDisposed) { return; }

            StopAllWork();

            btRadioCheckTimer.Dispose();
            ClearMemberEvents();
            Interlocked.Exchange(ref _currentStatus, (int)BtManagerStatus.StoppedButReady); // no event trigger!!!
        }

        /// <summary>
        /// Holds a BtManagerStatus as an int so Interlocked can swap it. Only ChangeStatusTo
        /// changes it, apart from the silent reset in Dispose.
        /// </summary>
        int _currentStatus = (int)BtManagerStatus.StoppedButReady;

        /// <summary>
        /// Throws ObjectDisposedException after Dispose, which also makes IsReachable throw.
        /// </summary>
        public BtManagerStatus Status
        {
            get
            {
                ThrowIfDisposed();
                return (BtManagerStatus)Interlocked.CompareExchange(ref _currentStatus, 0, 0);
            }
        }

        public bool IsReachable => 
            Status == BtManagerStatus.Connected;

        /// <summary>
        /// Returns true only when the hooks and the event ran. With expectedOldStatus the swap is a
        /// compare-and-set: if another thread has already moved the status on, nothing changes and
        /// false comes back, so stale async callbacks drop out. Without it the new value is written
        /// unconditionally. Caller info is passed on so the debug log names the site that asked for
        /// the change.
        /// </summary>
        bool ChangeStatusTo(BtManagerStatus newStatus, BtManagerStatus? expectedOldStatus = null, bool force = false, [CallerFilePath]string file = "", [CallerMemberName]string member = "", [CallerLineNumber]int line = 0)
        {
            if (IsDisposed) { return false; }

            BtManagerStatus oldStatus;

            if (!expectedOldStatus.HasValue) 
                oldStatus = (BtManagerStatus)Interlocked.Exchange(ref _currentStatus, (int)newStatus);
            else
            {
                oldStatus = (BtManagerStatus)Interlocked.CompareExchange(ref _currentStatus, (int)newStatus, (int)expectedOldStatus.Value);
                if (oldStatus != expectedOldStatus) { return false; }
            }

            // Writing the same status is a no-op unless force is set. Force reruns both hooks; for
            // example, Connecting to Connecting after a failed attempt calls ConnectToDevice
            // again.
            if (oldStatus != newStatus || force)
            {
                RaiseDebugLog($"{oldStatus} --> {newStatus}", file: file, member: member, line: line);
                // Leaving runs before entering, so the old state's work stops before the new
                // state's work starts.
                OnLeavingStatus(oldStatus, newStatus);
                OnEnteringStatus(newStatus);
                RaiseStatusChanged(newStatus);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Moving to Connecting or Connected keeps the device, and any other target drops it.
        /// Search and radio polling stop on every transition; the entering hook restarts whichever
        /// one the new state needs.
        /// </summary>
        private void OnLeavingStatus(BtManagerStatus oldStatus, BtManagerStatus newStatus)
        {
            if (newStatus != BtManagerStatus.Connecting &&
                newStatus != BtManagerStatus.Connected)
            {
                StopUsingConnection();
                DisconnectFromDevice();
            }

            StopDeviceSearch();
            StopBtRadioCheck();
        }

        /// <summary>
        /// Maps each state to the work it owns. An unlisted enum value throws after the status
        /// field has already been written.
        /// </summary>
        private void OnEnteringStatus(BtManagerStatus newStatus)
        {
            if (newStatus == BtManagerStatus.StoppedButReady)
            {
                // all has been already done
            }
            else if (newStatus == BtManagerStatus.NoRadio)
            {
                StartBtRadioCheck();
            }
            else if (newStatus == BtManagerStatus.SearchingForDevice)
            {
                StartDeviceSearch();
            }
            else if (newStatus == BtManagerStatus.Connecting)
            {
                ConnectToDevice();
            }
            else if (newStatus == BtManagerStatus.Connected)
            {
                StartUsingConnection();
            }
            else
            {
                throw new ArgumentException($"Unknown status: {newStatus}!");
            }
        }

        /// <summary>
        /// The same teardown as leaving for a non-connected state; used by Stop and Dispose.
        /// </summary>
        void StopAllWork()
        {
            StopUsingConnection();
            DisconnectFromDevice();
            StopDeviceSearch();
            StopBtRadioCheck();
        }

        /// <summary>
        /// Acts only from StoppedButReady: because of the compare-and-set, a second Start, or a
        /// Start while running, does nothing. startStopLock keeps Start and Stop from interleaving,
        /// but async callbacks can still change the status at the same time.
        /// </summary>
        public void Start()
        {
            lock (startStopLock)
            {
                ThrowIfDisposed();
                BtManagerStatus newStatus = GetReconnectInitialStatus();
                ChangeStatusTo(newStatus, expectedOldStatus: BtManagerStatus.StoppedButReady);
            }
        }

        /// <summary>
        /// Writes StoppedButReady unconditionally. If the manager was already stopped nothing runs;
        /// otherwise the leaving hook and then StopAllWork tear everything down.
        /// </summary>
        public void Stop()
        {
            lock (startStopLock)
            {
                ThrowIfDisposed();
                if (ChangeStatusTo(BtManagerStatus.StoppedButReady))
                {
                    StopAllWork();
                }
            }
        }

        /// <summary>
        /// Used from callbacks where an exception has no caller to reach; a manager that is already
        /// disposed is ignored.
        /// </summary>
        void TryStop()
        {
            try { Stop(); }
            catch (ObjectDisposedException) { }
            catch (Exception ex) { RaiseErrorLog("Failed to stop BLE connection manager!", ex); }
        }

        /// <summary>
        /// Restart is called with immediately set, asking the timer for a check without waiting a
        /// full interval.
        /// </summary>
        void StartBtRadioCheck()
        {
            if (IsDisposed) { return; }
            btRadioCheckTimer.Restart(immediately: true);
        }

        void StopBtRadioCheck()
        {
            if (IsDisposed) { return; }
            btRadioCheckTimer.Stop();
        }

        /// <summary>
        /// Timer tick that does nothing unless the status is still NoRadio. Once a radio appears it
        /// moves to Connecting for MAC-address connect and to SearchingForDevice otherwise. The
        /// compare-and-set lets a Stop made in between win.
        /// </summary>
        void OnBluetoothRadioCheck()
        {
            try
            {
                if (IsDisposed) { return; }
                if (Status != BtManagerStatus.NoRadio) { return; }

                if (BluetoothRadio.HasDefaultRadio())
                {
                    RaiseDebugLog("Bluetooth radio found!");
                    BtManagerStatus newStatus = config.DeviceConnectOption == BleConnectionConfig.ConnectOption.Connect_By_MacAddress ?
                        BtManagerStatus.Connecting :
                        BtManagerStatus.SearchingForDevice;

                    ChangeStatusTo(newStatus, expectedOldStatus: BtManagerStatus.NoRadio);
                }
            }
            catch (Exception ex) { RaiseErrorLog("Periodic Bt. radio check failed!", ex); }
        }

        /// <summary>
        /// Decides where to start or restart. The checks run in order: no radio, or a radio query
        /// that throws, gives NoRadio; MAC-address connect gives Connecting; then a stored device
        /// gives Connecting and no device gives SearchingForDevice. Reconnect paths pass
        /// checkDevice false, so without MAC connect they always search again. Any other failure is
        /// logged and yields NoRadio, which starts the radio poll.
        /// </summary>
        BtManagerStatus GetReconnectInitialStatus(bool checkDevice = true)
        {
            try
            {
                bool hasRadio;
                try
                {
                    hasRadio = BluetoothRadio.HasDefaultRadio();
                }
                catch
                {
                    return BtManagerStatus.NoRadio;
                }

                bool hasDevice = checkDevice ? CurrentDevice != null : false;
                bool connectImmediately = config.DeviceConnectOption == BleConnectionConfig.ConnectOption.Connect_By_MacAddress;

                if (!hasRadio) { return BtManagerStatus.NoRadio; }
                if (connectImmediately) { return BtManagerStatus.Connecting; }

                if (hasDevice) { return BtManagerStatus.Connecting; }
                else { return BtManagerStatus.SearchingForDevice; }
            }
            catch (Exception ex) { RaiseErrorLog("Failed to determine Bt. radio status!", ex); return BtManagerStatus.NoRadio; }
        }

        // Because of inherently asynchronous BLE device discovery (in both success and failure cases (OnDeviceFail)) we cannot expect a 
        // synchronous results of Start() that follow it like: lastManager.Start(); if(lastManager.Status == BtManagerStatus.SearchingForDevice) { ... }
        // The following statement therefore cannot be expected to throw an exception: lastManager.StartSearchingForDevice(); if(lastManager.Status == BtManagerStatus.Connecting) { }
        // That's why status changes are sent with events.
        void StartDeviceSearch()
        {
            // Drops any current device first, so the compare-and-set on an empty slot in
            // OnDeviceAdded can accept the next device the scanner reports.
            try
            {
                StopUsingConnection();
                BleScannerSingleton.Instance.AddListener(bleScannerListener);
            }
            catch (Exception ex)
            {
                // On failure the listener is removed and a retry is scheduled about a second later
                // as a task continuation.
                RaiseErrorLog("Failed to start device search!", ex);
                StopDeviceSearch();
                Task.Delay(TimeSpan.FromSeconds(1)).ContinueWith(t => AfterSearchStartFailed());
            }
        }

        /// <summary>
        /// Retries only if the status is still SearchingForDevice. With force, a recomputed
        /// SearchingForDevice reruns StartDeviceSearch; a missing radio leads to NoRadio instead.
        /// </summary>
        void AfterSearchStartFailed()
        {
            try
            {
                if (IsDisposed) { return; }
                if (Status != BtManagerStatus.SearchingForDevice) { return; }

                BtManagerStatus newStatus = GetReconnectInitialStatus();
                ChangeStatusTo(newStatus, force: true);
            }
            catch (Exception ex) { RaiseErrorLog("AfterSearchStartFailed failed!", ex); }
        }

        void StopDeviceSearch()
        {
            try
            {
                BleScannerSingleton.Instance.RemoveListener(bleScannerListener);
            }
            catch (Exception ex)
            {
                RaiseErrorLog("Failed to stop device search!", ex);
            }
        }

        /// <summary>
        /// Scanner callback that acts only during SearchingForDevice. The first device to win the
        /// compare-and-set on the empty slot becomes current, and later reports are logged and
        /// ignored. The switch to Connecting then removes the listener and starts ConnectToDevice.
        /// </summary>
        void OnDeviceAdded(BleDevice device)
        {
            try
            {
                if (IsDisposed) { RaiseDebugLog("early return (IsDisposed): " + device.DeviceName + " (" + device.BluetoothAddressString + ")"); return; }

                var currStatus = Status;
                if (currStatus != BtManagerStatus.SearchingForDevice) { RaiseDebugLog($"early return (Status=={currStatus}): " + device.DeviceName + " (" + device.BluetoothAddressString + ")"); return; }

                if (SetCurrentDevice_IfCurrentlyNull(device))
                {
                    RaiseDebugLog("Device found: " + device.DeviceName + " (" + device.BluetoothAddressString + ")");
                    ChangeStatusTo(BtManagerStatus.Connecting);
                }
                else RaiseDebugLog("device ignored: " + device.DeviceName + " (" + device.BluetoothAddressString + ")");
            }
            catch (Exception ex) { RaiseErrorLog("Failed to handle IBleScannerListener.OnDeviceAdded!", ex); }
        }

        /// <summary>
        /// The device in use. It is replaced through SetCurrentDevice, which disposes the previous
        /// one, or claimed through SetCurrentDevice_IfCurrentlyNull.
        /// </summary>
        BleDevice _currentDevice = null;

        BleDevice CurrentDevice =>
            Interlocked.CompareExchange(ref _currentDevice, null, null);

        /// <summary>
        /// The manager takes ownership and disposes whatever device it replaces. Passing null
        /// disposes the current device and leaves the slot empty.
        /// </summary>
        void SetCurrentDevice(BleDevice newDevice)
        {
            try
            {
                var oldDevice = Interlocked.Exchange(ref _currentDevice, newDevice);
                oldDevice?.Dispose();
            }
            catch (Exception ex) { RaiseErrorLog("Failed to dispose of ble device!", ex); }
        }

        /// <summary>
        /// True when the slot was empty and now holds newDevice; nothing is disposed because there
        /// was no previous device.
        /// </summary>
        bool SetCurrentDevice_IfCurrentlyNull(BleDevice newDevice) =>
            Interlocked.CompareExchange(ref _currentDevice, newDevice, null) is null;

        /// <summary>
        /// Cancelled when no notification arrives within config.NoDataTimeout; the cancellation
        /// runs OnNoDataTimeout through a token registration.
        /// </summary>
        CancellationTokenSource _noDataTimeout = null;

        CancellationTokenSource CurrentNoDataTimeout =>
            Interlocked.CompareExchange(ref _noDataTimeout, null, null);

        void SetNoDataTimeout(CancellationTokenSource newCts)
        {
            try
            {
                var oldCts = Interlocked.Exchange(ref _noDataTimeout, newCts);
                oldCts?.Dispose();
            }
            catch (Exception ex) { RaiseErrorLog("Failed to dispose of no data timeout!", ex); }
        }

        /// <summary>
        /// Each call moves the cancellation deadline a full NoDataTimeout into the future, so the
        /// token fires only after that much silence. A zero timeout turns this off, and a source
        /// disposed by a concurrent swap is ignored.
        /// </summary>
        void ResetNoDataTimeout()
        {
            if (config.NoDataTimeout != TimeSpan.Zero)
            {
                try { CurrentNoDataTimeout?.CancelAfter(config.NoDataTimeout); }
                catch (ObjectDisposedException) {}
            }
        }

        readonly object startStopLock = new object();

        /// <summary>
        /// async void, started by entering Connecting, so results come back only as status changes
        /// and log events. Exceptions are caught here because none could reach a caller.
        /// </summary>
        async void ConnectToDevice()
        {
            // The counter guards against overlapping attempts. A call that finds another attempt
            // running (count 2 or more) returns at once, and the finally restores the count. The
            // retry at the end runs after that decrement, so a forced re-entry into Connecting
            // sees count 1 and proceeds.
            int currentConnectToDeviceCount = Interlocked.Increment(ref this.currentConnectToDeviceCount);

            BleDevice device = null;

            try
            {
                // This return also skips the reconnect step below and leaves the running attempt
                // in charge.
                if (currentConnectToDeviceCount >= 2)
                {
                    return;
                }

                // The do/while(false) gives a single exit: every break falls through to the
                // reconnect step after the try; only a completed subscription, and an address that
                // no retry can parse, return before it.
                do
                {
                    device = CurrentDevice;
                    bool alwaysConLocal = config.DeviceConnectOption == BleConnectionConfig.ConnectOption.Connect_By_MacAddress;

                    // Without MAC connect and without a device there is nothing to connect to;
                    // break leads to the reconnect step, which then searches.
                    if (device == null && !alwaysConLocal) { break; }

                    if(alwaysConLocal)
                    {
                        // MAC mode builds a fresh device on every attempt, so the previous device
                        // is released and disposed first.
                        StopUsingConnection();

                        ulong? btLong = BluetoothAddress.ToUInt64(config.DeviceAddress);
                        if (!btLong.HasValue) { RaiseErrorLog($"Unable to parse bluetooth address! ({config.DeviceAddress})"); return; }

                        // The new device is stored at once, so a later transition or Stop disposes
                        // it even if a following step fails.
                        SetCurrentDevice(device = await BleDevice.ConnectAsync(btLong.Value));
                    }
                    else
                    {
                        await device.ConnectAsync();
                    }

                    if (config.GetAllServices)
                        await device.GetAllServicesAsync();
                    else 
                        await device.GetSingleServiceOnlyAsync(config.NotifyCharacteristicService);

                    // Discovery fills device.Services; only the service with the configured UUID
                    // is used, and its absence counts as a failed attempt.
                    IBleService service = device.Services.FirstOrDefault(srv => srv.Uuid == config.NotifyCharacteristicService);
                    if (service == null) { RaiseErrorLog("Service not found!"); break; }

                    var timeout = TimeSpan.FromSeconds(5);
                    // Waits up to five seconds for the link; a device that is still disconnected
                    // ends this attempt.
                    device.WaitUntilConnected(timeout, out bool connectedAfterTimeout);
                    if (!connectedAfterTimeout) { RaiseErrorLog($"Could not connect to device after {timeout.TotalSeconds} sec!"); break; }

                    if (config.GetAllCharacteristics)
                        await service.GetAllCharacteristicsAsync();
                    else
                        await service.GetSingleCharacteristicOnlyAsync(config.NotifyCharacteristic);

                    IBleCharacteristic charact = service.Characteristics.FirstOrDefault(chr => chr.Uuid == config.NotifyCharacteristic);
                    if (charact == null) { RaiseErrorLog("Characteristic not found!"); break; }

                    // Optional async hook that receives the connected device just before
                    // notifications are switched on.
                    if (config.BeforeSubscribingToNotifications != null)
                        await config.BeforeSubscribingToNotifications(device);

                    await charact.SubscribeToNotifyAsync();
                    // The handler is attached only after the subscription succeeds. Each
                    // notification restarts the no-data deadline and is passed on through Notify.
                    charact.Notify += OnCharacteristicNotify;

                    if (config.NoDataTimeout != TimeSpan.Zero)
                    {
                        // A new source for each connection: SetNoDataTimeout disposes the previous
                        // source and ResetNoDataTimeout arms the first deadline.
                        CancellationTokenSource cts = new CancellationTokenSource();
                        cts.Token.Register(OnNoDataTimeout);
                        SetNoDataTimeout(cts);
                        ResetNoDataTimeout();
                    }

                    // Succeeds only if nothing changed the status during the awaits; entering
                    // Connected then hooks PropertyChanged to watch for a lost link. Otherwise,
                    // for example after Stop, the freshly connected device is disposed.
                    if (ChangeStatusTo(BtManagerStatus.Connected, expectedOldStatus: BtManagerStatus.Connecting))
                    {
                        RaiseDebugLog("Finished connecting to: " + device.DeviceName + " (" + device.BluetoothAddressString + ")");
                    }
                    else
                    {
                        RaiseDebugLog($"Discarding finished connection to {device.DeviceName} ({device.BluetoothAddressString}), because the current status is not {BtManagerStatus.Connecting} but {Status}.");
                        device?.Dispose();
                    }

                    return;
                } while (false);
            }
            catch(Exception ex)
            {
                // Errors reported as disposed-object errors on a disposed device are logged with a
                // short message and without the exception; all other errors are logged with it.
                bool isDisposedEx = BluetoothSettings.IsDisposedException(ex);
                bool isDeviceDisposed = isDisposedEx && device!.IsDisposed;

                if (isDeviceDisposed)
                    RaiseErrorLog("Failed to connect to device! (device disposed during connection)");
                else
                    RaiseErrorLog("Failed to connect to device!", ex);
            }
            finally
            {
                Interlocked.Decrement(ref this.currentConnectToDeviceCount);
            }

            try
            {
                // Runs after any failed attempt and does nothing if the manager is stopped.
                // Otherwise it recomputes the next state, ignoring the stored device, and forces
                // it. In MAC mode this retries Connecting at once; in scan mode it leaves
                // Connecting, drops the device and searches again. If even that fails, the manager
                // stops.
                if (Status == BtManagerStatus.StoppedButReady) { return; }
                BtManagerStatus newStatus = GetReconnectInitialStatus(false);
                ChangeStatusTo(newStatus, force: true);
            }
            catch (Exception ex) { RaiseErrorLog("Failed to begin searching for the device! (ConnectToDevice)", ex); TryStop(); }
        }

        /// <summary>
        /// Number of ConnectToDevice calls in progress, changed only through Interlocked.
        /// </summary>
        int currentConnectToDeviceCount = 0;

        /// <summary>
        /// Disposes the no-data source and the current device. It then forces a full collection and
        /// waits for pending finalizers, so every caller blocks until these finish.
        /// </summary>
        private void DisconnectFromDevice()
        {
            SetNoDataTimeout(null);
            SetCurrentDevice(null);

            GC.Collect();
            GC.WaitForFullGCComplete();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Runs on entering Connected. A null device means it was dropped in between, so the status
        /// is recomputed to search or reconnect; otherwise the device's PropertyChanged is watched
        /// for disconnects.
        /// </summary>
        private void StartUsingConnection()
        {
            var device = CurrentDevice;
            if(device == null)
            {
                // the current device is dead (does not exist having been removed due to connection loss) -> search again, to reconnect to a newly found device
                try
                {
                    var newStatus = GetReconnectInitialStatus(false);
                    ChangeStatusTo(newStatus);
                }
                catch (Exception ex) { RaiseErrorLog("Failed to begin searching for the device! (StartUsingConnection)", ex); TryStop(); }
            }
            else
            {
                device.PropertyChanged += CurrentDevice_PropertyChanged;
            }
        }

        /// <summary>
        /// Detaches the disconnect handler from the device before DisconnectFromDevice disposes
        /// that device.
        /// </summary>
        private void StopUsingConnection()
        {
            try
            {
                var device = CurrentDevice;
                if (device != null) device.PropertyChanged -= CurrentDevice_PropertyChanged;
            }
            catch (Exception ex) { RaiseErrorLog("Failed to stop notify timeout timer!", ex); }

            DisconnectFromDevice();
        }

        /// <summary>
        /// Reacts only in Connected and only to IsConnected turning false. The device is then
        /// dropped and the status recomputed, which without MAC connect means searching again.
        /// </summary>
        private void CurrentDevice_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                if (IsDisposed) { return; }
                if (Status != BtManagerStatus.Connected) { return; }

                // Typical disconnect procedure:
                if (string.Equals(e.PropertyName, nameof(BleDevice.IsConnected), StringComparison.Ordinal))
                {
                    if(CurrentDevice?.IsConnected == false)
                    {
                        RaiseErrorLog("Connection lost!");
                        StopUsingConnection();

                        var newStatus = GetReconnectInitialStatus(false);
                        ChangeStatusTo(newStatus);
                    }
                }
            }
            catch (Exception ex) { RaiseErrorLog("Failed to handle BleDevice.PropertyChanged!", ex); TryStop(); }
        }

        /// <summary>
        /// Token callback after NoDataTimeout of silence; it does nothing outside Connected. The
        /// status is recomputed without force, so in MAC mode it moves to Connecting and a fresh
        /// connect starts.
        /// </summary>
        void OnNoDataTimeout()
        {
            try
            {
                if (IsDisposed) { return; }
                if (Status != BtManagerStatus.Connected) { return; }

                RaiseErrorLog("No data timeout!");
                var newStatus = GetReconnectInitialStatus(false);
                ChangeStatusTo(newStatus);
            }
            catch (Exception ex) { RaiseErrorLog("Failed to handle OnNoDataTimeout!", ex); TryStop(); }
        }

        /// <summary>
        /// Called for every notification from the subscribed characteristic.
        /// </summary>
        void OnCharacteristicNotify(IBleCharacteristic characteristic, DateTimeOffset timestamp, IBleValue value)
        {
            ResetNoDataTimeout();
            RaiseNotify(timestamp, value);
        }

        /// <summary>
        /// Adapter handed to the scanner singleton; it forwards callbacks to the owning manager.
        /// </summary>
        sealed class BleScannerListener : IBleScannerListener
        {
            readonly ReliableBleConnectionManager parent;

            internal BleScannerListener(ReliableBleConnectionManager _parent)
            {
                parent = _parent ?? throw new ArgumentNullException(nameof(_parent));
            }

            public void OnDeviceAdded(IBleDevice device)
            {
                // Casts to BleDevice, the type the manager stores and connects.
                parent.OnDeviceAdded((BleDevice)device);
            }

            public void OnDeviceRemoved(IBleDevice device)
            {
                // we are only interested in devices that we want to connect to
                // (also because each new scan has unknown but new object ids for the devices)
            }

            /// <summary>
            /// Only a radio loss matters, and only during SearchingForDevice; the compare-and-set
            /// leaves every other state alone. Entering NoRadio starts the poll that resumes work
            /// once the radio returns.
            /// </summary>
            public void OnBluetoothRadioChanged(bool hasRadio) 
            {
                if (hasRadio) { return; }

                parent.ChangeStatusTo(BtManagerStatus.NoRadio, expectedOldStatus: BtManagerStatus.SearchingForDevice);
            }
        }

        /// <summary>
        /// The log events carry the message, the exception, and the caller's file, member and line.
        /// </summary>
        public event Action<string, Exception, string, string, int> DebugLog;
        public event Action<string, Exception, string, string, int> ErrorLog;
        public event Action<BtManagerStatus> StatusChanged;
        public event Action<DateTimeOffset, IBleValue> Notify;

        /// <summary>
        /// Once the handlers are null, callbacks still running after Dispose reach no subscriber,
        /// because every raise uses a null-conditional invoke.
        /// </summary>
        void ClearMemberEvents()
        {
            DebugLog = null;
            ErrorLog = null;
            StatusChanged = null;
            Notify = null;
        }

        /// <summary>
        /// Static, so log handlers across all manager instances in the process are called one at a
        /// time.
        /// </summary>
        static readonly object logSync = new object();

        /// <summary>
        /// Skips calls that have neither a message nor an exception, and swallows handler
        /// exceptions so logging cannot break a transition.
        /// </summary>
        private void RaiseDebugLog(string message, Exception exception = null, [CallerFilePath]string file = "", [CallerMemberName]string member = "", [CallerLineNumber]int line = 0)
        {
            try
            {
                if (string.IsNullOrEmpty(message) && exception == null) { return; }
                lock (logSync)
                    DebugLog?.Invoke(message, exception, file, member, line);
            }
            catch { }
        }

        private void RaiseErrorLog(string message, Exception exception = null, [CallerFilePath]string file = "", [CallerMemberName]string member = "", [CallerLineNumber]int line = 0)
        {
            try
            {
                if (string.IsNullOrEmpty(message) && exception == null) { return; }
                lock (logSync)
                    ErrorLog?.Invoke(message, exception, file, member, line);
            }
            catch { }
        }

        /// <summary>
        /// Handler exceptions are swallowed so a subscriber cannot abort ChangeStatusTo after the
        /// hooks have run.
        /// </summary>
        void RaiseStatusChanged(BtManagerStatus newStatus)
        {
            try { StatusChanged?.Invoke(newStatus); }
            catch { }
        }

        /// <summary>
        /// Null values are dropped before they reach subscribers, and handler exceptions are
        /// swallowed.
        /// </summary>
        void RaiseNotify(DateTimeOffset timestamp, IBleValue value)
        {
            if (value is null) { return; }
            try { Notify?.Invoke(timestamp, value); }
            catch { }
        }
    }
}
