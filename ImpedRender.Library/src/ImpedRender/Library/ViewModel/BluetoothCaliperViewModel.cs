/*
 * Runs one caliper measurement session at a time and feeds its readings into the sensor layout.
 * The start/stop command opens one of two listeners. In manual mode it opens a single listener on
 * the stored device. In automatic mode it opens a multi-port listener that tries Bluetooth serial
 * ports plus BLE search entries. Listener Status changes are mapped onto Searching, Connected and
 * Stopped. Each measurement is written, in centimetres, into the selected layout parameter; the
 * layout then advances and a spoken prompt names the next parameter. A cancellation token serves
 * as an inactivity timer, and all session fields are guarded by syncLock. BLE targets travel as
 * encoded port-name strings that the nested SerialPortOrBleCaliper decodes.
 */
using Zennorio.Core;
using Zennorio.Core.SerialPort;
using Zennorio.Core.SerialPort.Caliper;
using Zennorio.FLog;
using Zennorio.Utils;
using ImpedRender.Library.Model;
using ImpedRender.Library.Model.SensorLayoutShapes;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace ImpedRender.Library.ViewModel
{
    public class BluetoothCaliperViewModel : PropertyChangedBase
    {
        /// <summary>
        /// Stopped is the only state from which the start/stop command starts a session; in either
        /// other state the command stops it.
        /// </summary>
        public enum StatusOption
        {
            Stopped = 0,
            Searching = 1,
            Connected = 2
        }

        /// <summary>
        /// Throws on a blank directory path or on a null settings, layout or options command;
        /// uiHandler goes to the base class.
        /// </summary>
        public BluetoothCaliperViewModel(IUIThreadHandler uiHandler, SettingsViewModel settings, SensorLayoutViewModel layout, string appExecutableDirectoryPath, ICommand showOptionsWindowCommand) : base(uiHandler)
        {
            if (string.IsNullOrWhiteSpace(appExecutableDirectoryPath))
                throw new ArgumentException("Invalid parameter: appExecutableDirectoryPath");
            this.settingsVM = settings ?? throw new ArgumentNullException(nameof(settings));
            this.layoutVM = layout ?? throw new ArgumentNullException(nameof(layout));
            this.executableDirectoryPath = appExecutableDirectoryPath;
            this.showOptionsWndCommand = showOptionsWindowCommand ?? throw new ArgumentNullException(nameof(showOptionsWindowCommand));
            // Goes through the setter, which raises Status and sets the "Caliper Offline" message.
            this.Status = StatusOption.Stopped;
            this.StartStopButtonText = "Start";
            // The check and the start or stop run under syncLock, so a listener callback cannot
            // change Status between them. Exceptions are passed to ErrorReportSource instead of
            // escaping into the UI.
            this.StartStopCommand = new DelegateCommand(() => {
                try
                {
                    lock (this.syncLock)
                    {
                        if (this.Status == StatusOption.Stopped)
                            BeginListening();
                        else BeginStopping(CloseReason.UserAction);
                    }
                }
                catch (Exception ex)
                {
                    ErrorReportSource.CreateFrom(ex, true);
                }
            });
            // Sound files are preloaded on a pool thread so the constructor does not wait for
            // them; a failure is reported, not thrown.
            Task.Run(() =>
            {
                try { SoundQueue.PreLoadSoundFiles(); }
                catch (Exception ex)
                {
                    ErrorReportSource.CreateFrom(ex, true);
                }
            });
        }

        /// <summary>
        /// The setter raises Status and updates StatusMessage only on a real change. The Connected
        /// text includes the listener's port name; with no listener or port it reads "Caliper
        /// Connected ()".
        /// </summary>
        public StatusOption Status
        {
            get
            {
                lock (this.syncLock) return this.status;
            }
            private set
            {
                // Validation runs before the lock, so a value outside the enum, such as
                // (StatusOption)7, throws without touching any state.
                if (!Enum.IsDefined(typeof(StatusOption), value))
                    throw new ArgumentException("Invalid value: " + value + "!");
                lock (this.syncLock)
                {
                    if (this.status != value)
                    {
                        this.status = value;
                        this.RaisePropertyChanged("Status");
                        switch (value)
                        {
                            case StatusOption.Stopped: this.StatusMessage = "Caliper Offline"; break;
                            case StatusOption.Searching: this.StatusMessage = "Searching for Caliper"; break;
                            case StatusOption.Connected: this.StatusMessage = "Caliper Connected (" + this.portListener?.SerialPort?.PortName + ")"; break;
                        }
                    }
                }
            }
        }

        public string StatusMessage
        {
            get
            {
                lock (this.syncLock) return this.statusMessage;
            }
            private set
            {
                // Trimming happens before the ordinal comparison, so " Start " and "Start" count
                // as equal and raise no change.
                value = value?.Trim();
                lock (this.syncLock)
                {
                    if (!string.Equals(this.statusMessage, value, StringComparison.Ordinal))
                    {
                        this.statusMessage = value;
                        this.RaisePropertyChanged("StatusMessage");
                    }
                }
            }
        }

        public string StartStopButtonText
        {
            get
            {
                lock (this.syncLock) return this.buttonText;
            }
            private set
            {
                value = value?.Trim();
                lock (this.syncLock)
                {

                    if (!string.Equals(this.buttonText, value, StringComparison.Ordinal))
                    {
                        this.buttonText = value;
                        this.RaisePropertyChanged("StartStopButtonText");
                    }
                }
            }
        }

        public DelegateCommand StartStopCommand { get; }

        /// <summary>
        /// A value of 0 mV means no reading yet and shows "NaN". Otherwise, for example, 3712 mV
        /// gives 3.712, formatted with the invariant culture as "3.71 V".
        /// </summary>
        public string LastBatteryText
        {
            get
            {
                int val = this.LastBatteryInMillivolts;
                if (val == 0) return "NaN";
                return (val / 1000.0).ToString("F2", CultureInfo.InvariantCulture) + " V";
            }
        }

        /// <summary>
        /// A reading at or below 3500 mV counts as low, so 3500 gives true and 3501 gives false; 0
        /// means no reading and is never low.
        /// </summary>
        public bool BatteryHasLowCharge
        {
            get
            {
                if (this.LastBatteryInMillivolts == 0) return false;
                return this.LastBatteryInMillivolts <= 3500;
            }
        }

        private readonly SettingsViewModel settingsVM;
        private readonly SensorLayoutViewModel layoutVM;
        private readonly string executableDirectoryPath;
        private readonly ICommand showOptionsWndCommand;

        /// <summary>
        /// Taken again inside itself, for example when the Status setter runs inside
        /// BeginListening. Monitor locks are re-entrant, so this does not deadlock.
        /// </summary>
        private readonly object syncLock = new object();

        // syncLock handles:
        private SerialPortHandlerBase portListener;
        private string statusMessage;
        /// <summary>
        /// Starts outside the enum range, so the constructor's first Stopped assignment counts as a
        /// change.
        /// </summary>
        private StatusOption status = (StatusOption)(-1);
        private string buttonText;

        /// <summary>
        /// Set at session start so that the first irregular-point prompt is prefixed with the
        /// "please measure" clip.
        /// </summary>
        private bool firstSoundSinceStart = false;
        /// <summary>
        /// The last parameter name announced; PlaySound skips a repeat of it, and BeginListening
        /// clears it so the first prompt of a session plays.
        /// </summary>
        private string lastSoundPlayed = null;

        /// <summary>
        /// One source per session, created in BeginListening and disposed and nulled on Closed.
        /// TimeoutWorker compares it by reference to tell whether its own session is still current.
        /// </summary>
        private CancellationTokenSource timeout;
        private int lastBatteryValue = 0;

        /// <summary>
        /// A search, or a gap between measurements, that lasts longer than this ends the session.
        /// </summary>
        private static readonly TimeSpan MaxSearchDurationWithoutAnyData = TimeSpan.FromMinutes(2.0);
        /// <summary>
        /// Marker used in place of a port name to mean a BLE search by device name;
        /// SerialPortOrBleCaliper.Open recognises it and creates a BLE reader instead of a serial
        /// port.
        /// </summary>
        private const string BleDevicePlaceholder = "220c87a66e4a4a67838f8a6e1f43190e";
        private static string PortName_BleSearchForValidNames { get => BleDevicePlaceholder; }
        private static bool IsPortName_BleSearchForValidNames(string str) => string.Equals(str, BleDevicePlaceholder, StringComparison.Ordinal);

        /// <summary>
        /// Encodes a BLE device as three newline-separated lines: the marker, the address and the
        /// name. IsPortName_BleSearchForAddress splits them back into the same three parts.
        /// </summary>
        private static string PortName_BleSearchForAddress(SerialDeviceInfo info)
        {
            return string.Join("\n", new string[] { BleDevicePlaceholder, info.BleAddress, info.BleName });
        }

        /// <summary>
        /// Needs at least three parts with the marker first, and parts after the third are ignored.
        /// A bare marker splits into one part and returns false here, which is why callers test the
        /// name-search case first.
        /// </summary>
        private static bool IsPortName_BleSearchForAddress(string str, out SerialDeviceInfo info)
        {
            info = null;
            if (string.IsNullOrEmpty(str)) return false;
            var parts = str.Split('\n');
            if (parts.Length <= 2) return false;
            if (!string.Equals(parts[0], BleDevicePlaceholder, StringComparison.Ordinal)) return false;
            info = new SerialDeviceInfo(true, null, parts[1], parts[2]);
            return true;
        }

        /// <summary>
        /// Builds the candidate list for the multi-port listener. It starts with the classic ports;
        /// if the Bluetooth enumeration throws, every serial port is used instead. When BLE is
        /// supported, it appends the name-search marker and, if the last automatically found device
        /// was BLE, an address entry for it. The list is passed as a delegate, so
        /// LastAutoCaliperDevice is read whenever the listener calls it.
        /// </summary>
        private static string[] FindSerialPortsForMultiPortSearch(SerialDeviceInfo lastAutoCaliperDevice)
        {
            string[] classicPortNames;
            try { classicPortNames = FindSerialPorts_New(); }
            catch { classicPortNames = FindSerialPorts_Legacy(); }
            if (BleCaliperReader.IsSupported)
            {
                var portNames = classicPortNames.Concat(new string[] { PortName_BleSearchForValidNames });
                if (lastAutoCaliperDevice?.IsBLE == true) portNames = portNames.Concat(new string[] { PortName_BleSearchForAddress(lastAutoCaliperDevice) });
                return portNames.ToArray();
            }
            else return classicPortNames;
        }

        /// <summary>
        /// Keeps only outgoing Bluetooth serial ports whose device name passes
        /// IsValidBluetoothClassicCaliperName.
        /// </summary>
        private static string[] FindSerialPorts_New()
        {
            return BluetoothSerialPortInfo.FindPorts()
                .Where((port) => port.IsOutgoing)
                .Where((port) => IsValidBluetoothClassicCaliperName(port.BluetoothName))
                .Select((port) => port.PortName)
                .ToArray();
        }

        /// <summary>
        /// A case-insensitive substring test: "My CALIPER 2" matches, while a null name gives -1
        /// and therefore false.
        /// </summary>
        public static bool IsValidBluetoothClassicCaliperName(string btName)
        {
            return (btName?.IndexOf("Caliper", StringComparison.OrdinalIgnoreCase) ?? -1) != -1;
        }

        /// <summary>
        /// Lists every serial port, with no Bluetooth or name filter.
        /// </summary>
        private static string[] FindSerialPorts_Legacy()
        {
            return SerialPortInfo.FindQuick().Select((info) => info.PortName).ToArray();
        }

        private bool? ManualComPortExists()
        {
            // Null means there is no manual COM port to check (automatic mode or a BLE device),
            // which BeginListening treats as existing. Manual mode with no stored device has no
            // port either, so the user is asked for one.
            if (!this.settingsVM.UseManualBluetoothCaliperPort) return null;
            var info = this.settingsVM.LastManualCaliperDevice;
            if (info == null) return false;
            if (info.IsBLE) return null;
            return BluetoothCaliperViewModel.ComPortExists(info.PortName, true);
        }

        /// <summary>
        /// caliperOnly selects the filtered Bluetooth list, otherwise every port. The name must
        /// match exactly by ordinal comparison, and enumeration exceptions reach the caller.
        /// </summary>
        internal static bool ComPortExists(string portName, bool caliperOnly) => 
            (caliperOnly ? FindSerialPorts_New() : FindSerialPorts_Legacy()).Any((name) => string.Equals(name, portName, StringComparison.Ordinal));

        /// <summary>
        /// Checks its preconditions in order: status must be Stopped, otherwise it throws. Next
        /// comes an ellipse or irregular layout, otherwise a message box appears. Then the selected
        /// parameter must be caliper-measurable, otherwise it returns silently. Last, the manual
        /// port must exist. After that it enters Searching, arms the inactivity timer and builds
        /// the listener; its PropertyChanged events drive every later status change.
        /// </summary>
        private void BeginListening()
        {
            lock (this.syncLock)
            {
                if (this.Status != StatusOption.Stopped) throw new InvalidOperationException("Invalid status: " + this.Status + "!");
                // These shape names are only used to build the message text below.
                var ellipseShapeName = SensorLayoutShapeFactory.GetShapeType(typeof(EllipseSensorLayout));
                var irregularShapeName = SensorLayoutShapeFactory.GetShapeType(typeof(IrregularSensorLayout));
                if (!this.HasValidSensorLayout)
                {
                    MessageBox.Show(Application.Current.MainWindow, "Please select either " + irregularShapeName + 
                        " or " + ellipseShapeName + " sensor layout before using the Caliper.",
                        "Invalid sensor layout", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                // This check may select a parameter as a side effect when none is selected yet.
                if (!this.IsCurrentSensorLayoutParameterValid)
                {
                    return;
                }
                bool? manualPortExists = this.ManualComPortExists();
                // Only a definite false (manual classic port configured but absent, or no manual
                // device stored) opens the options window; null and true continue.
                if ((manualPortExists ?? true) == false)
                {
                    if (this.showOptionsWndCommand.CanExecute(null))
                        this.showOptionsWndCommand.Execute(null);
                    return;
                }
                this.Status = StatusOption.Searching;
                this.StartStopButtonText = "Stop";
                this.firstSoundSinceStart = true;
                this.lastSoundPlayed = null;
                // The worker keeps this session's source. If the session has closed or a newer one
                // has started, its reference no longer matches the field and it does nothing.
                this.timeout = new CancellationTokenSource();
                this.timeout.CancelAfter(BluetoothCaliperViewModel.MaxSearchDurationWithoutAnyData);
                var sessionTimeout = this.timeout;
                // TimeoutWorker blocks its thread on the token's wait handle until the source is
                // cancelled.
                Task.Factory.StartNew(() => this.TimeoutWorker(sessionTimeout));
                // A manual setting with no stored device has opened the options window above, so
                // one of the two branches runs.
                if (this.settingsVM.UseManualBluetoothCaliperPort && this.settingsVM.LastManualCaliperDevice != null)
                {
                    // Manual mode: one listener on the stored device. A BLE device is passed as an
                    // encoded address entry and a classic device as its COM port name; the
                    // parser's default parameters carry that name.
                    var textListener = new SerialPortTextListener<SerialPortOrBleCaliper>(uiHandler);
                    this.portListener = textListener;
                    this.portListener.PropertyChanged += OnPortListenerPropertyChanged;
                    this.portListener.DataReceived.Subscribe<CaliperMeasurement>(this.OnDataReceived);
                    var parser = new BluetoothCaliperParser(this.uiHandler, RegexCompiler.Default);
                    textListener.BeginOpen(parser.DefaultParameters.WithPortName(this.settingsVM.LastManualCaliperDevice.IsBLE ?
                        PortName_BleSearchForAddress(this.settingsVM.LastManualCaliperDevice) :
                        this.settingsVM.LastManualCaliperDevice.PortName), parser);
                }
                else if (!this.settingsVM.UseManualBluetoothCaliperPort)
                {
                    // Automatic mode: the listener gets the port-list delegate and a factory that
                    // creates a new BluetoothCaliperParser on each call.
                    var multiPortListener = new MultiPortTextListener<SerialPortOrBleCaliper>(this.uiHandler, () => FindSerialPortsForMultiPortSearch(this.settingsVM.LastAutoCaliperDevice));
                    this.portListener = multiPortListener;
                    this.portListener.PropertyChanged += OnPortListenerPropertyChanged;
                    // Measurements arrive through CaliperDataReceived, with the multi-port
                    // listener passed as sender.
                    multiPortListener.CaliperDataReceived += (CaliperMeasurement data) => this.OnDataReceived(multiPortListener, data);
                    multiPortListener.BeginOpen(
                            new Func<ISerialPortTextParser>(() => new BluetoothCaliperParser(this.uiHandler, RegexCompiler.Default))
                        );
                }
            }
        }

        /// <summary>
        /// Needs a running session and throws when Stopped. It does not change Status itself; that
        /// happens once the listener reports Closed.
        /// </summary>
        private void BeginStopping(CloseReason closeReason)
        {
            lock (this.syncLock)
            {
                if (this.Status == StatusOption.Stopped) throw new InvalidOperationException("Invalid status: " + this.Status + "!");
                // Cancelling also wakes TimeoutWorker, which calls BeginStopping again only while
                // this session has not closed yet.
                this.timeout.Cancel();
                this.portListener.BeginClose(closeReason, true, true);
            }
        }

        /// <summary>
        /// Runs once per session on its own task. It wakes when the CancelAfter deadline passes or
        /// when BeginStopping or the Closed handler cancels the source. Errors are reported because
        /// nothing awaits this task.
        /// </summary>
        private void TimeoutWorker(CancellationTokenSource sessionTimeout)
        {
            sessionTimeout.Token.WaitHandle.WaitOne();
            try
            {
                lock (this.syncLock)
                {
                    // A session that has closed, or a newer one, is left alone.
                    if (this.timeout == sessionTimeout) this.BeginStopping(CloseReason.Finished);
                }
            }
            catch (Exception ex)
            {
                ErrorReportSource.CreateFrom(ex, true);
            }
        }

        /// <summary>
        /// Only Status changes matter here, and the sender check drops events from a listener that
        /// has already been replaced.
        /// </summary>
        private void OnPortListenerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.Equals(e.PropertyName, "Status", StringComparison.Ordinal))
            {
                lock (this.syncLock)
                {
                    if (this.portListener != sender) return;
                    switch (this.portListener.Status)
                    {
                        // Opening maps back to Searching, for example while the listener tries to
                        // open a port.
                        case SerialPortStatus.Opening:
                            {
                                this.Status = StatusOption.Searching;
                                break;
                            }
                        case SerialPortStatus.Open:
                            {
                                this.Status = StatusOption.Connected;
                                // Announces the current parameter; because of lastSoundPlayed, a
                                // parameter already announced right before is not repeated.
                                this.PlaySound(this.layoutVM.SelectedShapeParameter?.ParameterName);
                                // In automatic mode, the BLE device that connected is stored, so
                                // the next search appends an address entry for it.
                                if (this.portListener is MultiPortTextListener<SerialPortOrBleCaliper> multiPortListener)
                                {
                                    var comPort = multiPortListener.SerialPort as SerialPortOrBleCaliper;
                                    if(comPort != null)
                                    {
                                        var bleReader = comPort.CurrentReader as BleCaliperReader;
                                        if(bleReader?.LastBleDeviceWeTriedConnectingTo != null)
                                        {
                                            this.settingsVM.LastAutoCaliperDevice = bleReader.LastBleDeviceWeTriedConnectingTo;
                                        }
                                    }
                                }
                                break;
                            }
                        case SerialPortStatus.Closed:
                            {
                                this.Status = StatusOption.Stopped;
                                // Clears the listener and disposes the timeout only here, on
                                // Closed, so BeginStopping may still use both until the port has
                                // closed. Cancelling first wakes TimeoutWorker, which then finds
                                // the session over.
                                this.portListener = null;
                                this.timeout.Cancel();
                                this.timeout.Dispose();
                                this.timeout = null;
                                this.StartStopButtonText = "Start";
                                break;
                            }
                    }
                }
            }
        }

        /// <summary>
        /// Handles one measurement. The first data while Searching promotes the session to
        /// Connected. Each measurement pushes the deadline out again and stores the battery value.
        /// It writes the length, converted to centimetres, into the selected parameter and
        /// advances. When the new parameter is not caliper-measurable it stops with a ding;
        /// otherwise it announces that parameter.
        /// </summary>
        private void OnDataReceived(object sender, CaliperMeasurement measurement)
        {
            lock (this.syncLock)
            {
                // Data arriving after Closed has cleared the listener is ignored.
                if (this.portListener == null) return;
                switch (this.Status)
                {
                    case StatusOption.Stopped: return;
                    case StatusOption.Searching: this.Status = StatusOption.Connected; goto default;
                    default:
                        {
                            // Moves the inactivity deadline two minutes past this measurement, so
                            // only a two-minute gap in data stops the session.
                            this.timeout.CancelAfter(BluetoothCaliperViewModel.MaxSearchDurationWithoutAnyData);
                            this.LastBatteryInMillivolts = measurement.BatteryInMillivolts;
                            if(this.layoutVM.SelectedShapeParameter == null)
                            {
                                this.layoutVM.SelectNextShapeParameter();
                            }
                            // If the current parameter is already not measurable, the session
                            // stops without writing the value.
                            if (!this.IsCurrentSensorLayoutParameterValid)
                            {
                                this.BeginStopping(CloseReason.Finished);
                                SoundQueue.BeginPlayDing();
                                return;
                            }
                            var selectedParameter = this.layoutVM.SelectedShapeParameter;
                            if (selectedParameter != null)
                                selectedParameter.Value = measurement.LengthInMillimeters / 10.0;
                            this.layoutVM.SelectNextShapeParameter();
                            // Checked again after advancing, so the session ends on the parameter
                            // that follows the last measurable one.
                            if (!this.IsCurrentSensorLayoutParameterValid)
                            {
                                this.BeginStopping(CloseReason.Finished);
                                SoundQueue.BeginPlayDing();
                                return;
                            }
                            // Not null here, because the check above selects a parameter when none
                            // is selected and would have failed otherwise.
                            this.PlaySound(this.layoutVM.SelectedShapeParameter.ParameterName);
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Returns false when the layout is not ellipse or irregular, or when the selected
        /// parameter is circumference, penetration depth or bark thickness; this flow treats those
        /// as the end of caliper input. As a side effect it selects a parameter when none is
        /// selected.
        /// </summary>
        private bool IsCurrentSensorLayoutParameterValid
        {
            get
            {
                if (!this.HasValidSensorLayout) return false;
                if (this.layoutVM.SelectedShapeParameter == null)
                {
                    this.layoutVM.SelectNextShapeParameter();
                }
                var parameterName = this.layoutVM.SelectedShapeParameter.ParameterName;
                return !string.Equals(parameterName, SensorLayoutParameterNames.CircumferenceInCM, StringComparison.Ordinal) &&
                    !string.Equals(parameterName, SensorLayoutParameterNames.PenetrationDepthInCM, StringComparison.Ordinal) && 
                    !string.Equals(parameterName, SensorLayoutParameterNames.BarkThicknessInCM, StringComparison.Ordinal);
            }
        }

        private bool HasValidSensorLayout => this.layoutVM.CurrentShape is EllipseSensorLayout || this.layoutVM.CurrentShape is IrregularSensorLayout;

        /// <summary>
        /// Interlocked.Exchange stores the name and returns the previous one, so the same name
        /// twice in a row plays nothing. An irregular point name parses to a pair: for (3, 12) it
        /// plays "en-12", "en-and", "en-03", prefixed by "please measure" on the session's first
        /// prompt. Diagonal names play their own clip. Other names only update lastSoundPlayed.
        /// </summary>
        private void PlaySound(string sensorLayoutParameterName)
        {
            if (string.IsNullOrWhiteSpace(sensorLayoutParameterName)) return;
            if (string.Equals(Interlocked.Exchange(ref this.lastSoundPlayed, sensorLayoutParameterName), sensorLayoutParameterName, StringComparison.Ordinal)) return;
            var points = SensorLayoutParameterNames.ParseIrregularDataName(sensorLayoutParameterName);
            if (points.HasValue)
            {
                if (this.firstSoundSinceStart)
                {
                    this.firstSoundSinceStart = false;
                    SoundQueue.BeginPlay(ToSoundFileName("please measure"), ToSoundFileName(points.Value.Item2.ToString(CultureInfo.InvariantCulture)), 
                        ToSoundFileName("and"), ToSoundFileName(points.Value.Item1.ToString(CultureInfo.InvariantCulture)));
                }
                else
                {
                    SoundQueue.BeginPlay(ToSoundFileName(points.Value.Item2.ToString(CultureInfo.InvariantCulture)), 
                        ToSoundFileName("and"), ToSoundFileName(points.Value.Item1.ToString(CultureInfo.InvariantCulture)));
                }
            }
            else if (string.Equals(sensorLayoutParameterName, SensorLayoutParameterNames.Diagonal1InCM, StringComparison.Ordinal) || string.Equals(sensorLayoutParameterName, SensorLayoutParameterNames.Diagonal2InCM, StringComparison.Ordinal))
            {
                // ToSoundFileName maps the ids "D1" and "D2", ignoring case, to the major and
                // minor axis prompts; any other id becomes "unknown".
                SoundQueue.BeginPlay(ToSoundFileName(sensorLayoutParameterName));
            }
        }

        /// <summary>
        /// Digit strings are padded to two characters: "7" becomes "caliper/en-07" and "12" stays
        /// "caliper/en-12". Any unrecognised id gives "unknown".
        /// </summary>
        private static string ToSoundFileName(string id)
        {
            if (string.Equals(id, "and", StringComparison.OrdinalIgnoreCase)) return @"caliper/en-and";
            if (string.Equals(id, "please measure", StringComparison.OrdinalIgnoreCase)) return @"caliper/en-Pleasemeasuredistancebetween";
            if (string.Equals(id, "D1", StringComparison.OrdinalIgnoreCase)) return @"caliper/en-pleasemeasuremajoraxis";
            if (string.Equals(id, "D2", StringComparison.OrdinalIgnoreCase)) return @"caliper/en-pleasemeasureminoraxis";
            if(IsNumber(id)) return @"caliper/en-" + id.PadLeft(2, '0');
            return "unknown";
        }

        /// <summary>
        /// Null or empty returns false. char.IsDigit accepts any Unicode decimal digit, not only
        /// ASCII 0-9.
        /// </summary>
        private static bool IsNumber(string str)
        {
            if (string.IsNullOrEmpty(str)) return false;
            for (int i = 0; i < str.Length; i++)
            {
                if (!char.IsDigit(str[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// The setter raises the two public battery properties derived from this value rather than
        /// its own name.
        /// </summary>
        private int LastBatteryInMillivolts
        {
            get
            {
                lock (this.syncLock)
                {
                    return this.lastBatteryValue;
                }
            }
            set
            {
                lock (this.syncLock)
                {
                    if (this.lastBatteryValue != value)
                    {
                        this.lastBatteryValue = value;
                        this.RaisePropertyChanged("LastBatteryText");
                        this.RaisePropertyChanged("BatteryHasLowCharge");
                    }
                }
            }
        }

        /// <summary>
        /// A single reader over both transports. Open decodes the port name into a SafeSerialPort
        /// or a BleCaliperReader and forwards that reader's StatusChanged. IsOpen, PortName and
        /// Read go to whichever reader exists, and each Open first releases the previous reader.
        /// </summary>
        private class SerialPortOrBleCaliper : ITextSerialPortReader, ISerialPortBase, IDisposable
        {
            public SerialPortOrBleCaliper() { }

            private SafeSerialPort serialPortCaliper;
            private BleCaliperReader bleCaliper;
            private readonly object syncLock = new object();

            internal ITextSerialPortReader CurrentReader
            {
                get 
                {
                    lock (this.syncLock) return this.CurrentReader_Unlocked;
                }
            }

            /// <summary>
            /// The serial port takes precedence; after ReleaseAll_Unlocked both fields are null and
            /// this returns null.
            /// </summary>
            private ITextSerialPortReader CurrentReader_Unlocked => (ITextSerialPortReader)this.serialPortCaliper ?? this.bleCaliper;

            private void Create_Unlocked(bool isBle, string bleAddress, string bleName)
            {
                if (isBle)
                {
                    this.bleCaliper = new BleCaliperReader(bleAddress, bleName);
                }
                else this.serialPortCaliper = new SafeSerialPort();
                // The handler is attached right after creation, so status events raised during
                // Open are already forwarded.
                this.CurrentReader_Unlocked.StatusChanged += this.OnCurrentReader_StatusChanged;
            }

            /// <summary>
            /// Unsubscribes before disposing so that a closing reader's events are not forwarded,
            /// and nulls each field even if its Dispose throws. A serial-port failure is wrapped
            /// and rethrown after the BLE cleanup; failures in both become one AggregateException.
            /// </summary>
            private void ReleaseAll_Unlocked()
            {
                Exception ex = null;
                try
                {
                    if(this.serialPortCaliper != null)
                    {
                        this.serialPortCaliper.StatusChanged -= this.OnCurrentReader_StatusChanged;
                        Zennorio.FLog.FLog.Debug("Disposing serial port: " + this.RawPortName);
                    }
                    this.serialPortCaliper?.Dispose();
                }
                catch (Exception caughtEx) { ex = caughtEx; }
                finally { this.serialPortCaliper = null; }
                try
                {
                    if (this.bleCaliper != null)
                    {
                        this.bleCaliper.StatusChanged -= this.OnCurrentReader_StatusChanged;
                        if(BluetoothCaliperViewModel.IsPortName_BleSearchForValidNames(this.RawPortName))
                        {
                            Zennorio.FLog.FLog.Debug("Stopping BLE conn. manager (name search)");
                        }
                        else if(BluetoothCaliperViewModel.IsPortName_BleSearchForAddress(this.RawPortName, out SerialDeviceInfo info))
                        {
                            Zennorio.FLog.FLog.Debug("Stopping BLE conn. manager (address: " + info.BleAddress + ")");
                        }
                        else
                        {
                            Zennorio.FLog.FLog.Debug("Stopping BLE conn. manager (??? " + this.RawPortName + ")");
                        }
                    }
                    this.bleCaliper?.Dispose();
                }
                catch (Exception caughtEx)
                {
                    if (ex != null) throw new AggregateException("Failed to dispose serial port and BLE!", ex, caughtEx);
                    else throw;
                }
                finally 
                {
                    this.bleCaliper = null;
                }
                if (ex != null) throw new Exception("Failed to dispose serial port!", ex);
            }

            private void OnCurrentReader_StatusChanged(SerialPortStatus newStatus)
            {
                this.RaiseStatusChanged(newStatus);
            }

            public void Dispose()
            {
                lock (this.syncLock)
                {
                    this.ReleaseAll_Unlocked();
                }
                // Cleared after the release so that outside handlers are detached once both
                // readers are gone.
                this.StatusChanged = null;
            }

            public bool IsOpen
            {
                get
                {
                    lock (this.syncLock)
                    {
                        return this.CurrentReader_Unlocked?.IsOpen ?? false;
                    }
                }
            }

            public string PortName
            {
                get
                {
                    lock (this.syncLock)
                    {
                        return this.CurrentReader_Unlocked?.PortName;
                    }
                }
            }

            /// <summary>
            /// Checks in order: a bare marker means a BLE name search, a marker with address lines
            /// means BLE to that device, and anything else is a classic COM port. RawPortName keeps
            /// the encoded string for the release logging.
            /// </summary>
            public void Open(SerialPortParameters parameters)
            {
                lock (this.syncLock)
                {
                    this.ReleaseAll_Unlocked();
                    this.RawPortName = parameters.PortName;
                    if (BluetoothCaliperViewModel.IsPortName_BleSearchForValidNames(parameters.PortName))
                    {
                        this.Create_Unlocked(true, null, null);
                    }
                    else if (BluetoothCaliperViewModel.IsPortName_BleSearchForAddress(parameters.PortName, out SerialDeviceInfo info))
                    {
                        this.Create_Unlocked(true, info.BleAddress, info.BleName);
                    }
                    else
                    {
                        this.Create_Unlocked(false, null, null);
                    }
                    this.CurrentReader_Unlocked.Open(parameters);
                }
            }

            /// <summary>
            /// The reader is captured under the lock but read outside it, so a blocking read does
            /// not hold up Open or Dispose. Returns 0 when no reader exists.
            /// </summary>
            public int Read(char[] buffer, int startIndex, int count)
            {
                ITextSerialPortReader cr;
                lock (this.syncLock)
                {
                    cr = this.CurrentReader_Unlocked;
                }
                if (cr == null) return 0;
                return cr.Read(buffer, startIndex, count);
            }

            public event Action<SerialPortStatus> StatusChanged;
            private void RaiseStatusChanged(SerialPortStatus newStatus)
            {
                this.StatusChanged?.Invoke(newStatus);
            }

            private string _rawPortName;
            /// <summary>
            /// Reads and writes go through Interlocked, so this field is shared across threads
            /// without syncLock.
            /// </summary>
            internal string RawPortName { get => Interlocked.CompareExchange(ref this._rawPortName, null, null); set => Interlocked.Exchange(ref this._rawPortName, value); }
        }

        /// <summary>
        /// Awaits the current listener's background task; completes at once when there is no
        /// session.
        /// </summary>
        public async Task WaitUntilStoppedAsync()
        {
            var bgTask = this.portListener?.BackgroundTask;
            if (bgTask != null)
                await bgTask;
        }

        /// <summary>
        /// Public stop that does nothing when the session is already stopped.
        /// </summary>
        public void BeginStopping()
        {
            if (this.Status != StatusOption.Stopped) 
                BeginStopping(CloseReason.UserAction);
        }
    }
}
