/*
 * Runs one measurement session against serial hardware on a background task. Start launches
 * TalkToHardware, which sends a first command under a timeout and calibrates AB voltage, MN gain
 * and AB current sensitivity. It then works through measurementOrder, reading the battery, setting
 * A, B, M and N, and fetching measurements for each entry, raising events as it goes. The first
 * stop reason is recorded atomically and is never overwritten. AbortReading and Dispose share one
 * cancellation source. Observable state is guarded by syncLock, and every log line goes to both
 * this object's log and the project's reading log.
 */
using System;
using System.Linq;
using System.Text;
using Zennorio.Core;
using ImpedRender.Library.Model;
using ImpedRender.Library.SerialCommunication;
using System.Threading.Tasks;
using System.Globalization;
using System.Threading;

namespace ImpedRender.Library.ViewModel
{
    /// <summary>
    /// Each instance runs at most one reading task: Start throws once a task exists, even after
    /// that task has finished, so a new run needs a new instance.
    /// </summary>
    public class ReadingViewModel : PropertyChangedBase, IDisposable
    {
        /// <summary>
        /// Starting, Stopped, Reading and Read are raised on the worker thread that runs
        /// TalkToHardware, not on the caller's thread.
        /// </summary>
        public event Action Starting;
        public event Action Stopped;
        /// <summary>
        /// Reading is raised before each entry is measured, and Read after it, with the same index
        /// and the returned numbers.
        /// </summary>
        public event Action<int, ABMN> Reading;
        public event Action<int, ABMN, float[]> Read;

        /// <summary>
        /// These are one-based positions in the measurement array, so the code subtracts 1: U at 9
        /// reads measurement[8].
        /// </summary>
        public const int MeasurementOneBasedIndexR = 12;
        public const int MeasurementOneBasedIndexU = 9;
        public const int MeasurementOneBasedIndexI = 10;

        private readonly ProjectViewModel projectVM;
        private bool isDisposed;
        private readonly ABMN[] measurementOrder;
        private readonly int sensorCount;
        /// <summary>
        /// If the link implements IDisposable, TalkToHardware disposes it in its finally block, so
        /// it cannot be reused after a run.
        /// </summary>
        private CommunicationBase hardware;
        private readonly object syncLock = new object();
        /// <summary>
        /// Tuning compares this limit with the largest absolute value at positions 0, 2, 4 and 6.
        /// Gain tuning divides it by the gain's display parameter: for a display parameter of 10
        /// the limit becomes 400.
        /// </summary>
        private const float threshold = 4000;
        /// <summary>
        /// Sensitivity tuning divides this by the display parameter and then by 200: for a display
        /// parameter of 23 the limit is 4600 / 23 / 200 = 1.
        /// </summary>
        private const float thresholdABCurrentSensitivity = 8 * 575;
        /// <summary>
        /// These indexes point into the AllInAscendingOrder lists chosen by calibration, and the
        /// calibration summary line reads them.
        /// </summary>
        private int currentVoltageCommandIndex;
        private int currentGainCommandIndex;
        private int currentSensitivityCommandIndex;
        private float lastBatteryRead = float.NaN;
        private int lastIndexRead = -1;
        /// <summary>
        /// AbortReading, Dispose and TryExecute share this source; it is cancelled at most once and
        /// never reset.
        /// </summary>
        private readonly CancellationTokenSource cancelButtonCts = new CancellationTokenSource();
        private Task task;
        /// <summary>
        /// The reason is held as an int so Interlocked can read and set it; it starts at BeforeStop
        /// so the first TrySetStopReason call wins.
        /// </summary>
        private int stopReason;
        private Exception _taskStoppingException;

        public ReadingViewModel(IUIThreadHandler uiHandler, CommunicationBase hw, ABMN[] array, int numSensors, ProjectViewModel projectViewModel)
            : base(uiHandler)
        {
            if (!PrivoToLayerComponent.IsValidSensorCount(numSensors))
                throw new ArgumentOutOfRangeException(nameof(numSensors));
            this.measurementOrder = array ?? throw new ArgumentNullException(nameof(array));
            this.sensorCount = numSensors;
            this.hardware = hw ?? throw new ArgumentNullException(nameof(hw));
            this.stopReason = (int)StopReason.BeforeStop;
            projectVM = projectViewModel ?? throw new ArgumentNullException(nameof(projectViewModel));
        }

        /// <summary>
        /// Only the first caller, chosen under the lock by isDisposing, tears down; a concurrent
        /// caller returns at once, possibly before that teardown has finished.
        /// </summary>
        public void Dispose()
        {
            bool canDispose = false;
            lock (syncLock)
            {
                if (!isDisposing)
                {
                    canDispose = true;
                    isDisposing = true;
                }
            }
            if (canDispose)
            {
                cancelButtonCts.Cancel();
                // The wait lets TalkToHardware's finally block run, disposing the link and raising
                // Stopped, before the handlers are cleared below.
                if (task != null && !task.IsCompleted)
                    task.GetAwaiter().GetResult();
                cancelButtonCts.Dispose();
                task?.Dispose();

                Starting = null;
                Stopped = null;
                Reading = null;
                Read = null;
                ClearPropertyChanged();
                // isDisposed is set only after the wait, because the worker's Raw property setters
                // call ThrowIfDisposed and would throw if it were set earlier.
                lock (syncLock)
                {
                    isDisposed = true;
                }
            }
        }

        /// <summary>
        /// This reads isDisposed without taking the lock itself, because each caller already holds
        /// syncLock.
        /// </summary>
        private void ThrowIfDisposed()
        {
            if (isDisposed)
                throw new ObjectDisposedException(null);
        }

        /// <summary>
        /// Each first command gets its own token source with this timeout, so cancellation from
        /// AbortReading does not reach these sends.
        /// </summary>
        private static readonly TimeSpan FirstCommandTimeout = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Any response that is not Success returns false. Error is recorded only when the send was
        /// not cancelled, so after an abort the reason stays UserAction. If Dispose cancelled
        /// without recording a reason, it stays BeforeStop.
        /// </summary>
        private bool TryExecute(SerialCommand command, out RawSerialResponse response)
        {
            bool isCancelled;
            response = hardware.Send(command, cancelButtonCts?.Token, out isCancelled);
            if (command.CheckResponse(response) != SerialCommand.ResponseReadability.Success)
            {
                if (!isCancelled)
                    TrySetStopReason(StopReason.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// A failed send is recorded as FirstCommandTimeout if the timeout cancelled it, and as
        /// Error otherwise.
        /// </summary>
        private bool TryExecuteFirstCommand(SerialCommand command, out RawSerialResponse response)
        {
            using (CancellationTokenSource cts = new CancellationTokenSource(FirstCommandTimeout))
            {
                response = hardware.Send(command, cts.Token, out var isCancelled);
                if (command.CheckResponse(response) != SerialCommand.ResponseReadability.Success)
                {
                    TrySetStopReason(isCancelled ? StopReason.FirstCommandTimeout : StopReason.Error);
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Each early return leaves the stop reason as the failing Try method recorded it; Finished
        /// is attempted only after the loop has ended.
        /// </summary>
        private void TalkToHardware()
        {
            try
            {
                AppendLog("// Initializing hardware...");
                Starting?.Invoke();
                // Wait UART modules to start up
                Thread.Sleep(TimeSpan.FromSeconds(2));

                RawSerialResponse response;
                // Sending SetFalse matches DefaultDividerEnabled being false, which is the value
                // the next log line prints.
                var currentSerialCommand = SerialCommand.SetDividerEnabled.SetFalse;
                if (TryExecuteFirstCommand(currentSerialCommand, out response))
                    AppendLog($"set DividerEnabled: {DefaultDividerEnabled}");
                else
                    return;
                AppendLog();

                if (!TryCalibrateHardware(out response))
                    return;

                // Start reading
                AppendLog("// Reading...");
                // Cancellation is checked only after an entry is fully read, unless a cancelled
                // send makes a Try method return false first.
                for (int i = 0; i < measurementOrder.Length; i++)
                {
                    // set up
                    ABMN abmn = measurementOrder[i];
                    Reading?.Invoke(i, abmn);

                    #region commmunications
                    if (!TryReadBattery(out response))
                        return;
                    if (!TrySetABMN(abmn, out response))
                        return;
                    float[] measurements;
                    if (TryExecute(SerialCommand.GetMeasurements, out response))
                    {
                        measurements = response.GetNumbers();
                        AppendLog("get measurements: " + ToString(measurements));
                    }
                    else
                        return;
                    #endregion
                    Read?.Invoke(i, abmn, measurements);

                    // LastIndexRead advances only after Read has been raised for that index.
                    LastIndexRead = i;
                    AppendLog($"// line; MNVoltageGain; MaxABVoltage; DividerEnabled = {i}; {RawMNVoltageGain}; {RawMaxABVoltage}; {(DefaultDividerEnabled ? 1 : 0)}");
                    AppendLog();
                    // After a break, Finished is attempted, but if AbortReading already recorded
                    // UserAction that reason is kept.
                    if (cancelButtonCts.IsCancellationRequested)
                        break;
                }
                TrySetStopReason(StopReason.Finished);
            }
            catch (Exception ex)
            {
                // If an earlier reason was already recorded, this exception is not stored in
                // TaskStoppingException.
                TrySetStopReason(StopReason.Error, ex);
                AppendLog();
                AppendLog("Error:");
                AppendLog(ex.ToString());
                AppendLog();
                // Only the sensitivity tuning failure is passed with doReport false and a fixed
                // text as the third argument; every other exception gets doReport true and null.
                bool doReport = !(ex is ABCurrentSensitivityTuneFailedException);
                string email = doReport ? null : "no gui (AB current sensitivity tune failed)";
                ErrorReportSource.CreateFrom(ex, doReport, email);
            }
            finally
            {
                // The finally block also runs on each early return, and the link is disposed
                // before Stopped handlers run.
                AppendLog("// Closing... (reason: " + TaskStopReason + ")");
                (hardware as IDisposable)?.Dispose();
                Stopped?.Invoke();
                AppendLog("// Closed (reason: " + TaskStopReason + ")");
            }
        }

        /// <summary>
        /// The four commands are sent in A, B, M, N order; the first failure stops the sequence, so
        /// later electrodes are not sent.
        /// </summary>
        private bool TrySetABMN(ABMN e, out RawSerialResponse response)
        {
            if (TryExecute(SerialCommand.SetA(e.A), out response))
                AppendLog($"set A: {e.A}");
            else
                return false;
            if (TryExecute(SerialCommand.SetB(e.B), out response))
                AppendLog($"set B: {e.B}");
            else
                return false;
            if (TryExecute(SerialCommand.SetM(e.M), out response))
                AppendLog($"set M: {e.M}");
            else
                return false;
            if (TryExecute(SerialCommand.SetN(e.N), out response))
                AppendLog($"set N: {e.N}");
            else
                return false;
            return true;
        }

        /// <summary>
        /// Order matters: the voltage is tuned at the lowest gain, gain tuning starts from index 0,
        /// and sensitivity is tuned at the chosen gain. Random data skips all of this and returns
        /// an empty response.
        /// </summary>
        private bool TryCalibrateHardware(out RawSerialResponse response)
        {
            if (hardware is RandomCommunication)
            {
                AppendLog("// Calibration skipped for randomly generated data.");
                AppendLog();
                response = RawSerialResponse.Empty;
                return true;
            }

            // gain
            currentGainCommandIndex = 0;

            AppendLog("// Beginning calibration...");
            // set up for arbitrary reasons
            if (!TrySetABMN(new ABMN(1, 4, 2, 3), out response))
                return false;

            AppendLog();
            AppendLog("// Tuning MaxABVoltage...");
            // set maximum voltage threshold
            if (!TryTuneABVoltage(out response))
                return false;

            AppendLog();
            AppendLog("// Tuning MNVoltageGain...");
            if (!TryTuneMNVoltageGain(currentGainCommandIndex, out response))
                return false;

            AppendLog();
            AppendLog("// Tuning ABCurrentSensitivity...");
            if (!TryTuneABCurrentSensitivity(out response))
                return false;

            AppendLog();
            // The summary line indexes the three ascending lists with the indexes that tuning left
            // behind.
            AppendLog(FormattableString.Invariant($"Calibration: AB voltage = {SerialCommand.SetMaxABVoltage.AllInAscendingOrder[currentVoltageCommandIndex].DisplayParameter} V; MN voltage gain = {SerialCommand.SetMNVoltageGain.AllInAscendingOrder[currentGainCommandIndex].DisplayParameter}; AB current sensitivity = {SerialCommand.SetABCurrentSensitivity.AllInAscendingOrder[currentSensitivityCommandIndex].DisplayParameter}"));
            AppendLog();

            return true;
        }

        /// <summary>
        /// TalkToHardware catches this and reports it with doReport false.
        /// </summary>
        public class ABCurrentSensitivityTuneFailedException : Exception
        {
            public ABCurrentSensitivityTuneFailedException()
                : base("Even the lowest sensitivity yields way too large current")
            {
            }
        }

        /// <summary>
        /// This first sends the gain at currentGainCommandIndex, which is 0 after calibration
        /// setup. It then tries voltages from highest to lowest, keeping the first whose largest
        /// absolute even-position value is below 4000. For example, readings of 5000 at the top
        /// voltage and 3000 at the next choose index Count - 2.
        /// </summary>
        private bool TryTuneABVoltage(out RawSerialResponse response)
        {
            var encodedSerialCommand = SerialCommand.SetMNVoltageGain.AllInAscendingOrder[currentGainCommandIndex];
            if (TryExecute(encodedSerialCommand, out response))
            {
                RawMNVoltageGain = encodedSerialCommand.RawParameter;
                AppendLog($"set MNVoltageGain: {encodedSerialCommand.DisplayParameter}");
            }
            else
                return false;

            // descendingly find the first good voltage, which ensures a small MN voltage

            for (int i = SerialCommand.SetMaxABVoltage.AllInAscendingOrder.Count - 1; i >= 0; i--)
            {
                encodedSerialCommand = SerialCommand.SetMaxABVoltage.AllInAscendingOrder[i];
                if (TryExecute(encodedSerialCommand, out response))
                {
                    // RawMaxABVoltage follows every voltage tried, not just the one finally
                    // chosen.
                    RawMaxABVoltage = encodedSerialCommand.RawParameter;
                    AppendLog($"set MaxABVoltage: {encodedSerialCommand.DisplayParameter}");
                }
                else
                    return false;
                float[] measurement;
                if (TryExecute(SerialCommand.GetMeasurements, out response))
                {
                    measurement = response.GetNumbers();
                    AppendLog("get measurements: " + ToString(measurement));
                }
                else
                    return false;

                var maxMN = new[] { 0, 2, 4, 6 }.Select(j => Math.Abs(measurement[j])).Max();
                AppendLog($"Trying AB voltage: {encodedSerialCommand.DisplayParameter} V. Measured MN voltage: {maxMN.ToString("R", CultureInfo.InvariantCulture)} mV.");
                if (maxMN < threshold)
                {
                    currentVoltageCommandIndex = i;
                    return true;
                }
            }

            throw new NotImplementedException("If we reach here, which is unlikely, then we should start it over again, but with the voltage divider on.");
        }

        /// <summary>
        /// Gains are tried upward by recursion, at most once per list entry. At gain g with display
        /// parameter d, the limit is 4000 / d. If the largest absolute even-position value reaches
        /// the limit, g - 1 is chosen. Otherwise, the last gain is chosen if g was the last, g is
        /// kept if measurement[8] reaches the limit, and g + 1 is tried in any other case.
        /// </summary>
        private bool TryTuneMNVoltageGain(int gainCommandIndex, out RawSerialResponse response)
        {
            var encodedSerialCommand = SerialCommand.SetMNVoltageGain.AllInAscendingOrder[gainCommandIndex];
            AppendLog("Trying MN voltage gain: " + encodedSerialCommand.DisplayParameter.ToString(CultureInfo.InvariantCulture));
            if (TryExecute(encodedSerialCommand, out response))
            {
                RawMNVoltageGain = encodedSerialCommand.RawParameter;
                AppendLog($"set MNVoltageGain: {encodedSerialCommand.DisplayParameter}");
            }
            else
                return false;
            float[] measurement;
            if (TryExecute(SerialCommand.GetMeasurements, out response))
            {
                measurement = response.GetNumbers();
                AppendLog("get measurements: " + ToString(measurement));
            }
            else
                return false;
            // For example, with d = 10 and a maximum of 500, 500 >= 400, so the previous gain is
            // chosen. The hardware, however, still holds gain g until sensitivity tuning sends the
            // chosen gain again.
            if (new[] { 0, 2, 4, 6 }.Select(j => Math.Abs(measurement[j])).Max() >= threshold / encodedSerialCommand.DisplayParameter)
            {
                gainCommandIndex--;
                if (gainCommandIndex < 0)
                {
                    // If we reach here, which is unlikely, then we should try to set AB voltage even lower and start it over again.
                    throw new NotImplementedException("Very unlikely. In such a case we should try to set AB voltage even lower and start it over again.");
                }
                currentGainCommandIndex = gainCommandIndex;
                return true;
            }
            gainCommandIndex++;
            if (gainCommandIndex == SerialCommand.SetMNVoltageGain.AllInAscendingOrder.Count)
            {
                // We have checked the strongest gain.
                currentGainCommandIndex = gainCommandIndex - 1;
                return true;
            }
            // The measured voltage is checked against the same limit; if it reaches it, the
            // current gain is kept and no higher gain is tried.
            if (measurement[MeasurementOneBasedIndexU - 1] >= threshold / encodedSerialCommand.DisplayParameter)
            {
                currentGainCommandIndex = gainCommandIndex - 1;
                return true;
            }
            return TryTuneMNVoltageGain(gainCommandIndex, out response);
        }

        /// <summary>
        /// The chosen gain is sent again because gain tuning can leave the hardware at a rejected
        /// gain. Sensitivities are then tried from highest to lowest, keeping the first where the
        /// largest absolute odd-position value is below 4600 / d / 200. If even the lowest
        /// sensitivity fails, this throws.
        /// </summary>
        private bool TryTuneABCurrentSensitivity(out RawSerialResponse response)
        {
            var encodedSerialCommand = SerialCommand.SetMNVoltageGain.AllInAscendingOrder[currentGainCommandIndex];
            if (TryExecute(encodedSerialCommand, out response))
            {
                RawMNVoltageGain = encodedSerialCommand.RawParameter;
                AppendLog($"set MNVoltageGain: {encodedSerialCommand.DisplayParameter}");
            }
            else
                return false;

            // descendingly find the first good sensitivity, which ensures the current is small

            for (int i = SerialCommand.SetABCurrentSensitivity.AllInAscendingOrder.Count - 1; i >= 0; i--)
            {
                encodedSerialCommand = SerialCommand.SetABCurrentSensitivity.AllInAscendingOrder[i];
                if (TryExecute(encodedSerialCommand, out response))
                {
                    RawABCurrentSensitivity = encodedSerialCommand.RawParameter;
                    AppendLog($"set ABCurrentSensitivity: {encodedSerialCommand.DisplayParameter}");
                }
                else
                    return false;
                float[] measurement;
                if (TryExecute(SerialCommand.GetMeasurements, out response))
                {
                    measurement = response.GetNumbers();
                    AppendLog("get measurements: " + ToString(measurement));
                }
                else
                    return false;

                var maxI = new[] { 1,3,5,7 }.Select(j => Math.Abs(measurement[j])).Max();
                AppendLog($"Trying AB current sensitivity: {encodedSerialCommand.DisplayParameter}. Measured AB current: {maxI.ToString("R", CultureInfo.InvariantCulture)} mA.");
                if (maxI < thresholdABCurrentSensitivity / encodedSerialCommand.DisplayParameter / 200)
                {
                    currentSensitivityCommandIndex = i;
                    return true;
                }
            }

            throw new ABCurrentSensitivityTuneFailedException();
        }

        /// <summary>
        /// A null array gives null and an empty array gives an empty string; values use invariant
        /// round-trip formatting and are joined by "; ".
        /// </summary>
        private static string ToString(float[] arr)
        {
            if (arr == null)
                return null;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < arr.Length; i++)
            {
                if (i != 0)
                    sb.Append("; ");
                sb.Append(arr[i].ToString("R", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// This goes through the first-command path, so every battery read has its own 3-second
        /// timeout, can record FirstCommandTimeout, and ignores the shared cancel token.
        /// </summary>
        private bool TryReadBattery(out RawSerialResponse response)
        {
            if (TryExecuteFirstCommand(SerialCommand.GetBattery, out response))
            {
                var battery = response.GetFirstNumber();
                // Unlike the invariant formatting elsewhere, this interpolation formats the value
                // with the current culture.
                AppendLog($"get Battery: {battery:R}");
                LastBatteryRead = battery;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The check and the assignment both happen under syncLock, so concurrent calls cannot
        /// start two tasks.
        /// </summary>
        public void Start()
        {
            lock (syncLock)
            {
                ThrowIfDisposed();
                if (task != null)
                    throw new InvalidOperationException();
                // Starts reading from the hardware.
                task = Task.Factory.StartNew(TalkToHardware);
                RaisePropertyChanged(nameof(Task));
            }
        }

        public Task Task
        {
            get
            {
                lock (syncLock)
                {
                    ThrowIfDisposed();
                    return task;
                }
            }
        }

        /// <summary>
        /// UserAction is recorded before cancelling, so it becomes the stop reason unless another
        /// reason was already recorded.
        /// </summary>
        public void AbortReading()
        {
            lock (syncLock)
            {
                ThrowIfDisposed();
                TrySetStopReason(StopReason.UserAction);
                cancelButtonCts.Cancel();
            }
        }

        /// <summary>
        /// No stored value is ever -1, so the exchange never replaces anything and serves as an
        /// atomic read.
        /// </summary>
        public StopReason TaskStopReason => (StopReason)Interlocked.CompareExchange(ref stopReason, -1, -1);

        /// <summary>
        /// With null as both values, the exchange changes nothing and only returns the current
        /// reference atomically.
        /// </summary>
        public Exception TaskStoppingException => Interlocked.CompareExchange(ref _taskStoppingException, null, null);

        private void TrySetStopReason(StopReason newStopReason, Exception errorException = null)
        {
            if (errorException != null && newStopReason != StopReason.Error)
                throw new ArgumentException("Exceptions can only be specified for StopReason.Error!");
            // Only the first reason recorded after BeforeStop is kept, so an Error raised while a
            // user abort is being processed cannot replace UserAction. Finished at the end of a
            // loop likewise never replaces an earlier reason. The exception goes with its reason.
            if (Interlocked.CompareExchange(ref stopReason, (int)newStopReason, (int)StopReason.BeforeStop) == (int)StopReason.BeforeStop)
                Interlocked.Exchange(ref _taskStoppingException, errorException);
        }

        /// <summary>
        /// BeforeStop is 0, the initial stored value, and means no reason has been recorded yet.
        /// </summary>
        public enum StopReason
        {
            BeforeStop,
            Finished,
            UserAction,
            Error,
            FirstCommandTimeout,
        }

        public float LastBatteryRead
        {
            get
            {
                lock (syncLock)
                {
                    return lastBatteryRead;
                }
            }
            set
            {
                lock (syncLock)
                {
                    // This check compares NaN explicitly, because NaN != NaN is always true. An
                    // event is raised for NaN to a number, for a number to a different number and
                    // for a number to NaN, but not for NaN to NaN.
                    if ((float.IsNaN(lastBatteryRead) && !float.IsNaN(value)) || (!float.IsNaN(lastBatteryRead) && (lastBatteryRead != value || float.IsNaN(value))))
                    {
                        lastBatteryRead = value;
                        RaisePropertyChanged(nameof(LastBatteryRead));
                    }
                }
            }
        }

        /// <summary>
        /// This holds -1 until the first Read has been raised.
        /// </summary>
        public int LastIndexRead
        {
            get
            {
                lock (syncLock)
                {
                    return lastIndexRead;
                }
            }
            private set
            {
                lock (syncLock)
                {
                    if (lastIndexRead != value)
                    {
                        lastIndexRead = value;
                        RaisePropertyChanged(nameof(LastIndexRead));
                    }
                }
            }
        }

        /// <summary>
        /// The per-line log prints this constant as 1 or 0, not a value read back from the
        /// hardware.
        /// </summary>
        public const bool DefaultDividerEnabled = false;

        private int rawMNVoltageGain;

        /// <summary>
        /// Unlike Log, LastBatteryRead and LastIndexRead, the three Raw properties throw
        /// ObjectDisposedException once disposed, in both the getter and the setter.
        /// </summary>
        public int RawMNVoltageGain
        {
            get
            {
                lock (syncLock)
                {
                    ThrowIfDisposed();
                    return rawMNVoltageGain;
                }
            }
            private set
            {
                lock (syncLock)
                {
                    ThrowIfDisposed();
                    if (rawMNVoltageGain != value)
                    {
                        rawMNVoltageGain = value;
                        RaisePropertyChanged(nameof(RawMNVoltageGain));
                    }
                }
            }
        }

        private int rawABCurrentSensitivity;

        public int RawABCurrentSensitivity
        {
            get
            {
                lock (syncLock)
                {
                    ThrowIfDisposed();
                    return rawABCurrentSensitivity;
                }
            }
            private set
            {
                lock (syncLock)
                {
                    ThrowIfDisposed();
                    if (rawABCurrentSensitivity != value)
                    {
                        rawABCurrentSensitivity = value;
                        RaisePropertyChanged(nameof(RawABCurrentSensitivity));
                    }
                }
            }
        }

        /// <summary>
        /// The start value of 25 is what the per-line log reports when calibration is skipped for
        /// random data.
        /// </summary>
        private int rawMaxABVoltage = 25;

        public int RawMaxABVoltage
        {
            get
            {
                lock (syncLock)
                {
                    ThrowIfDisposed();
                    return rawMaxABVoltage;
                }
            }
            private set
            {
                lock (syncLock)
                {
                    ThrowIfDisposed();
                    if (rawMaxABVoltage != value)
                    {
                        rawMaxABVoltage = value;
                        RaisePropertyChanged(nameof(RawMaxABVoltage));
                    }
                }
            }
        }

        /// <summary>
        /// Every appended line is concatenated into this string, so it grows for the whole run
        /// until ClearLog.
        /// </summary>
        private string log = string.Empty;
        private bool isDisposing;

        public string Log
        {
            get
            {
                lock (syncLock)
                {
                    return log;
                }
            }
        }

        /// <summary>
        /// The line goes to the project log outside the lock, then to the local copy under the
        /// lock, and the change is raised after the lock is released; an empty call writes a blank
        /// line.
        /// </summary>
        internal void AppendLog(string text = "")
        {
            projectVM.ReadingLogs.AppendLine(text);
            lock (syncLock)
            {
                log += text + Environment.NewLine;
            }
            RaisePropertyChanged(nameof(Log));
        }

        /// <summary>
        /// Only the local copy is cleared; lines already written to the project's reading log
        /// remain.
        /// </summary>
        internal void ClearLog()
        {
            lock (syncLock)
            {
                log = string.Empty;
            }
            RaisePropertyChanged(nameof(Log));
        }
    }
}
