/*
 * Describes one connection target: either a serial port, known by its port name, or a BLE device,
 * known by its address and name. ListBuilder keeps the latest serial port list, the latest BLE
 * search snapshot and the previously selected BLE device behind one lock. The setters replace
 * these, and ToArray flattens them into display tuples in a fixed order: serial ports, then the
 * previous BLE device, then the other BLE devices. StartBleSearch runs a background search whose
 * change events filter each snapshot by name, store it through SetBleDevices and then call the
 * caller's update callback. The two comparers decide equality by port name or BLE address, with or
 * without the BLE name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Zennorio.Bluetooth.Reflection;
using Zennorio.FLog;
using Zennorio.Utils;

namespace ImpedRender.Library.Model
{
    public class SerialDeviceInfo
    {
        /// <summary>
        /// No check ties the optional fields to isBLE; the factories below fill only the fields
        /// that fit the kind.
        /// </summary>
        public SerialDeviceInfo(bool isBLE, string portName = null, string bleAddress = null, string bleName = null)
        {
            this.IsBLE = isBLE;
            this.PortName = portName;
            this.BleAddress = bleAddress;
            this.BleName = bleName;
        }

        public static SerialDeviceInfo From(SerialPortInfo portInfo)
        {
            return new SerialDeviceInfo(isBLE: false, portName: portInfo.PortName);
        }

        /// <summary>
        /// The null-conditional read makes a null device and a device with a null address both end
        /// in the same ArgumentNullException.
        /// </summary>
        public static SerialDeviceInfo From(IBleDevice bleDevice)
        {
            const bool isBLE = true;
            string bleAddress = bleDevice?.BluetoothAddressString;
            if (bleAddress == null) throw new ArgumentNullException(nameof(bleDevice));
            return new SerialDeviceInfo(isBLE, bleAddress: bleAddress, bleName: bleDevice.DeviceName);
        }

        /// <summary>
        /// The name comes from LastNameSeen and may be null; only the address is required.
        /// </summary>
        public static SerialDeviceInfo From(IBleSearchResultItem item)
        {
            const bool isBLE = true;
            string bleAddress = item?.BluetoothAddress;
            if (bleAddress == null) throw new ArgumentNullException(nameof(item));
            return new SerialDeviceInfo(isBLE, bleAddress: bleAddress, bleName: item.LastNameSeen);
        }

        public bool IsBLE { get; }
        public string PortName { get; }
        public string BleAddress { get; }
        public string BleName { get; }

        /// <summary>
        /// BLE entries are equal when their addresses match, ignoring case, and serial entries when
        /// their port names match; the other fields are ignored. GetHashCode throws, so this
        /// comparer works only for pairwise Equals and not for hashing collections or LINQ set
        /// operators.
        /// </summary>
        public class PortAndAddressComparer : IEqualityComparer<SerialDeviceInfo>
        {
            public bool Equals(SerialDeviceInfo s1, SerialDeviceInfo s2)
            {
                if (s1 == null) return (s2 == null);
                // With s1 set and s2 null, s2?.IsBLE is null, the comparison is true and the
                // result is false; past this line both entries are non-null and of the same kind.
                if (s1.IsBLE != s2?.IsBLE) return false;

                return (s1.IsBLE)
                    ? string.Equals(s1.BleAddress, s2.BleAddress, StringComparison.OrdinalIgnoreCase)
                    : string.Equals(s1.PortName, s2.PortName, StringComparison.OrdinalIgnoreCase);
            }

            public static readonly PortAndAddressComparer Default = new PortAndAddressComparer();
            public int GetHashCode(SerialDeviceInfo obj) => throw new NotSupportedException();
        }

        /// <summary>
        /// For BLE entries the name must match as well, ignoring case, so a renamed device at the
        /// same address is not equal; serial entries still compare by port name only.
        /// </summary>
        public class FullComparer : IEqualityComparer<SerialDeviceInfo>
        {
            public bool Equals(SerialDeviceInfo s1, SerialDeviceInfo s2)
            {
                if (s1 == null) return (s2 == null);
                if (s1.IsBLE != s2?.IsBLE) return false;

                return (s1.IsBLE)
                    ? string.Equals(s1.BleAddress, s2.BleAddress, StringComparison.OrdinalIgnoreCase) && string.Equals(s1.BleName, s2.BleName, StringComparison.OrdinalIgnoreCase)
                    : string.Equals(s1.PortName, s2.PortName, StringComparison.OrdinalIgnoreCase);
            }

            public static readonly FullComparer Default = new FullComparer();
            public int GetHashCode(SerialDeviceInfo obj) => throw new NotSupportedException();
        }

        public class ListBuilder
        {
            /// <summary>
            /// Guards every mutable field of the builder, so the setters, HasPortName and ToArray
            /// each see a consistent state.
            /// </summary>
            private readonly object syncLock = new object();

            private SerialPortInfo[] _serialPorts;
            private IBleSearchResultItem[] _bleDevices;

            /// <summary>
            /// The device chosen earlier is kept here so that it stays listed even when the current
            /// search does not report it.
            /// </summary>
            private string previousBleDeviceAddress;
            private string previousBleDeviceName;
            private IBleSearchResultItem prevBleDeviceSearchResult;

            private const string BlePrefix = "Bluetooth: ";

            /// <summary>
            /// When copy is set, a shallow clone is stored so that later writes to the caller's
            /// array do not change the stored list.
            /// </summary>
            private void SetSerialPorts(SerialPortInfo[] array, bool copy)
            {
                lock (syncLock)
                {
                    _serialPorts = (copy)
                        ? (SerialPortInfo[])array.Clone()
                        : array;
                }
            }

            public void SetSerialPorts(SerialPortInfo[] ports, BluetoothSerialPortInfo[] bluetoothPorts)
            {
                SerialPortInfo[] newValue;
                bool mustCopy;
                try
                {
                    newValue = SerialPortInfo.Merge(ports, bluetoothPorts);
                    // If Merge handed back the caller's own array, it is cloned; any other array
                    // is stored as it is.
                    mustCopy = (newValue == ports);       // optimization
                }
                catch (Exception ex)
                {
                    FLog.Warn("SerialPortInfo.Merge failed!", ex);
                    // On failure the plain ports are used and always copied, because nothing shows
                    // which array Merge may have returned.
                    newValue = ports;
                    mustCopy = true;     // just in case, may have completed evaluating before the exception occurred
                }

                SetSerialPorts(newValue, mustCopy);
            }

            public void SetSerialPorts_FromQuickSearch()
            {
                // An exception from FindQuick is not caught and leaves the stored list unchanged;
                // a Bluetooth lookup failure is only logged and passes null on to Merge.
                var ports = SerialPortInfo.FindQuick();

                BluetoothSerialPortInfo[] bluetoothPorts = null;
                try
                {
                    bluetoothPorts = BluetoothSerialPortInfo.FindPorts();
                }
                catch (Exception ex)
                {
                    FLog.Warn("BluetoothSerialPortInfo.FindPorts() failed.", ex);
                }

                SetSerialPorts(ports, bluetoothPorts);
            }

            private static string GetComboBoxItemString(SerialPortInfo spi) => spi.DisplayName;

            /// <summary>
            /// The match ignores case, and the answer is false until a port list has been set.
            /// </summary>
            public bool HasPortName(string portName)
            {
                lock (syncLock)
                {
                    if (_serialPorts != null)
                    {
                        for (int i = 0; i < _serialPorts.Length; i++)
                        {
                            if (string.Equals(portName, _serialPorts[i].PortName, StringComparison.OrdinalIgnoreCase))
                                return true;
                        }
                    }

                    return false;
                }
            }

            private static bool IsSameBleAddress(string s1, string s2) => string.Equals(s1, s2, StringComparison.OrdinalIgnoreCase);

            /// <summary>
            /// The snapshot array is stored without copying, then the previous device is filtered
            /// out of it under the same lock.
            /// </summary>
            public void SetBleDevices(IBleSearchResultItem[] array)
            {
                lock (syncLock)
                {
                    _bleDevices = array;
                    RemovePreviouslySelectedBleDeviceFromBleSearchResults_NotLocked();
                }
            }

            public void SetPreviouslySelectedBleDevice(string address, string name)
            {
                lock (syncLock)
                {
                    previousBleDeviceAddress = address;
                    previousBleDeviceName = name;
                    RemovePreviouslySelectedBleDeviceFromBleSearchResults_NotLocked();
                }
            }

            /// <summary>
            /// Keeps the previously selected device out of _bleDevices so ToArray lists it once, in
            /// its own slot. The last matching search result is remembered even after the device
            /// drops out of later snapshots, as long as the previously selected address stays the
            /// same. An empty result set is stored as null.
            /// </summary>
            private void RemovePreviouslySelectedBleDeviceFromBleSearchResults_NotLocked()
            {
                // Example: with previous address "AA" and a snapshot holding AA, that item is
                // remembered; a later snapshot without AA keeps the remembered item; once the
                // previous address changes to one missing from the snapshot, the result becomes
                // null.
                prevBleDeviceSearchResult = _bleDevices?.FirstOrDefault(ble => IsSameBleAddress(ble.BluetoothAddress, this.previousBleDeviceAddress))
                    ?? (IsSameBleAddress(this.prevBleDeviceSearchResult?.BluetoothAddress, this.previousBleDeviceAddress) ? this.prevBleDeviceSearchResult : null);

                // The filter builds a new array, so the array passed to SetBleDevices is not
                // modified.
                this._bleDevices = _bleDevices?.Where(ble => !IsSameBleAddress(ble.BluetoothAddress, this.previousBleDeviceAddress)).ToArray();
                if (_bleDevices?.Length == 0)
                {
                    _bleDevices = null;
                }
            }

            private bool HasPreviouslySelectedBleDevice_NotLocked()
            {
                // The address must be non-empty, and so must the stored name unless a search
                // result, which carries its own name, stands for the device; otherwise no
                // previous-device entry is shown.
                return (!string.IsNullOrEmpty(previousBleDeviceAddress)
                    && (!string.IsNullOrEmpty(previousBleDeviceName) || prevBleDeviceSearchResult != null));
            }

            /// <summary>
            /// Shows the last name seen, or the address when that name is empty, after the
            /// "Bluetooth: " prefix.
            /// </summary>
            private string GetComboBoxItemString(IBleSearchResultItem ble)
            {
                string name = (!string.IsNullOrEmpty(ble?.LastNameSeen))
                    ? ble?.LastNameSeen : ble?.BluetoothAddress;

                return (BlePrefix + name);
            }

            /// <summary>
            /// Only the name goes into the text, so an empty stored name produces the bare prefix.
            /// </summary>
            private static string GetComboBoxItemString(string bleAddress, string bleName)
            {
                return BlePrefix + bleName;
            }

            /// <summary>
            /// Builds a new array on every call: serial ports first, with Bluetooth Classic
            /// incoming ports dropped unless keepBtClassicIncoming is set, then at most one
            /// previous BLE entry, then the remaining search results. When nothing has been set,
            /// the result is empty.
            /// </summary>
            public (string DisplayName, string BluetoothName, SerialDeviceInfo SerialInfo)[] ToArray(bool keepBtClassicIncoming)
            {
                lock (syncLock)
                {
                    List<(string DisplayName, string BluetoothName, SerialDeviceInfo SerialInfo)> list = new List<(string DisplayName, string BluetoothName, SerialDeviceInfo SerialInfo)>();

                    if (_serialPorts?.Length > 0)
                    {
                        // 29.1.2023: filtering out Bluetooth Classic incoming ports (we use COM port instead for that)
                        list.AddRange(
                            _serialPorts
                                .Where(sp => keepBtClassicIncoming || !IsBTClassicIncoming(sp))
                                .Select(sp => (
                                GetComboBoxItemString(sp),
                                sp.BluetoothName,
                                SerialDeviceInfo.From(sp)
                                ))
                            );
                    }

                    if (HasPreviouslySelectedBleDevice_NotLocked())
                    {
                        // A live search result is preferred, so its fresher name is shown;
                        // otherwise an entry is built from the stored address and name.
                        if (prevBleDeviceSearchResult != null)
                        {
                            // "Bluetooth: ..."
                            list.Add(
                                (GetComboBoxItemString(
                                    prevBleDeviceSearchResult),
                                    prevBleDeviceSearchResult.LastNameSeen,
                                    SerialDeviceInfo.From(prevBleDeviceSearchResult))
                                );
                        }
                        else
                        {
                            // All listed devices are non-paired:
                            // "Bluetooth: ..." (just like any of the rest of the paired BLE devices)
                            list.Add(
                                (GetComboBoxItemString(
                                    previousBleDeviceAddress, previousBleDeviceName),
                                    previousBleDeviceName, new SerialDeviceInfo(isBLE: true, bleAddress: previousBleDeviceAddress, bleName: previousBleDeviceName))
                                );
                        }
                    }

                    if (_bleDevices?.Length > 0)
                    {
                        list.AddRange(
                            _bleDevices.Select(ble => (
                                GetComboBoxItemString(ble),
                                ble.LastNameSeen,
                                SerialDeviceInfo.From(ble)
                                ))
                            );
                    }

                    return list.ToArray();
                }
            }

            /// <summary>
            /// Only an explicit false for IsBluetoothOutgoing counts as incoming. An unknown value
            /// (null) is treated as outgoing, so such a port is kept.
            /// </summary>
            internal static bool IsBTClassicIncoming(SerialPortInfo portInfo)
            {
                return (portInfo.IsBluetoothOutgoing ?? true) == false;
            }

            /// <summary>
            /// Null arguments throw even when BLE is unsupported, and in that case the method then
            /// returns without searching. Any earlier search is stopped first, and the tuple is
            /// published before the handler is attached, so that the handler finds its search,
            /// filter and callback.
            /// </summary>
            public void StartBleSearch(Func<string, bool> showBleDeviceNameFound, Action onBleUpdate)
            {
                if (showBleDeviceNameFound == null)
                    throw new ArgumentNullException(nameof(showBleDeviceNameFound));
                if (onBleUpdate == null)
                    throw new ArgumentNullException(nameof(onBleUpdate));

                if (!BleCaliperReader.IsSupported) return;

                    StopBleSearch();

                    IBleSearchResults bleSearch = RuntimeAssemblyLoader.CreateBleSearch();
                    Interlocked.Exchange(ref bleSearchTuple, Tuple.Create(bleSearch, showBleDeviceNameFound, onBleUpdate));

                    // Change events are raised at most every half second, which limits how often
                    // the list is rebuilt.
                    bleSearch.ContentChangedInterval = TimeSpan.FromSeconds(0.5);
                    bleSearch.ContentChanged += BleSearch_ContentChanged;
                    bleSearch.StartSearch();

            }

            /// <summary>
            /// Holds the search, the name filter and the update callback together, so that one
            /// atomic exchange swaps or clears all three at once.
            /// </summary>
            private Tuple<IBleSearchResults, Func<string, bool>, Action> bleSearchTuple;

            public void StopBleSearch()
            {
                if (!BleCaliperReader.IsSupported) return;

                // Taking the tuple atomically means only one caller stops and disposes a given
                // search, even when calls overlap.
                var search = Interlocked.Exchange(ref bleSearchTuple, null);

                search?.Item1?.StopSearch();
                if (search == null) return;
                search.Item1?.Dispose();
            }

            /// <summary>
            /// Reads the current tuple atomically; after StopBleSearch it is null, so a late event
            /// does nothing. Any failure in filtering, storing or the callback is logged and not
            /// rethrown.
            /// </summary>
            private void BleSearch_ContentChanged()
            {
                try
                {
                    Tuple<IBleSearchResults, Func<string, bool>, Action> tuple = Interlocked.CompareExchange(ref bleSearchTuple, null, null);

                    if (tuple == null) return;

                    IBleSearchResults search = tuple.Item1;
                    Func<string, bool> showDeviceName = tuple.Item2;
                    Action onBleUpdate = tuple.Item3;

                    IBleSearchResultItem[] bleDevices = search.GetSnapshot()
                        .Where(ble => showDeviceName(ble?.LastNameSeen))
                        .ToArray();

                    SetBleDevices(bleDevices);

                    onBleUpdate();
                }
                catch (Exception ex)
                {
                    FLog.Warn("Failed to add BLE search results to combo box!", ex);
                }
            }

        }
    }
}
