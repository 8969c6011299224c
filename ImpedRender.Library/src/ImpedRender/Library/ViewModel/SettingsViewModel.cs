/*
 * Keeps the user settings in memory and reads and writes them as one JSON object in a file. One
 * lock guards every field, HasChanged, Save and Load; since C# locks are reentrant, Save and Load
 * can call the locked property getters and setters from inside their own lock. Each setter raises
 * PropertyChanged and sets HasChanged, and Save and Load both clear HasChanged when they finish.
 * Load brings older files up to the current format one version at a time, assigns the values
 * through the setters, and rejects files it cannot upgrade.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ImpedRender.Library.Model;
using Zennorio.WinForms.Utils;

namespace ImpedRender.Library.ViewModel
{
    /// <summary>
    /// User settings kept as a JSON file. Every setter takes the lock and marks the settings as
    /// changed only when the value really differs.
    /// </summary>
    public class SettingsViewModel : Zennorio.Core.PropertyChangedBase
    {
        /// <summary>
        /// Must be raised together with a new upgrade step in Load, or older files cannot be read.
        /// </summary>
        private const int FormatVersion = 4;
        /// <summary>
        /// Set once in the constructor; Save and Load both use this path.
        /// </summary>
        private readonly string filePath;
        /// <summary>
        /// The dirty flag. The property setters set it, and a successful Save or Load clears it.
        /// </summary>
        private bool hasChanged;
        /// <summary>
        /// One lock for all fields, for HasChanged, and for the whole of Save and Load.
        /// </summary>
        private readonly object syncLock = new object();

        public SettingsViewModel(Zennorio.Core.IUIThreadHandler uiHandler, string filePath)
            : base(uiHandler)
        {
            // Null, empty and whitespace-only paths are rejected before Path.GetFullPath runs.
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("Invalid file path!");

            // Stored as a full path so a later change of the working directory does not move the
            // file.
            this.filePath = Path.GetFullPath(filePath);
        }

        /// <summary>
        /// Callers can read this flag but cannot set it; it changes only through the setters, Save
        /// and Load.
        /// </summary>
        public bool HasChanged
        {
            get
            {
                lock (this.syncLock)
                {
                    return this.hasChanged;
                }
            }
            private set
            {
                lock (this.syncLock)
                {
                    // The event fires only on a real transition: after two property changes in a
                    // row it is raised once, for the switch from false to true.
                    if (this.hasChanged != value)
                    {
                        this.hasChanged = value;
                        // The event is raised inside the lock after the field has been updated, so
                        // a handler that reads HasChanged sees the new value.
                        RaisePropertyChanged(nameof(HasChanged));
                    }
                }
            }
        }

        /// <summary>
        /// False until it is set or loaded; a version 1 file without this key makes Load throw.
        /// </summary>
        private bool useManualBtCaliperPort;

        public bool UseManualBluetoothCaliperPort
        {
            get
            {
                lock (this.syncLock)
                {
                    return useManualBtCaliperPort;
                }
            }
            set
            {
                lock (this.syncLock)
                {
                    if (this.useManualBtCaliperPort != value)
                    {
                        this.useManualBtCaliperPort = value;
                        RaisePropertyChanged(nameof(UseManualBluetoothCaliperPort));
                        HasChanged = true;
                    }
                }
            }
        }

        /// <summary>
        /// Null until it is set or loaded; Save leaves the entry out while it is null.
        /// </summary>
        private SerialDeviceInfo _lastPrivoToDevice;
        public SerialDeviceInfo LastPrivoToDevice
        {
            get
            {
                lock (this.syncLock)
                {
                    return _lastPrivoToDevice;
                }
            }
            set
            {
                lock (this.syncLock)
                {
                    // Devices are compared with the full comparer, so any field difference counts
                    // as a change.
                    if (SerialDeviceInfo.FullComparer.Default.Equals(_lastPrivoToDevice, value))
                        return;

                    _lastPrivoToDevice = value;
                    RaisePropertyChanged(nameof(LastPrivoToDevice));
                    HasChanged = true;
                }
            }
        }

        private SerialDeviceInfo _lastManualCaliperDevice;
        public SerialDeviceInfo LastManualCaliperDevice
        {
            get
            {
                lock (this.syncLock)
                {
                    return _lastManualCaliperDevice;
                }
            }
            set
            {
                lock (this.syncLock)
                {
                    // Uses the same full comparer as LastPrivoToDevice, and null equal to null
                    // counts as no change.
                    if (SerialDeviceInfo.FullComparer.Default.Equals(_lastManualCaliperDevice, value))
                        return;

                    _lastManualCaliperDevice = value;
                    RaisePropertyChanged(nameof(LastManualCaliperDevice));
                    HasChanged = true;
                }
            }
        }

        private SerialDeviceInfo _lastAutoCaliperDevice;
        public SerialDeviceInfo LastAutoCaliperDevice
        {
            get
            {
                lock (this.syncLock)
                {
                    return _lastAutoCaliperDevice;
                }
            }
            set
            {
                lock (this.syncLock)
                {
                    // This device has no older port-name form, so Load only reads it from its own
                    // key.
                    if (SerialDeviceInfo.FullComparer.Default.Equals(_lastAutoCaliperDevice, value))
                        return;

                    _lastAutoCaliperDevice = value;
                    RaisePropertyChanged(nameof(LastAutoCaliperDevice));
                    HasChanged = true;
                }
            }
        }

        /// <summary>
        /// Three states: null means no answer has been stored; true and false are the stored
        /// answers.
        /// </summary>
        private bool? importOverwriteQuestionAnswer;

        public bool? ImportOverwriteQuestionAnswer
        {
            get
            {
                lock (this.syncLock)
                {
                    return this.importOverwriteQuestionAnswer;
                }
            }
            set
            {
                lock (this.syncLock)
                {
                    // Compares nullable values, so null to false counts as a change, while null to
                    // null does not.
                    if (this.importOverwriteQuestionAnswer == value) return;
                    this.importOverwriteQuestionAnswer = value;
                    RaisePropertyChanged(nameof(ImportOverwriteQuestionAnswer));
                    HasChanged = true;
                }
            }
        }

        /// <summary>
        /// 16 is the default when no file exists and also the value given to files upgraded from
        /// version 3.
        /// </summary>
        private int _lastSensorCount = PrivoToLayerComponent.DefaultSensorCount;

        /// <summary>
        /// No range check is made, so zero or negative counts are stored as given.
        /// </summary>
        public int LastSensorCount
        {
            get
            {
                lock (this.syncLock)
                {
                    return _lastSensorCount;
                }
            }
            set
            {
                lock (this.syncLock)
                {
                    if (_lastSensorCount == value)
                        return;

                    _lastSensorCount = value;
                    RaisePropertyChanged(nameof(LastSensorCount));
                    HasChanged = true;
                }
            }
        }

        /// <summary>
        /// Null until it is set; Save writes a null here as a JSON null, and Load reads that back
        /// as null.
        /// </summary>
        private string _lastLayoutShapeName;

        public string LastLayoutShapeName
        {
            get
            {
                lock (this.syncLock)
                {
                    return _lastLayoutShapeName;
                }
            }
            set
            {
                lock (this.syncLock)
                {
                    // The comparison is ordinal, so names that differ only in letter case count as
                    // a change and mark the settings as changed.
                    if (string.Equals(_lastLayoutShapeName, value, StringComparison.Ordinal))
                        return;

                    _lastLayoutShapeName = value;
                    RaisePropertyChanged(nameof(LastLayoutShapeName));
                    HasChanged = true;
                }
            }
        }

        private WindowRect _lastMainWindowArea;

        public WindowRect LastMainWindowArea
        {
            get
            {
                lock (this.syncLock)
                {
                    return _lastMainWindowArea;
                }
            }
            set
            {
                lock (this.syncLock)
                {
                    if (_lastMainWindowArea == value)
                        return;

                    _lastMainWindowArea = value;
                    RaisePropertyChanged(nameof(LastMainWindowArea));
                    HasChanged = true;
                }
            }
        }

        /// <summary>
        /// Writes all settings and clears HasChanged. Null devices and a null window area are left
        /// out of the file, and Load then reads a missing entry as null or unchanged.
        /// </summary>
        public void Save()
        {
            // The properties read below take the same lock again, which a reentrant lock allows on
            // this thread.
            lock (this.syncLock)
            {
                // Creates the folder first because StreamWriter fails when the directory does not
                // exist.
                Directory.CreateDirectory(Path.GetDirectoryName(this.filePath));

                // The second argument false makes the writer overwrite the file instead of
                // appending to it.
                using (var sw = new StreamWriter(this.filePath, false))
                using (var jw = new JsonTextWriter(sw))
                {
                    jw.Formatting = Newtonsoft.Json.Formatting.Indented;

                    // formatVersion is written first so the file states its version before its
                    // values; importOverwriteQuestionAnswer and lastLayoutShapeName are written
                    // even when they are null.
                    var jObject = new JObject(
                        new JProperty("formatVersion", FormatVersion),
                        new JProperty("useManualBluetoothCaliperPort", this.UseManualBluetoothCaliperPort),
                        new JProperty("importOverwriteQuestionAnswer", this.ImportOverwriteQuestionAnswer),
                        new JProperty("lastSensorCount", this.LastSensorCount),
                        new JProperty("lastLayoutShapeName", this.LastLayoutShapeName)
                        );
                    // Each optional entry is added only when it is set, so a file can lack any of
                    // these four keys.
                    if (this.LastPrivoToDevice != null)
                    {
                        jObject.Add(new JProperty("lastPrivoToDevice", ToJSON(this.LastPrivoToDevice)));
                    }
                    if (this.LastManualCaliperDevice != null)
                    {
                        jObject.Add(new JProperty("lastManualCaliperDevice", ToJSON(this.LastManualCaliperDevice)));
                    }
                    if (this.LastAutoCaliperDevice != null)
                    {
                        jObject.Add(new JProperty("lastAutoCaliperDevice", ToJSON(this.LastAutoCaliperDevice)));
                    }
                    if (this.LastMainWindowArea != null)
                    {
                        // The window area serialises itself; Load reads it back through
                        // WindowRect.Parse.
                        jObject.Add(new JProperty("lastMainWindowArea", this.LastMainWindowArea.ToJSON()));
                    }
                    jObject.WriteTo(jw);
                }
                // Reached only after both writers have been disposed without an exception; if
                // writing throws, HasChanged keeps its earlier value.
                HasChanged = false;
            }
        }

        public void Load()
        {
            lock (this.syncLock)
            {
                if (!File.Exists(this.filePath))
                {
                    // No file: the default values stay and HasChanged is not touched.
                    return; //nakemsgáz, csak meghagyjuk a default értékeket
                }
                // The whole file is parsed as one JSON object, and the upgrade steps below work on
                // that object in memory.
                using (var sr = new StreamReader(this.filePath))
                using (var jr = new JsonTextReader(sr))
                {
                    // With date parsing turned off, a text value that looks like a date, such as a
                    // device name, stays a string.
                    jr.DateParseHandling = DateParseHandling.None;

                    var jObject = JObject.Load(jr);
                    // Each upgrade step raises the version by one, so a file of version 1 passes
                    // through all three steps. A missing formatVersion throws here.
                    int formatVersion = (int)jObject["formatVersion"];
                    // For example, a version 2 file skips this step, then gains a null answer and
                    // the default sensor count, and ends at version 4.
                    if (formatVersion == 1) //upgrade --> 1 2
                    { 
                        // Version 1 files had only a port name; this value is later turned into a
                        // serial device when no device entry exists.
                        jObject["manualPrivoToPortName"] = "COM1";
                        ++formatVersion;
                    }
                    if (formatVersion == 2) //upgrade --> 2 3
                    {
                        // A JSON null here reads back below as a null nullable bool, the same as
                        // no answer.
                        jObject["importOverwriteQuestionAnswer"] = null; //I read it asking the user what to do in that case
                        ++formatVersion;
                    }
                    if (formatVersion == 3) //upgrade --> 3 4
                    {
                        jObject["lastSensorCount"] = PrivoToLayerComponent.DefaultSensorCount;
                        ++formatVersion;
                    }
                    // Reached with the current value only when the file was current or every
                    // upgrade step applied.
                    if (formatVersion == FormatVersion)
                    {
                        // The property setters set HasChanged, so it is cleared again at the end
                        // of the load.
                        this.UseManualBluetoothCaliperPort = (bool)jObject["useManualBluetoothCaliperPort"];
                        this.ImportOverwriteQuestionAnswer = (bool?)jObject["importOverwriteQuestionAnswer"];
                        // A missing key makes these non-nullable casts throw, which is why the
                        // upgrade steps fill in lastSensorCount for older files.
                        this.LastSensorCount = (int)jObject["lastSensorCount"];

                        // The device object is checked before the older port-name key, so a file
                        // holding both uses the device object.
                        if (jObject.ContainsKey("lastPrivoToDevice"))
                        {
                            this.LastPrivoToDevice = ToSerialDeviceInfo((JObject)jObject["lastPrivoToDevice"]);
                        }
                        else if (jObject.ContainsKey("manualPrivoToPortName"))
                        {
                            // Gives a non-BLE device with only a port name. Save never writes this
                            // key, so after the next save only lastPrivoToDevice remains in the
                            // file.
                            this.LastPrivoToDevice = new SerialDeviceInfo(false, (string)jObject["manualPrivoToPortName"], null, null);
                        }
                        else
                        {
                            // Set explicitly so that a value from an earlier load or set does not
                            // survive a file that has no device.
                            this.LastPrivoToDevice = null;
                        }

                        if (jObject.ContainsKey("lastManualCaliperDevice"))
                        {
                            this.LastManualCaliperDevice = ToSerialDeviceInfo((JObject)jObject["lastManualCaliperDevice"]);
                        }
                        else if (jObject.ContainsKey("manualBluetoothCaliperPortName"))
                        {
                            // Save never writes this key and no upgrade step adds it, so it is
                            // read only when the file already contains it.
                            this.LastManualCaliperDevice = new SerialDeviceInfo(false, (string)jObject["manualBluetoothCaliperPortName"], null, null);
                        }
                        else
                        {
                            this.LastManualCaliperDevice = null;
                        }

                        if (jObject.ContainsKey("lastAutoCaliperDevice"))
                        {
                            this.LastAutoCaliperDevice = ToSerialDeviceInfo((JObject)jObject["lastAutoCaliperDevice"]);
                        }
                        else
                        {
                            this.LastAutoCaliperDevice = null;
                        }

                        // A missing shape name or window area keeps the current value instead of
                        // resetting it.
                        if (jObject.ContainsKey("lastLayoutShapeName"))
                        {
                            // A JSON null here is read as a null name.
                            this.LastLayoutShapeName = (string)jObject["lastLayoutShapeName"];
                        }

                        if (jObject.ContainsKey("lastMainWindowArea"))
                        {
                            this.LastMainWindowArea = WindowRect.Parse((JObject)jObject["lastMainWindowArea"]);
                        }
                    }
                    else
                    {
                        // Files newer than FormatVersion, or with a version below 1, are rejected.
                        throw new FormatException($"Could not parse settings file! (expected version: {FormatVersion}; actual version: {formatVersion})");
                    }
                }
                // Cleared only when the load succeeds; if a cast throws partway through, the
                // properties set before it keep their new values and HasChanged stays as those
                // setters left it.
                HasChanged = false;
            }
        }

        /// <summary>
        /// Only the fields for the device's kind are written; the other kind's fields are null
        /// after loading.
        /// </summary>
        private static JObject ToJSON(SerialDeviceInfo deviceInfo)
        {
            // The isBLE flag is always written, because ToSerialDeviceInfo reads it first to
            // choose which fields to read.
            if (deviceInfo.IsBLE)
            {
                return new JObject(
                    new JProperty("isBLE", deviceInfo.IsBLE),
                    new JProperty("bleAddress", deviceInfo.BleAddress),
                    new JProperty("bleName", deviceInfo.BleName));
            }
            else
            {
                return new JObject(
                    new JProperty("isBLE", deviceInfo.IsBLE),
                    new JProperty("portName", deviceInfo.PortName));
            }
        }

        private static SerialDeviceInfo ToSerialDeviceInfo(JObject obj)
        {
            // A null object gives a null device.
            if (obj == null) return null;
            // The flag is required; an entry without isBLE makes this cast throw.
            var isBLE = (bool)obj["isBLE"];
            if (isBLE)
            {
                // For example, {"isBLE": true, "bleAddress": a, "bleName": n} gives a device with
                // a null port name.
                return new SerialDeviceInfo(isBLE, null, (string)obj["bleAddress"], (string)obj["bleName"]);
            }
            else
            {
                // A missing portName is read as null rather than making the cast throw.
                return new SerialDeviceInfo(isBLE, (string)obj["portName"], null, null);
            }
        }
    }
}
