/*
 * Adapts a Bluetooth LE characteristic to the serial-port reader interfaces, so callers can open,
 * read and close it like a port. Open lazily builds a connection manager, either scanning for a
 * caliper by advertised name or connecting by address, and then starts it. Each notification from
 * the manager is appended to an in-memory stream under a lock. Read consumes bytes from that
 * stream's current position. Manager status changes are translated into serial port statuses and
 * raised through StatusChanged. Dispose releases the manager, discards the buffer, raises a final
 * Closed and drops all subscribers.
 */
using Zennorio.Bluetooth.Reflection;
using Zennorio.Core.SerialPort;
using Zennorio.FLog;
using System;
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace ImpedRender.Library.Model
{
   
    public class BleCaliperReader : IDisposable, ITextSerialPortReader, ISerialPortBase
    {



        private readonly string expectedBleAddress;
        private readonly string expectedBleName;

        /// <summary>
        /// Both connection configurations use this service and characteristic pair; only the way
        /// the device is found differs.
        /// </summary>
        static readonly Guid ServiceUuid = Guid.Parse("49535343-FE7D-4AE5-8FA9-9FAFD205E455");
        static readonly Guid CharacteristicUuid = Guid.Parse("49535343-1E4D-4BD9-BA61-23C647249616");


        /// <summary>
        /// Null until CreateConnectionManagerIfRequired runs and again after
        /// ReleaseConnectionManager; it is read and written only through Interlocked.
        /// </summary>
        private IReliableBleConnectionManager _bleConnectionManager;
        /// <summary>
        /// Filled in by CanTryConnectTo when a scanned advertisement is accepted; otherwise the
        /// getter falls back to the constructor's address and name.
        /// </summary>
        private SerialDeviceInfo _lastBleDeviceWeTriedConnectingTo;

        /// <summary>
        /// 0 while the object is live and 1 after Dispose; it is kept as an int so Interlocked can
        /// flip it once.
        /// </summary>
        private int _isDisposed;
        /// <summary>
        /// Notifications are appended at the end and Read consumes from Position, so Position marks
        /// how much has been consumed; the stream only shrinks when ReleaseConnectionManager
        /// truncates it.
        /// </summary>
        private readonly MemoryStream notifyStream = new MemoryStream();
        /// <summary>
        /// Scratch space for copying notification values, used only while holding the notifyStream
        /// lock.
        /// </summary>
        private readonly byte[] notifyBuffer = new byte[1024];


        public BleCaliperReader(string bleAddress, string bleName)
        {
            this.expectedBleAddress = bleAddress;
            this.expectedBleName = bleName;
        }




        internal static bool IsSupported { get; }

        static void ThrowIfBleNotSupported()
        {
            if (!IsSupported) throw new InvalidOperationException("BLE is not supported!");
        }

        static readonly Regex BleDeviceNameRegex = new Regex("Caliper_[0-9a-fA-F]+", RegexOptions.IgnoreCase);

        static BleCaliperReader()
        {
            try
            {
                string reason;
                // If this check throws, the catch below sets IsSupported to false and logs the
                // error, so a failed check does not leave the type unusable.
                IsSupported = RuntimeAssemblyLoader.IsSupportedOS(out reason);
                if(IsSupported)
                    FLog.Debug($"BLE is supported. ({reason})");
                else
                    FLog.Warn($"BLE is NOT supported. ({reason})");

                if (IsSupported)
                {
                    BluetoothSettings.DebugLog += (msg, ex, file, member, line) => FLog.Debug($"[BLE] {msg}", ex, file, member, line);
                    BluetoothSettings.UnhandledException += (ex, file, member, line) => FLog.Error("[BLE] Unhandled exception!", ex, file, member, line);
                }
            }
            catch (Exception ex)
            {
                IsSupported = false;
                FLog.Error("Failed to determine if BLE is supported!", ex);
            }
        }

        internal IReliableBleConnectionManager BleConnectionManager
        {
            get
            {
                ThrowIfDisposed();
                // CompareExchange with null for both arguments never changes the field; it only
                // performs an atomic read of the current manager.
                return Interlocked.CompareExchange(ref _bleConnectionManager, null, null);
            }
        }

        /// <summary>
        /// No manager counts as StoppedButReady, but the getter above throws after Dispose, so this
        /// property throws too.
        /// </summary>
        internal BtManagerStatus BleStatus => BleConnectionManager?.Status ?? BtManagerStatus.StoppedButReady;

        private void ReleaseConnectionManager()
        {
            // Exchange takes the manager and nulls the field in one step, so only one caller
            // disposes a given manager; the buffered bytes are then discarded so a later
            // connection starts empty.
            Interlocked.Exchange(ref _bleConnectionManager, null)?.Dispose();

            lock(notifyStream)
                notifyStream.SetLength(0);
        }

        private void CreateConnectionManagerIfRequired()
        {
            ThrowIfBleNotSupported();
            if(BleConnectionManager != null) 
                return;

            BleConnectionConfig bleConnectionConfig;
            if(string.IsNullOrEmpty(expectedBleAddress))
            {
                // We did not come from a specific device. This means we are connecting to the default device which
                // means we need to guess that the device has the correct onboard program and makes exactly the
                // information we expect to be there.

                bleConnectionConfig = new BleConnectionConfig(
                    bleDeviceId: null,
                    connectOption: BleConnectionConfig.ConnectOption.Scan,
                    serviceId: ServiceUuid,
                    characteristicId: CharacteristicUuid
                );

                // In scan mode, advertisements are accepted or rejected by CanTryConnectTo, which
                // also records the accepted device.
                BluetoothSettings.IsWhitelistedAdvertisement = CanTryConnectTo;
            }
            else
            {
                // Connect directly
                bleConnectionConfig = new BleConnectionConfig(
                   bleDeviceId: expectedBleAddress,
                   connectOption: BleConnectionConfig.ConnectOption.Connect_By_MacAddress,
                   serviceId: ServiceUuid,
                   characteristicId: CharacteristicUuid
                );
            }

            var conMgr = RuntimeAssemblyLoader.CreateBleConnectionManager(bleConnectionConfig);

            conMgr.DebugLog += (msg, ex, file, member, line) => FLog.Debug($"[BLE CONN MGR]{msg}", ex, file, member, line);
            conMgr.ErrorLog += (msg, ex, file, member, line) => FLog.Debug($"[BLE CONN MGR]{msg}", ex, file, member, line);
            // Handlers are attached before the manager is stored, and Open calls Start only
            // afterwards.
            conMgr.Notify += OnBleConnection_Notify;
            conMgr.StatusChanged += OnConnectionManager_StatusChanged;

            Interlocked.Exchange(ref _bleConnectionManager, conMgr);
        }

        private void OnConnectionManager_StatusChanged(BtManagerStatus newBleStatus)
        {
            SerialPortStatus newStatus;

            // NoRadio is reported as Opening like the search and connect states; any status not
            // listed here becomes SerialError.
            switch(newBleStatus)
            {
                case BtManagerStatus.StoppedButReady: newStatus = SerialPortStatus.Closed; break;
                case BtManagerStatus.NoRadio: newStatus = SerialPortStatus.Opening; break;
                case BtManagerStatus.SearchingForDevice: newStatus = SerialPortStatus.Opening; break;
                case BtManagerStatus.Connecting: newStatus = SerialPortStatus.Opening; break;
                case BtManagerStatus.Connected: newStatus = SerialPortStatus.Open; break;
                default: newStatus = SerialPortStatus.SerialError; break;
            }

            RaiseStatusChanged(newStatus);
        }



        internal SerialDeviceInfo LastBleDeviceWeTriedConnectingTo
        {
            get
            {
                // With no expected address and no accepted scan result yet, this returns null.
                SerialDeviceInfo defaultValue = string.IsNullOrEmpty(expectedBleAddress) ?
                    null : new SerialDeviceInfo(true, null, expectedBleAddress, expectedBleName);

                return Interlocked.CompareExchange(ref _lastBleDeviceWeTriedConnectingTo, null, null) ?? defaultValue;
            }
            set => Interlocked.Exchange(ref _lastBleDeviceWeTriedConnectingTo, value);
        }

        private bool CanTryConnectTo(string address, string name)
        {
            // Only names matching Caliper_ followed by hex digits are accepted, ignoring case.
            if(!IsValidBleCaliperName(name))
                return false;
             
            // save meta info about device WE (not delegate) ARE connecting to.
            this.LastBleDeviceWeTriedConnectingTo = new SerialDeviceInfo(true, null, address, name);
            return true;
        }

        private void OnBleConnection_Notify(DateTimeOffset timestamp, IBleValue value)
        {
            if(IsDisposed) return; 
            if(value == null || value.Length == 0) return;

            lock(notifyStream)
            {
                // The read position is saved and restored so that appending does not skip unread
                // data. Example: Position 4 and Length 10, then a 20-byte value gives Length 30
                // with Position still 4, so 26 bytes are readable.
                long savedPosition = notifyStream.Position;
                notifyStream.Seek(0, SeekOrigin.End);

                int valueOffset = 0;
                while(valueOffset < value.Length)
                {
                    // A value longer than the 1024-byte buffer is copied in chunks; a copy of zero
                    // bytes ends the loop.
                    int bytesCopied = value.CopyTo(notifyBuffer, 0, notifyBuffer.Length, valueOffset);
                    if(bytesCopied == 0) break;
                    notifyStream.Write(notifyBuffer, 0, bytesCopied);
                    valueOffset += bytesCopied;
                }

                notifyStream.Position = savedPosition;
            }
        }

        public bool IsDisposed => Interlocked.CompareExchange(ref _isDisposed, 0, 0) != 0;

        private void ThrowIfDisposed()
        {
            if(IsDisposed)
                throw new ObjectDisposedException(null);
        }

        public void Dispose()
        {
            // Only the first call sees 0 here; every later call returns immediately.
            if(Interlocked.Exchange(ref _isDisposed, 1) != 0) 
                return;

            ReleaseConnectionManager();
            lock(notifyStream) notifyStream.Dispose();

            // indicate to subscribers that we are now closed (StatusChanged event)
            RaiseStatusChanged(SerialPortStatus.Closed);

            // Subscribers receive the final Closed event raised just above and are then dropped.
            StatusChanged = null;
        }

        public void Open()
        {
            ThrowIfDisposed();
            ThrowIfBleNotSupported();

            CreateConnectionManagerIfRequired();
            // Start is called on every Open, including when a manager already existed.
            BleConnectionManager.Start();
        }

        public void Close()
        {
            ThrowIfDisposed();
            ThrowIfBleNotSupported();

            // With no manager, BleStatus is StoppedButReady, so Close does nothing.
            if(BleStatus != BtManagerStatus.StoppedButReady)
                BleConnectionManager.Stop();
        }

        public int BytesToRead => (int)(notifyStream.Length - notifyStream.Position);


        public int Read(byte[] buffer, int offset, int count)
        {
            ThrowIfDisposed();
            ThrowIfBleNotSupported();

            // While stopped, this returns 0 even if buffered bytes remain.
            if(BleStatus == BtManagerStatus.StoppedButReady)
                return 0;

            lock(notifyStream)
                return notifyStream.Read(buffer, offset, count);
        }


        public static bool IsValidBleCaliperName(string str)
        {
            if(string.IsNullOrEmpty(str)) return false;
            // The pattern is not anchored, so a name that contains it anywhere matches; for
            // example, "my_caliper_1A" is accepted.
            return BleDeviceNameRegex.IsMatch(str);
        }


        #region Explicit serial port interface members

        bool ISerialPortBase.IsOpen => BleStatus != BtManagerStatus.StoppedButReady;
        /// <summary>
        /// Reports the device's BLE name only while open; otherwise the port name is null.
        /// </summary>
        string ISerialPortBase.PortName => ((ISerialPortBase)this).IsOpen ? LastBleDeviceWeTriedConnectingTo?.BleName : null;
        /// <summary>
        /// The serial parameters do not apply to BLE and are ignored.
        /// </summary>
        void ISerialPortBase.Open(SerialPortParameters parameters) => Open();
        int ITextSerialPortReader.Read(char[] buffer, int startIndex, int count)
        {
            // The rented array may be longer than count, but only count bytes are requested from
            // Read.
            byte[] readBuffer = ArrayPool<byte>.Shared.Rent(count);
            try
            {
                int bytesRead = Read(readBuffer, 0, count);
                if(bytesRead == 0)
                    return 0;

                for(int i = 0; i < bytesRead; i++)
                    buffer[startIndex + i] = (char)readBuffer[i];
                return bytesRead;
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(readBuffer);
            }
        }
        #endregion




        public event Action<SerialPortStatus> StatusChanged;


        private void RaiseStatusChanged(SerialPortStatus newStatus)
        {
            StatusChanged?.Invoke(newStatus);
        }
    }
}
