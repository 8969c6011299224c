/*
 * Runs an external solver executable several times in a row, once for each smoothing factor in a
 * fixed sequence. After each run it reads an error value from the solver's standard output and
 * folds the solver's shift vector into the resistances file. On success it then re-imports and
 * re-renders the data and checks the resulting histogram. AutoIterateAsync drains a queue of
 * factors and calls IterateOnce for each one, and IterateOnce wraps a fresh IterProcess. The
 * shared syncLock and currentProcess allow only one run at a time and let AbortAutoIterate empty
 * the queue and kill the active run.
 */
using System;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Threading.Tasks;
using Zennorio.Core;
using ImpedRender.Library;
using System.Linq;
using ImpedRender.Library.FileFormats;
using ImpedRender.Library.Model;

namespace LayoutRender.WindowsDX
{
    public class IterViewModel : PropertyChangedBase
    {
        #region Static

        /// <summary>
        /// Matches a line of the form "hiba = &lt;token&gt;", ignoring case and surrounding
        /// whitespace. Multiline makes ^ and $ apply to each line of the captured output, and group
        /// 1 holds the token that is parsed as the error.
        /// </summary>
        private static readonly Regex errorRegex = new Regex(@"^\s*hiba\s*=\s*([^\s]+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

        /// <summary>
        /// One solver run per entry, in this order, so a full auto-iteration is five runs with
        /// progress indices 0 to 4.
        /// </summary>
        private static readonly float[] AutoIterateSmoothingFactors = new float[] { 50, 20, 7, 3, 1 };

        #endregion

        private readonly SensorGame game;
        private readonly MainViewModel mainVM;
        private readonly IProgress<EvaluationViewModel.ProgressChange> progress;

        private readonly object syncLock = new object();

        /// <summary>
        /// Non-null only while IterateOnce is running. A second concurrent IterateOnce is rejected,
        /// and AbortAutoIterate uses this field to find the run to kill.
        /// </summary>
        private IterProcess currentProcess;
        
        /// <summary>
        /// Pending smoothing factors. Emptying it is how both a failed run and a user abort stop
        /// the AutoIterateAsync loop after the current run.
        /// </summary>
        private readonly ConcurrentQueue<float> remainingIterations = new ConcurrentQueue<float>();

        /// <summary>
        /// NaN means no error value is known, either because none has been parsed yet or because it
        /// was cleared at the start of a run.
        /// </summary>
        private float lastError = float.NaN;

        public enum IterationStopReason { Finished, UserAction, ProcessError, ProcessEndTimeout, HistogramError }

        public IterViewModel(IUIThreadHandler uiHandler, MainViewModel mainViewModel, SensorGame game, IProgress<EvaluationViewModel.ProgressChange> progress) : base(uiHandler)
        {
            this.game = game;
            mainVM = mainViewModel ?? throw new ArgumentNullException(nameof(mainViewModel));
            this.progress = progress ?? throw new ArgumentNullException(nameof(progress));

            // Ends any solver processes left running from earlier, so a new run does not compete
            // with them.
            IterProcess.KillExistingInstances();
        }

        #region Iteration handling
        /// <summary>
        /// Dequeues until the queue is empty, since ConcurrentQueue is drained here item by item
        /// rather than cleared in one call.
        /// </summary>
        private void ClearIterations()
        {
            while(remainingIterations.TryDequeue(out _)); // poor man's queue.clear()
        }

        /// <summary>
        /// Runs the solver once and then post-processes the output in a fixed order. It parses the
        /// error, rewrites the resistances, imports and renders the data, and runs the histogram
        /// check. The stop reason from the process can be upgraded here to HistogramError.
        /// </summary>
        private async Task<(BackgroundProcess.StartEndInfo startEnd, IterationStopReason stopReason)> IterateOnce (int autoIterateIndex, float smoothingFactor, float initialResistivity)
        {
            var process = new IterProcess();
            lock (syncLock)
            {
                // Claiming currentProcess under the lock before doing any work keeps two runs from
                // sharing the output directory.
                if (currentProcess != null)
                    throw new InvalidOperationException("A process is already running!");
                currentProcess = process;
            }

            try
            {
                lock (syncLock)
                {
                    progress.Report(new EvaluationViewModel.ProgressChange(autoIterateIndex, 0));
                    var solution = Path.Combine(OutputViewModel.OutputDirectoryPath, IterProcess.OutputBinName);
                    // Removing a stale solution file means that, after the run, the file's
                    // existence shows this run produced it.
                    if (File.Exists(solution))
                        File.Delete(solution);
                }

                var result = await process.RunAsync(autoIterateIndex, smoothingFactor, progress);

                lock (syncLock)
                {
                    // Clearing first means a run whose output has no parsable error line leaves
                    // LastError as NaN instead of the previous run's value.
                    ClearLastError();

                    if (!string.IsNullOrWhiteSpace(result.startEnd.End.StandardOutput))
                    {
                        var match = errorRegex.Match(result.startEnd.End.StandardOutput);
                        // The token is parsed with the invariant culture, so a decimal point works
                        // regardless of the machine's locale. A token that fails to parse is
                        // ignored.
                        if (match.Success && float.TryParse(match.Groups[1].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var error))
                        {
                            LastError = error;
                        }
                    }

                    // Resistances are updated whenever a shift vector was written, even if the
                    // process did not report success.
                    if (File.Exists(Path.Combine(OutputViewModel.OutputDirectoryPath, IterProcess.OutputBinName)))
                    {
                        UpdateResistances(initialResistivity);
                    }

                    progress.Report(new EvaluationViewModel.ProgressChange(autoIterateIndex, 0));

                    // Data is re-imported and re-rendered only when the process ended
                    // successfully.
                    if (result.startEnd.End.Success)
                    {
                        mainVM.ImportData();
                        mainVM.UpdateRenderer();
                    }
                    
                    // The histogram check runs only when nothing else has already stopped the run.
                    // A large last column of triangle color indicators turns a finished run into
                    // HistogramError.
                    if (result.stopReason == IterationStopReason.Finished)
                    {
                        if (Histogram.From(mainVM.LatestRawData.DescartesTriangles.Select(t => t.ColorIndicator).ToArray(), 0).HasLargeLastColumn)
                        {
                            result.stopReason = IterationStopReason.HistogramError;
                        }
                    }

                    return result;
                }
            }
            catch (Exception)
            {
                if (Debugger.IsAttached)
                    Debugger.Break();

                throw;
            }
            finally
            {
                // Releasing the slot in finally lets the next run start even if this one threw.
                lock (syncLock)
                {
                    currentProcess = null;
                }
            }
        }
        #endregion
        /// <summary>
        /// Combines the current resistances with the solver's log-scale shifts and writes the
        /// result back to the same .dat file. It throws if either file is missing or if the lengths
        /// differ.
        /// </summary>
        private static void UpdateResistances(float initialResistivity)
        {
            var datPath = Path.Combine(OutputViewModel.OutputDirectoryPath, FileNames.Resistances);
            var resistsPath = Path.Combine(OutputViewModel.OutputDirectoryPath, IterProcess.OutputBinName);
            if(!File.Exists(resistsPath) || !File.Exists(datPath))
            {
                throw new FileNotFoundException("At least one of the resistance files is missing!");
            }

            float[] originals = DatReader.ParseResistances(OutputViewModel.OutputDirectoryPath);
            float[] shifts = BinReader.ReadResistances(File.OpenRead(resistsPath));            

            // This rejects a null or empty solver vector and any length mismatch. Missing arrays
            // count as length 0, so two nulls compare equal and are caught only by the explicit
            // null check on shifts.
            if ((shifts?.Length ?? 0) != (originals?.Length ?? 0) || shifts == null || shifts.Length == 0)
            {
                throw new FormatException("The number of resistances and updated values do not match, or at least one of them is zero!");
            }
            
            // Upper cap on every written value. For example, an initialResistivity of 0.1 caps
            // each result at 1.
            float max = initialResistivity * 10;

            for (int i = 0; i < originals.Length; i++)
            {              
                // Works on the reciprocal, scaled by e^shift. For example, an original of 2 with a
                // shift of about 0.693 gives 0.5 × 2 = 1. The reciprocal is then clamped to
                // [0.000001, 5].
                originals[i] = (1 / originals[i]) * (float)Math.Exp(shifts[i]);
                if (originals[i] < 0.000001f)
                    originals[i] = 0.000001f;
                if (originals[i] > 5)
                    originals[i] = 5f;
                // Inverting back bounds the value to [0.2, 1000000] before the max cap applies.
                // For example, an original of 0.1 with a shift of 0 gives 10, which is clamped to
                // 5 and written as 0.2.
                originals[i] = 1 / originals[i];
                if (originals[i] > max)
                    originals[i] = max;
            }

            // Overwrites the resistances file in place, so the next run starts from these values.
            DatWriter.WriteResistancesTo(datPath, originals);
        }

        public float LastError
        {
            get  {
                lock(syncLock)
                    return lastError;
            }
            
            private set
            {
                lock (syncLock) {
                    var oldValue = lastError;
                    lastError = value;
                    // NaN never equals itself, so the NaN cases are handled separately. A
                    // notification fires only when the value actually changes, including a change
                    // to or from NaN, and it is raised through the UI handler.
                    if ((float.IsNaN(oldValue) && !float.IsNaN(value)) || (!float.IsNaN(oldValue) && (float.IsNaN(value) || oldValue != value)))
                        uiHandler.BeginInvoke(() => RaisePropertyChanged(nameof(LastError)));
                }
            }
        }

        /// <summary>
        /// Highest progress index reported during auto-iteration, which is 4 for the five factors.
        /// </summary>
        public int MaxAutoIterateProgress => AutoIterateSmoothingFactors.Length - 1;

        public void ClearLastError() => LastError = float.NaN;

        #region Iterative process handling
        private class IterProcess
        {
            private static readonly string executablePath = Path.GetFullPath(Path.Combine(OutputViewModel.AppExecutableDirectoryPath, "iter", "iter.exe"));
            public  const           string OutputBinName  = "resistances_shift_vector.bin";

            /// <summary>
            /// Once the solver reports 100 percent, it has this long to exit before it is killed
            /// with ProcessEndTimeout.
            /// </summary>
            private static readonly TimeSpan TimeoutAfter100Percent = TimeSpan.FromMinutes(10);

            private BackgroundProcess process;
            private CancellationTokenSource cts;
            private IterationStopReason stopReason;

            private readonly object syncLock = new object();

            internal static void KillExistingInstances() => BackgroundProcess.Kill(executablePath);

            internal async Task<(BackgroundProcess.StartEndInfo startEnd, IterationStopReason stopReason)> RunAsync(int autoIterateIndex, float smoothingFactor, IProgress<EvaluationViewModel.ProgressChange> progress)
            {
                if (float.IsNaN(smoothingFactor) || float.IsInfinity(smoothingFactor))
                    throw new ArgumentOutOfRangeException(nameof(smoothingFactor));

                if (progress == null)
                    throw new ArgumentNullException(nameof(progress));

                lock (syncLock)
                {
                    // The token is cancelled only through CancelAfter when progress reaches 100.
                    // The registered callback then kills the process if it has not ended yet.
                    cts = new CancellationTokenSource();
                    var token = cts.Token;
                    token.Register(() =>
                    {
                        lock (syncLock)
                        {
                            if (this.process != null)
                            {
                                if (!this.process.End.HasValue)
                                {
                                    Kill(IterationStopReason.ProcessEndTimeout);
                                }
                            }
                        }
                    });
                }

                var process = await BackgroundProcess.StartAsync (executablePath, 
                                                                  captureStandardOutput: true, 
                                                                  workingDirectory:      OutputViewModel.OutputDirectoryPath,
                                                                  standardInput:         smoothingFactor.ToString("R", CultureInfo.InvariantCulture) + Environment.NewLine,
                                                                  prog: new BackgroundProcessProgress(value => {
                                                                        progress.Report(new EvaluationViewModel.ProgressChange(autoIterateIndex, value));
                                                                        // Reaching 100 starts the end-of-process timeout
                                                                        // rather than finishing the run. The run finishes
                                                                        // only when process.Task completes.
                                                                        if (value == 100)
                                                                        {
                                                                            lock (syncLock)
                                                                          this.cts.CancelAfter(TimeoutAfter100Percent);
                                                                        }
                                                                  }));

                lock (syncLock)
                this.process = process;

                // Completes when the process exits, whether normally or through Kill.
                await process.Task;
                
                BackgroundProcess.StartEndInfo startEnd = (BackgroundProcess.StartEndInfo)process.StartEnd;

                // stopReason stays at its default of Finished unless Kill set it. A Finished run
                // whose process did not succeed is reported as ProcessError.
                if (stopReason == IterationStopReason.Finished)
                {
                    if (!startEnd.End.Success)
                        stopReason = IterationStopReason.ProcessError;
                }
                    
                lock (syncLock)
                {
                    // Clearing process stops a late timeout callback or Kill call from acting on
                    // an ended run.
                    this.cts.Dispose();
                    this.cts     = null;
                    this.process = null;
                }

                return (startEnd, stopReason);
            }

            /// <summary>
            /// Kills the running process and records why. The reason is recorded only if a process
            /// has already been assigned; otherwise nothing happens.
            /// </summary>
            internal void Kill (IterationStopReason reason)
            {
                if (!Enum.IsDefined(typeof(IterationStopReason), reason))
                    throw new ArgumentException();

                lock (syncLock)
                {
                    if (process != null)
                    {
                        process.Kill();
                        stopReason = reason;
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Fills the queue with every smoothing factor, then runs them one by one. It returns all
        /// start/end records plus the stop reason of the last run performed.
        /// </summary>
        public async Task<(BackgroundProcess.StartEndInfo[] startEnds, IterationStopReason stopReason)> AutoIterateAsync(float initialResistivity)
        {
            ClearIterations();

            foreach (var item in AutoIterateSmoothingFactors)
                remainingIterations.Enqueue(item);

            try
            {
                int i = 0;
                var results = new List<BackgroundProcess.StartEndInfo>();
                var stopReason = IterationStopReason.Finished;
                while (remainingIterations.TryDequeue(out var value))
                {
                    progress.Report(new EvaluationViewModel.ProgressChange(i, 0));
                    var result = await IterateOnce(i, value, initialResistivity);
                    results.Add(result.startEnd);
                    stopReason = result.stopReason;
                    // Any stop reason other than Finished empties the queue, so the loop ends
                    // after this run.
                    if (stopReason != IterationStopReason.Finished)
                        ClearIterations();
                    ++i;
                }
                return (results.ToArray(), stopReason);
                
            }
            finally
            {
                // Resets progress to (0, 0) however the loop ends, including by exception.
                progress.Report(new EvaluationViewModel.ProgressChange(0, 0));
            }
        }

        /// <summary>
        /// Empties the queue so no further runs start, then kills the active run with UserAction.
        /// If called between runs, only the queue is emptied.
        /// </summary>
        public void AbortAutoIterate()
        {
            lock (syncLock)
            {
                ClearIterations();

                var process = currentProcess;
                if (process == null)
                    return;

                process.Kill(IterationStopReason.UserAction);
            }
        }
    }
}
