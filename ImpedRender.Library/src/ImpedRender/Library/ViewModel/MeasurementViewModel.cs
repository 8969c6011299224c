/*
 * Runs one electrode-measurement session from button press to saved files. The Start command
 * builds a quadruple order from the sensor count and MaxElectrodeDistance and writes it to disk.
 * BeginReading reads that file back, opens a serial or simulated communicator and hands both to a
 * fresh ReadingViewModel, whose Reading, Read and Stopped events fill measurementData and, at the
 * end, save it or show a warning. Status is kept as an int so it can change atomically across
 * threads. Failed port opens and first-command timeouts retry after a five-second pause, up to ten
 * tries, and StopReading can cancel that pause through the shared serialPortOpenDelayCts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Zennorio.Core;
using ImpedRender.Library.FileFormats;
using ImpedRender.Library.Model;
using ImpedRender.Library.SerialCommunication;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using static ImpedRender.Library.SerialCommunication.SerialCommand;

namespace ImpedRender.Library.ViewModel
{
    public class MeasurementViewModel : PropertyChangedBase, IDisposable
    {
        private readonly SettingsViewModel settingsVM;
        private readonly ProjectViewModel projectVM;
        private readonly LayerViewModel layerVM;

        /// <summary>
        /// Gets a title, filter and starting folder in the constructor.
        /// </summary>
        private readonly OpenFileDialog measurementOrderFileDialog;
        /// <summary>
        /// Called at the end of OnStopped, unless the session is about to retry, so the renderer
        /// picks up newly saved data.
        /// </summary>
        private readonly Action updateRenderData;

        /// <summary>
        /// When false, CreateHardwareCommunicator returns a RandomCommunication instead of opening
        /// PortName.
        /// </summary>
        private bool useSerialPort;

        /// <summary>
        /// Holds a StatusOptions value as an int so Interlocked can read and swap it; use the
        /// Status property or SetStatusWithoutPropertyChange, not this field.
        /// </summary>
        private int currentStatus;

        /// <summary>
        /// Written by TryWriteMeasurementOrder and read back by BeginReading, so both must agree on
        /// its format.
        /// </summary>
        private readonly string measurementOrderFilePath;

        /// <summary>
        /// Filled only when a session finishes with every entry of measurementData present.
        /// </summary>
        private readonly string measurementDataFilePath;
        private readonly string expandedMeasurementDataFilePath;
        private readonly string fullHardwareDataFilePath;

        private ReadingViewModel readingVM;
        private ABMN[] measurementOrder;
        /// <summary>
        /// One slot per measurementOrder entry, at the same index. A null measurements array marks
        /// a slot that has not been read yet, and OnStopped relies on that to decide whether to
        /// save.
        /// </summary>
        private (ABMN ABMN, float[] measurements, int MNVoltageGain, int ABCurrentSensitivity, int MaxABVoltage, int CircuitState, float slope, float value)[] measurementData;
        /// <summary>
        /// Pause before each port-open retry and each first-command-timeout retry.
        /// </summary>
        private static readonly TimeSpan SerialPortOpenDelay = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Percentage from 0 to 100, set by OnReading and reset to 0 by OnStopped.
        /// </summary>
        private int progress;
        /// <summary>
        /// ABMN is a value type, so the nullable value is boxed in a Tuple to let
        /// Interlocked.Exchange swap it as a reference.
        /// </summary>
        private Tuple<ABMN> lastAbmnRead;

        /// <summary>
        /// Shared by the retry pause in BeginReading and by WaitForSerialPortDelay; each new pause
        /// replaces it, and AbortSerialPortOpenDelay cancels whichever is current.
        /// </summary>
        private CancellationTokenSource serialPortOpenDelayCts;

        /// <summary>
        /// Needs a non-empty output directory and non-null collaborators. It subscribes to settings
        /// changes, which Dispose undoes. InitializeMeasurementOrder needs a SensorCount of at
        /// least 4, since a quotient of 0 is rejected by the MaxElectrodeDistance setter.
        /// </summary>
        public MeasurementViewModel(IUIThreadHandler uiHandler, SettingsViewModel settingsViewModel, ProjectViewModel projectViewModel, LayerViewModel layerViewModel, string outputDirectory, Action updateRenderer, ICommand showOptionsWindowCommand) : base(uiHandler)
        {
            if (string.IsNullOrEmpty(outputDirectory))
            {
                throw new ArgumentException("Invalid output directory!");
            }

            this.settingsVM = settingsViewModel ?? throw new ArgumentNullException(nameof(settingsViewModel));
            this.settingsVM.PropertyChanged += OnSettingsViewModelPropertyChanged;
            this.projectVM = projectViewModel ?? throw new ArgumentNullException(nameof(projectViewModel));
            this.layerVM = layerViewModel ?? throw new ArgumentNullException(nameof(layerViewModel));
            this.updateRenderData = updateRenderer ?? throw new ArgumentNullException(nameof(updateRenderer));

            this.InitializeCommands(showOptionsWindowCommand);

            this.measurementOrderFilePath = Path.Combine(outputDirectory, FileNames.MeasurementOrder);

            this.measurementDataFilePath = Path.Combine(outputDirectory, FileNames.MeasurementData);
            this.expandedMeasurementDataFilePath = Path.Combine(outputDirectory, FileNames.ExpandedMeasurementData);
            this.fullHardwareDataFilePath = Path.Combine(outputDirectory, FileNames.FullHardwareData);

            this.measurementOrderFileDialog = new OpenFileDialog();
            this.measurementOrderFileDialog.Title = "Select \"measurement_program.dat\" file...";
            this.measurementOrderFileDialog.Filter = "measurement_program.dat file (*.dat)|*.dat|All files (*.*)|*.*";
            this.measurementOrderFileDialog.InitialDirectory = outputDirectory;

            InitializeMeasurementOrder();

            this.UseSerialPort = GetUseSerialPort();
        }

        /// <summary>
        /// Skip(1) drops the executable path. Any later argument equal to "--VirtualDevice", in any
        /// letter case, switches to simulated data.
        /// </summary>
        private static bool GetUseSerialPort()
        {
            return !Environment.GetCommandLineArgs().Skip(1).Any(arg => string.Equals(
                arg, "--VirtualDevice", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Unsubscribes from the settings view model so it no longer holds this instance through
        /// its event.
        /// </summary>
        public void Dispose()
        {
            this.ClearPropertyChanged();

            this.settingsVM.PropertyChanged -= OnSettingsViewModelPropertyChanged;
        }

        private int maxElectrodeDistance = 1;

        /// <summary>
        /// Stays at 1 or more. A smaller value throws, and the event is raised only when the value
        /// actually changes.
        /// </summary>
        public int MaxElectrodeDistance
        {
            get => this.maxElectrodeDistance;
            set
            {
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException();
                }

                if (this.maxElectrodeDistance != value)
                {
                    this.maxElectrodeDistance = value;
                    this.RaisePropertyChanged(nameof(this.MaxElectrodeDistance));
                }
            }
        }

        /// <summary>
        /// Sets the default distance to a quarter of the sensor count, for example 24 sensors give
        /// 6, and recomputes it whenever the count changes.
        /// </summary>
        private void InitializeMeasurementOrder()
        {
            this.MaxElectrodeDistance = this.layerVM.SensorCount / 4;
            this.layerVM.SensorCountChanged += (() =>
            {
                this.MaxElectrodeDistance = this.layerVM.SensorCount / 4;
                // The setter already raises on a real change, so this extra raise also fires when
                // the new quotient equals the old one.
                this.RaisePropertyChanged(nameof(this.MaxElectrodeDistance));
            });
        }

        /// <summary>
        /// Builds rows of four one-based electrode numbers: for each spacing s from 1 to
        /// MaxElectrodeDistance and each start i, the electrodes are i, i+s, i+2s and i+3s, wrapped
        /// around n and then permuted. That gives n times MaxElectrodeDistance rows. It always
        /// returns true, and file errors propagate to the Start command's catch.
        /// </summary>
        private bool TryWriteMeasurementOrder()
        {
            // Treats a null array as length 0, so applyPerm's length check fails instead of
            // dereferencing null.
            int length<T>(T[] arr)
            {
                return arr == null ? 0 : arr.Length;
            }

            // Output position k takes input element perm[k]-1. With n=8 and s=1, i=0 gives
            // 1,2,3,4, which becomes 1 4 2 3.
            int[] perm = new int[] { 1, 4, 2, 3 };

            void applyPerm<T>(T[] array, T[] result)
            {
                if (length(array) != length(perm) || length(array) != length(result))
                {
                    throw new ArgumentException();
                }

                for (int i = 0; i < array.Length; ++i)
                {
                    result[i] = array[perm[i] - 1];
                }
            }

            List<int[]> sequence = new List<int[]>();
            // Reused for every row. That is possible only because applyPerm copies its values into
            // a new result array before the row is stored.
            int[] quadruple = new int[4];
            int n = this.layerVM.SensorCount;

            for (int s = 1; s <= MaxElectrodeDistance; ++s)
            {
                for (int i = 0; i < n; ++i)
                {
                    for (int j = 0; j < 4; ++j)
                    {
                        // The modulo wraps past the last electrode. With n=8, s=2 and i=7, this
                        // gives 8,2,4,6, which is written as 8 6 2 4.
                        quadruple[j] = ((i + (j * s)) % n) + 1;
                    }

                    int[] result = new int[4];

                    applyPerm(quadruple, result);

                    sequence.Add(result);
                }
            }

            // Overwrites any existing file (append is false) and writes ASCII.
            using (var writer = new StreamWriter(this.measurementOrderFilePath, false, Encoding.ASCII))
            {
                writer.NewLine = "\r\n";

                // Rows are written last to first, so the largest spacing comes first in the file.
                for (int row = sequence.Count - 1; row >= 0; --row)
                {
                    for (int i = 0; i < 4; ++i)
                    {
                        writer.Write(sequence[row][i].ToString(CultureInfo.InvariantCulture));
                        writer.Write(' ');
                    }

                    writer.WriteLine();
                }
            }

            return true;
        }

        public bool UseSerialPort
        {
            get => this.useSerialPort;
            set
            {
                if (this.useSerialPort != value)
                {
                    this.useSerialPort = value;
                    this.RaisePropertyChanged(nameof(this.UseSerialPort));
                }
            }
        }

        /// <summary>
        /// Null when no device has been chosen in settings.
        /// </summary>
        public string PortName => this.settingsVM.LastPrivoToDevice?.PortName;

        /// <summary>
        /// Passes device changes on as PortName changes, since PortName is derived from
        /// LastPrivoToDevice.
        /// </summary>
        private void OnSettingsViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.Equals(e.PropertyName, nameof(this.settingsVM.LastPrivoToDevice), StringComparison.Ordinal))
            {
                this.RaisePropertyChanged(nameof(this.PortName));
            }
        }

        public enum StatusOptions { Disconnected, Opening, Reading, Closing }

        public StatusOptions Status
        {
            // Comparing against int.MinValue, which no status uses, leaves the field untouched and
            // turns CompareExchange into an atomic read.
            get => (StatusOptions)Interlocked.CompareExchange(ref this.currentStatus, int.MinValue, int.MinValue);
            // Only a real change is logged and reported. The notifications and CanExecute
            // refreshes are queued on the UI thread, so callers on reader threads can set Status
            // directly.
            private set
            {
                this.SetStatusWithoutPropertyChange(value, out bool changed);

                if (!changed)
                {
                    return;
                }

                this.projectVM.ReadingLogs.AppendLine($"{nameof(MeasurementViewModel)}: {nameof(this.Status)} == {value}");

                this.uiHandler.BeginInvoke(() =>
                {
                    try
                    {
                        this.RaisePropertyChanged(nameof(this.Status));

                        this.StartCommand.RaiseCanExecuteChanged();
                        this.StopCommand.RaiseCanExecuteChanged();

                        this.RaisePropertyChanged(nameof(this.CanEditParameters));
                        this.RaisePropertyChanged(nameof(this.IsBusy));
                    }
                    catch (Exception e)
                    {
                        ErrorReportSource.CreateFrom(e);
                    }
                });
            }
        }

        /// <summary>
        /// Compare-and-swap loop: it re-reads the current status and retries if another thread
        /// changed it in between. propertyChanged is true only when this call made the swap, and a
        /// value outside StatusOptions throws ArgumentException.
        /// </summary>
        private void SetStatusWithoutPropertyChange(StatusOptions newStatus, out bool propertyChanged)
        {
            if (!Enum.IsDefined(typeof(StatusOptions), newStatus))
            {
                throw new ArgumentException();
            }

            propertyChanged = false;

            while (true)
            {
                StatusOptions oldStatus = this.Status;

                if (oldStatus == newStatus)
                {
                    break;
                }

                if (Interlocked.CompareExchange(ref this.currentStatus, (int)newStatus, (int)oldStatus) != (int)oldStatus)
                {
                    continue;
                }

                propertyChanged = true;
                break;
            }
        }

        public bool IsBusy => this.Status != StatusOptions.Disconnected;

        public DelegateCommand StartCommand { get; private set; }
        public DelegateCommand StopCommand { get; private set; }

        /// <summary>
        /// Start runs only while Disconnected, and Stop only while not Disconnected.
        /// </summary>
        private void InitializeCommands(ICommand showOptionsWindowCommand)
        {
            this.StartCommand = new DelegateCommand(() =>
            {
                try
                {
                    SerialDeviceInfo lastPrivoToDevice = this.settingsVM.LastPrivoToDevice;

                    // With no device chosen, or with a non-BLE device whose COM port is absent,
                    // the options window opens instead of starting.
                    if (lastPrivoToDevice == null || (!lastPrivoToDevice.IsBLE && !BluetoothCaliperViewModel.ComPortExists(lastPrivoToDevice.PortName, caliperOnly: false)))
                    {
                        if (showOptionsWindowCommand.CanExecute(null))
                        {
                            showOptionsWindowCommand.Execute(null);
                        }

                        return;
                    }

                    // The order file is regenerated on every start, so BeginReading always loads
                    // one that matches the current settings.
                    if (this.TryWriteMeasurementOrder())
                    {
                        this.projectVM.ReadingLogs.AppendLine($"{nameof(MeasurementViewModel)}: Start button clicked");

                        this.BeginReading(true);
                    }
                }
                catch (Exception e)
                {
                    ErrorReportSource.CreateFrom(e);
                }
            }, () =>
            {
                return this.Status == StatusOptions.Disconnected;
            });

            this.StopCommand = new DelegateCommand(() =>
            {
                try
                {
                    this.projectVM.ReadingLogs.AppendLine($"{nameof(MeasurementViewModel)}: Stop button clicked");

                    this.StopReading();
                }
                catch (Exception e)
                {
                    ErrorReportSource.CreateFrom(e);
                }
            }, () =>
            {
                return this.Status != StatusOptions.Disconnected;
            });
        }

        /// <summary>
        /// Keeps the last battery reading from a discarded ReadingViewModel, so the display
        /// survives between sessions; it is NaN until a reading exists.
        /// </summary>
        private float oldLastBatteryRead = float.NaN;
        public float LastBatteryRead
        {
            get
            {
                if (this.ReadingVM != null)
                {
                    return this.ReadingVM.LastBatteryRead;
                }

                return this.oldLastBatteryRead;
            }
        }

        /// <summary>
        /// Formats with four decimals and a unit, for example 12.5 becomes "12.5000 V".
        /// </summary>
        public string LastBatteryReadStringValue
        {
            get
            {
                float batteryRead = this.LastBatteryRead;

                if (float.IsNaN(batteryRead))
                {
                    return "NaN";
                }

                return batteryRead.ToString("0.0000", CultureInfo.InvariantCulture) + " V";
            }
        }

        /// <summary>
        /// Forwards only the battery change, and also raises the formatted string that depends on
        /// it.
        /// </summary>
        private void OnReadingVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                if (string.Equals(e.PropertyName, nameof(this.LastBatteryRead), StringComparison.Ordinal))
                {
                    this.RaisePropertyChanged(nameof(this.LastBatteryRead));
                    this.RaisePropertyChanged(nameof(this.LastBatteryReadStringValue));
                }
            }
            catch (Exception ex)
            {
                ErrorReportSource.CreateFrom(ex);
            }
        }

        public ReadingViewModel ReadingVM
        {
            get
            {
                return this.readingVM;
            }
            // The order matters: the old instance's battery value is saved before the old instance
            // is disposed, and the new one is subscribed before it is published. Setting null also
            // goes through this path, disposing the old instance.
            private set
            {
                if (this.readingVM != value)
                {
                    if (this.readingVM != null)
                    {
                        this.oldLastBatteryRead = this.readingVM.LastBatteryRead;

                        this.readingVM.PropertyChanged -= OnReadingVM_PropertyChanged;
                    }

                    // Assigning the value to the property overrides it's value to NaN, so we need to restore it.
                    if (value != null)
                    {
                        value.LastBatteryRead = this.oldLastBatteryRead;

                        value.PropertyChanged += OnReadingVM_PropertyChanged;
                    }

                    this.readingVM?.Dispose();

                    this.readingVM = value;

                    this.RaisePropertyChanged(nameof(this.ReadingVM));
                }
            }
        }

        /// <summary>
        /// Exchange makes the write atomic for readers on other threads; the event is still raised
        /// on the calling thread.
        /// </summary>
        public int Progress
        {
            get => this.progress;
            private set
            {
                if (this.progress != value)
                {
                    Interlocked.Exchange(ref this.progress, value);

                    this.RaisePropertyChanged(nameof(this.Progress));
                }
            }
        }

        public bool CanEditParameters => this.Status == StatusOptions.Disconnected;

        /// <summary>
        /// Nullable Equals compares the values, so setting null twice, or the same quadruple twice,
        /// raises nothing.
        /// </summary>
        public ABMN? LastABMNRead
        {
            get => this.lastAbmnRead?.Item1;
            private set
            {
                if (!this.LastABMNRead.Equals(value))
                {
                    Interlocked.Exchange(ref this.lastAbmnRead, value != null ? Tuple.Create(value.Value) : null);

                    this.RaisePropertyChanged(nameof(this.LastABMNRead));
                }
            }
        }

        /// <summary>
        /// Returns null only when SerialPortOpenException is thrown; that case is logged and
        /// BeginReading turns it into a retry. Other exceptions propagate.
        /// </summary>
        private CommunicationBase CreateHardwareCommunicator()
        {
            if (!this.UseSerialPort)
            {
                return new RandomCommunication(this.projectVM);
            }

            try
            {
                return SerialPortCommunication.Open(this.PortName, this.projectVM);
            }
            catch (SerialPortOpenException e)
            {
                Zennorio.FLog.FLog.Error("Failed to open serial port!", e);

                return null;
            }
        }

        private void ShowFailedToOpenSerialPortMessageBox()
        {
            System.Windows.MessageBox.Show("The specified serial port could not be read from! Please make sure that it is correct, and that it is not currently open in another application.",
                $"Failed to read from {this.PortName}!", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Must be called while Disconnected, otherwise it throws. A Start click resets the try
        /// counter and clears the log. The counter goes up before each attempt, so counts 0 to 9
        /// allow attempts 1 to 10, and the next call gives up.
        /// </summary>
        private void BeginReading(bool fromStartClick, bool keepOldLog = false)
        {
            if (this.Status != StatusOptions.Disconnected)
            {
                throw new InvalidOperationException();
            }

            this.Status = StatusOptions.Opening;

            if (fromStartClick)
            {
                this.NumPortOpenTries = 0;
                this.ReadingVM?.ClearLog();
            }

            // Status is already Opening here, which lets StopReading pass its not-Disconnected
            // check.
            if (!this.CanTryOpenPort)
            {
                this.projectVM.ReadingLogs.AppendLine($"{nameof(MeasurementViewModel)}: maximum number of retries reached");

                ShowFailedToOpenSerialPortMessageBox();

                this.StopReading();

                return;
            }

            this.NumPortOpenTries = this.NumPortOpenTries + 1;

            try
            {
                // A load or validation failure returns straight to Disconnected without
                // StopReading, so there is no retry and the counter is untouched.
                this.measurementOrder = PrivoToMeasurementComponent.LoadMeasurementOrder(measurementOrderFilePath);

                if (!PrivoToMeasurementComponent.IsValidMeasurementOrder(this.measurementOrder, this.layerVM.SensorCount))
                {
                    throw new FormatException("Invalid file format!");
                }
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show(e.Message, "Failed to load \"measurement_program.dat\"!", MessageBoxButton.OK, MessageBoxImage.Error);

                this.measurementOrder = null;

                this.Status = StatusOptions.Disconnected;

                return;
            }

            // The array is reused when the length matches. Every slot is then reset to the unread
            // marker: null measurements, -1 raw settings and NaN values.
            if ((this.measurementData?.Length ?? 0) != this.measurementOrder.Length)
            {
                this.measurementData = new (ABMN ABMN, float[] measurements, int MNVoltageGain, int ABCurrentSensitivity, int MaxABVoltage, int CircuitState, float slope, float value)[this.measurementOrder.Length];
            }

            for (int i = 0; i < this.measurementData.Length; ++i)
            {
                this.measurementData[i] = (default(ABMN), null, -1, -1, -1, -1, float.NaN, float.NaN);
            }

            bool newReadingVM = false;

            // A placeholder instance backed by RandomCommunication gives the "Trying to open" log
            // lines somewhere to go before a real port exists. keepOldLog is forced on so that
            // text is carried into the real instance.
            if (this.ReadingVM == null)
            {
                this.ReadingVM = new ReadingViewModel(this.uiHandler, new RandomCommunication(this.projectVM), this.measurementOrder, this.layerVM.SensorCount, this.projectVM);
                newReadingVM = true;
                keepOldLog = true;
            }

            // On a retry that keeps the log, a blank line separates the attempts.
            if (!newReadingVM && keepOldLog)
            {
                this.readingVM.AppendLog("");
            }

            this.ReadingVM.AppendLog($"Trying to open serial port {this.PortName}... ({this.NumPortOpenTries})");

            CommunicationBase communicationBase = this.CreateHardwareCommunicator();

            if (communicationBase == null)
            {
                this.ReadingVM.AppendLog("Failed to open serial port!");

                // StopReading cancels the pause through AbortSerialPortOpenDelay, and then no
                // retry is made.
                CancellationTokenSource retryDelayCts = new CancellationTokenSource();
                Interlocked.Exchange(ref this.serialPortOpenDelayCts, retryDelayCts)?.Cancel();

                // Status stays Opening during the pause, so Start stays disabled and Stop stays
                // available. After five seconds it is forced to Disconnected without notification,
                // only to satisfy BeginReading's precondition before retrying.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Func<Task>(async () =>
                {
                    try
                    {
                        try
                        {
                            await Task.Delay(SerialPortOpenDelay, retryDelayCts.Token);
                        }
                        catch (TaskCanceledException)
                        {
                            return;
                        }

                        this.SetStatusWithoutPropertyChange(StatusOptions.Disconnected, out _);

                        this.projectVM.ReadingLogs.AppendLine($"{nameof(MeasurementViewModel)}: port open failed, trying again...");

                        this.BeginReading(false, true);
                    }
                    catch (Exception e)
                    {
                        ErrorReportSource.CreateFrom(e);
                    }
                }));

                return;
            }

            this.ReadingVM.AppendLog("Serial port open.");

            // Captured before the assignment below, because replacing ReadingVM disposes the
            // instance that holds this log.
            string messagesToKeep = (keepOldLog ? this.ReadingVM?.Log?.TrimEnd() : null);

            this.ReadingVM = new ReadingViewModel(this.uiHandler, communicationBase, this.measurementOrder, this.layerVM.SensorCount, this.projectVM);

            if (keepOldLog && !string.IsNullOrWhiteSpace(messagesToKeep))
            {
                this.ReadingVM.AppendLog(messagesToKeep);
            }

            // Handlers are attached before Start so no early event is missed.
            this.ReadingVM.Starting += OnStarting;
            this.ReadingVM.Stopped += OnStopped;
            this.ReadingVM.Reading += OnReading;
            this.ReadingVM.Read += OnRead;

            ReadingVM.Start();
        }

        /// <summary>
        /// Throws if already Disconnected. Pushing the counter to its maximum makes any
        /// BeginReading(false) that still runs give up, and a Start click resets it.
        /// </summary>
        private void StopReading()
        {
            if (this.Status == StatusOptions.Disconnected)
            {
                throw new InvalidOperationException();
            }

            this.NumPortOpenTries = MaxRetriesOnPortOpenFailure;

            AbortSerialPortOpenDelay();

            this.ReadingVM?.AbortReading();

            // Clearing ReadingVM disposes the old instance, and that runs on a worker thread so
            // the caller, often the UI thread, is not blocked. A session started meanwhile keeps
            // its own instance.
            ReadingViewModel stoppedReadingVM = this.ReadingVM;
            Task.Run(() =>
            {
                try
                {
                    if (this.ReadingVM == stoppedReadingVM)
                    {
                        this.ReadingVM = null;
                    }
                }
                catch (Exception e)
                {
                    ErrorReportSource.CreateFrom(e);
                }
            });

            // Set at once, without waiting for the worker that clears ReadingVM.
            this.Status = StatusOptions.Disconnected;
        }

        private void OnStarting()
        {
        }

        /// <summary>
        /// Saves only when every slot has measurements. Otherwise it warns, unless the stop was a
        /// first-command timeout, which retries instead. It ends Disconnected unless a retry is
        /// scheduled.
        /// </summary>
        private void OnStopped()
        {
            this.Status = StatusOptions.Closing;

            this.Progress = 0;
            this.LastABMNRead = null;

            bool measurementsIncomplete = false;

            for (int i = 0; i < this.measurementData.Length; ++i)
            {
                if (this.measurementData[i].measurements == null)
                {
                    measurementsIncomplete = true;
                    break;
                }
            }

            if (measurementsIncomplete)
            {
                if (this.ReadingVM == null || this.ReadingVM.TaskStopReason != ReadingViewModel.StopReason.FirstCommandTimeout)
                {
                    // This exception type picks the over-current text instead of the general
                    // unfinished-reading text.
                    bool abCurrentTuningError = this.ReadingVM?.TaskStoppingException is ReadingViewModel.ABCurrentSensitivityTuneFailedException;

                    this.uiHandler.BeginInvoke(() =>
                    {
                        try
                        {
                            string errorStr;

                            if (!abCurrentTuningError)
                            {
                                errorStr = "The measurements were not finished, no data was saved. If you wish to continue, please start again, and finish a complete reading.";
                            }
                            else
                            {
                                errorStr = "The measurement has been interrupted due to the electric current being too high.";
                            }

                            System.Windows.MessageBox.Show(errorStr, "Measurements not saved!", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        catch (Exception e)
                        {
                            ErrorReportSource.CreateFrom(e);
                        }
                    });

                    if (!this.uiHandler.IsOnUIThread)
                    {
                        this.uiHandler.Wait();
                    }
                }
            }
            else
            {
                // MeasurementOneBasedIndexR is one-based, hence the minus one, and every slot is
                // non-null here because of the check above.
                float[] fixedMDats = this.measurementData.Select(md => md.measurements[ReadingViewModel.MeasurementOneBasedIndexR - 1]).ToArray();

                PrivoToMeasurementComponent.WriteFixedMeasurementDataDat(ref fixedMDats, this.measurementDataFilePath);
                
                using (var writer = new StreamWriter(this.expandedMeasurementDataFilePath, false, Encoding.ASCII))
                {
                    writer.NewLine = "\r\n";

                    writer.Write("A B M N");
                    writer.Write(" Vd1p It1p Vd1n It1n Vd2p It2p Vd2n It2n Vda Ita Ka Roa MaxABVoltage_Measured ABResistance");
                    writer.Write(" MNVoltageGain_Raw ABCurrentSensitivity_Raw Divider_Raw vAbsMax iAbsMax");
                    writer.WriteLine(" MNVoltageGain_Display ABCurrentSensitivity_Display MaxABVoltage_Display");
                    foreach (var md in this.measurementData)
                    {
                        // Each row holds the quadruple, every measurement value in round-trip "R"
                        // format, the raw gain, sensitivity, circuit state, slope and value, and
                        // then three display values.
                        writer.Write(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3}", md.ABMN.A, md.ABMN.B, md.ABMN.M, md.ABMN.N));

                        for (int i = 0; i < md.measurements.Length; ++i)
                        {
                            writer.Write(' ');
                            writer.Write(md.measurements[i].ToString("R", CultureInfo.InvariantCulture));
                        }

                        writer.Write(string.Format(CultureInfo.InvariantCulture, " {0} {1} {2} {3} {4}", md.MNVoltageGain, md.ABCurrentSensitivity, md.CircuitState, md.slope, md.value));
                        writer.WriteLine(string.Format(CultureInfo.InvariantCulture, " {0} {1} {2}",
                            fromRawToDisplayParameter(md.MNVoltageGain, SetMNVoltageGain.AllInAscendingOrder),
                            fromRawToDisplayParameter(md.ABCurrentSensitivity, SetABCurrentSensitivity.AllInAscendingOrder),
                            fromRawToDisplayParameter(md.MaxABVoltage, SetMaxABVoltage.AllInAscendingOrder)));
                    }
                }

                // Any earlier full hardware data file is removed after a complete save.
                if (File.Exists(this.fullHardwareDataFilePath))
                {
                    File.Delete(this.fullHardwareDataFilePath);
                }
            }

            // Maps a raw setting to its display value through the command table. First throws
            // InvalidOperationException when no command has that raw value.
            int fromRawToDisplayParameter(int rawParameter, IList<SerialCommand.EncodedSerialCommand> commands)
            {
                return commands.First(t => t.RawParameter == rawParameter).DisplayParameter;
            }

            // After a first-command timeout this thread blocks for the retry pause. A Stop during
            // the pause cancels it and falls through to the normal ending instead of retrying.
            if (this.ReadingVM != null && this.ReadingVM.TaskStopReason == ReadingViewModel.StopReason.FirstCommandTimeout)
            {
                this.WaitForSerialPortDelay(out bool cancelled);

                if (!cancelled)
                {
                    this.Status = StatusOptions.Disconnected;

                    this.projectVM.ReadingLogs.AppendLine($"{nameof(MeasurementViewModel)}: the device did not respond to the first command, trying again...");

                    this.uiHandler.BeginInvoke(() =>
                    {
                        try
                        {
                            // Queued on the UI thread, so the retry's message boxes and property
                            // changes happen there.
                            this.BeginReading(false, true);
                        }
                        catch (Exception e)
                        {
                            ErrorReportSource.CreateFrom(e);
                        }
                    });

                    return;
                }
            }

            // Also reached after an incomplete or cancelled session, so listeners refresh in every
            // non-retry case.
            this.updateRenderData.Invoke();
            this.RaisePropertyChanged(nameof(this.NumMeasurements));

            SoundQueue.BeginPlayDing();

            this.Status = StatusOptions.Disconnected;
        }

        /// <summary>
        /// Replaces the shared token source, so a newer pause cancels and disposes an older one. It
        /// then blocks synchronously, and cancelled reports whether StopReading or a newer pause
        /// cut the wait short.
        /// </summary>
        private void WaitForSerialPortDelay(out bool cancelled)
        {
            CancellationTokenSource cts = new CancellationTokenSource();
            CancellationTokenSource oldCts = Interlocked.Exchange(ref this.serialPortOpenDelayCts, cts);

            if (oldCts != null)
            {
                oldCts.Cancel();
                oldCts.Dispose();
            }

            cancelled = false;

            try
            {
                Task.Delay(SerialPortOpenDelay, cts.Token).GetAwaiter().GetResult();
            }
            catch (TaskCanceledException)
            {
                cancelled = true;
            }
        }

        /// <summary>
        /// Reads the current source atomically and cancels it without replacing it, so a later wait
        /// creates its own source.
        /// </summary>
        private void AbortSerialPortOpenDelay()
        {
            Interlocked.CompareExchange(ref this.serialPortOpenDelayCts, null, null)?.Cancel();
        }

        private const int MaxRetriesOnPortOpenFailure = 10;
        private int _numPortOpenTries;

        private int NumPortOpenTries
        {
            get
            {
                return Interlocked.CompareExchange(ref this._numPortOpenTries, 0, 0);
            }
            set
            {
                Interlocked.Exchange(ref this._numPortOpenTries, value);
            }
        }

        /// <summary>
        /// False after ten counted attempts, or at once after StopReading.
        /// </summary>
        private bool CanTryOpenPort => this.NumPortOpenTries < MaxRetriesOnPortOpenFailure;

        /// <summary>
        /// Integer percentage, floored and clamped: index 30 of 120 gives 25.
        /// </summary>
        private void OnReading(int index, ABMN e)
        {
            this.Status = StatusOptions.Reading;
            this.Progress = Math.Max(0, Math.Min(100, (index * 100) / this.measurementOrder.Length));
            this.LastABMNRead = e;
        }

        /// <summary>
        /// A negative value in the R column stops the session after a warning that names the
        /// quadruple, and the slot stays null so nothing is saved. The check is skipped while a
        /// debugger is attached.
        /// </summary>
        private void OnRead(int index, ABMN e, float[] measurements)
        {
            if (!Debugger.IsAttached && measurements[ReadingViewModel.MeasurementOneBasedIndexR - 1] < 0)
            {
                this.uiHandler.BeginInvoke(() =>
                {
                    System.Windows.MessageBox.Show($"There was an issue with the last measurement. Please check that all sensors, clips and cables are properly attached.\r\n\r\nThe most likely source of the problem, are the sensors used most recently (A={e.A}, B={e.B}, M={e.M}, N={e.N}).", "Bad measurement", MessageBoxButton.OK, MessageBoxImage.Error);
                });

                if (!this.uiHandler.IsOnUIThread)
                {
                    this.uiHandler.Wait();
                }

                this.StopReading();
                return;
            }

            // Stores the raw device settings in force for this reading, with circuit state 0 and
            // NaN slope and value.
            this.measurementData[index] = (
                e,
                measurements,
                this.ReadingVM.RawMNVoltageGain,
                this.ReadingVM.RawABCurrentSensitivity,
                this.ReadingVM.RawMaxABVoltage,
                0,
                float.NaN,
                float.NaN
            );
        }

        /// <summary>
        /// The array type is always written as the same fixed string; only the distance varies.
        /// </summary>
        public void SaveTo(JObject obj)
        {
            obj["selectedArrayType"] = "wenner alpha";
            obj["maxElectrodeDistance"] = this.MaxElectrodeDistance;
        }

        public void LoadFrom(JObject obj)
        {
            // Goes through the setter, so a stored value below 1 throws
            // ArgumentOutOfRangeException.
            MaxElectrodeDistance = (int)obj["maxElectrodeDistance"];
        }

        internal void OnProjectLoaded()
        {
            this.RaisePropertyChanged(nameof(this.NumMeasurements));
        }

        /// <summary>
        /// Counted by the layer's measurement component, not from measurementData, so it reflects
        /// the saved data.
        /// </summary>
        public int NumMeasurements => this.layerVM.MeasurementComponent.GetMeasurementCount();
    }
}
