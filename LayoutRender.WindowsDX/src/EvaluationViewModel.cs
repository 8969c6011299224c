/*
 * Runs an evaluation of the current layer's measurements in two stages and exposes its progress,
 * busy state and start/stop commands for binding. StartCommand starts EvaluateAsync on a
 * background task. EvaluateAsync derives an initial resistivity from the measurement data file and
 * calls ResetGeometryAsync, which runs distmesh through TriangulationVM and writes a geometry file
 * with that uniform resistivity. It then hands over to IterVM's auto-iteration, and certain
 * iteration failures trigger one full retry with a smaller resistivity factor. Both stages report
 * into TotalProgress, where triangulation takes the first step, and into CurrentStageProgress;
 * IsBusy and IsIterating decide which command is enabled.
 */
using ImpedRender.Library;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Windows;
using Zennorio.Core;
using ImpedRender.Library.Model;
using System.Collections.ObjectModel;
using ImpedRender.Library.Rendering.Coord;
using ImpedRender.Library.Rendering;

namespace LayoutRender.WindowsDX
{
    public class EvaluationViewModel : Zennorio.Core.PropertyChangedBase
    {
        private readonly MainViewModel mainVM;

        public EvaluationViewModel(Zennorio.Core.IUIThreadHandler uiHandler, MainViewModel mainViewModel, SensorGame sensorGame) : base(uiHandler)
        {
            // Only mainViewModel is null-checked here; uiHandler and sensorGame are passed on
            // unchecked.
            this.mainVM = mainViewModel ?? throw new ArgumentNullException(nameof(mainViewModel));

            // Both sub-view-models must exist before the commands can run, because the progress
            // setters read IterVM.MaxAutoIterateProgress and StopCommand calls IterVM directly.
            this.InitializeTriangulation(this.uiHandler, mainViewModel);

            this.InitializeIteration(this.uiHandler, mainViewModel, sensorGame);

            this.StartCommand = new ImpedRender.Library.ViewModel.DelegateCommand(() =>
            {
                // Without measurement data files the command returns silently, leaving all flags
                // untouched.
                if (!mainVM.ProjectViewModel.CurrentLayer.MeasurementComponent.HasMeasurementDataFiles)
                {
                    return;
                }

                // The evaluation runs off the UI thread, so every flag change is marshalled
                // through uiHandler.BeginInvoke.
                Task.Run(async () =>
                {
                    this.uiHandler.BeginInvoke(() =>
                    {
                        this.IsBusy = true;
                        this.IsIterating = false;
                    });
                    this.uiHandler.Wait();

                    // Stays null if EvaluateAsync throws, so the finally block substitutes an
                    // empty array and ProcessResults is never set to null by this command.
                    Zennorio.Core.BackgroundProcess.StartEndInfo[] processResults = null;
                    try
                    {
                        processResults = await this.EvaluateAsync(true);
                    }
                    catch (Exception ex)
                    {
                        // Exceptions, including triangulation failures and bad numbers in the data
                        // file, are reported here instead of escaping the task.
                        MainWindow.HandleException(ex);
                    }
                    finally
                    {
                        // This assignment runs on the background thread, not through uiHandler.
                        this.mainVM.ProjectViewModel.CurrentLayer.EvaluationComponent.ProcessResults = processResults ?? new Zennorio.Core.BackgroundProcess.StartEndInfo[0];

                        // Clearing IsBusy here re-enables StartCommand after both success and
                        // failure.
                        this.uiHandler.BeginInvoke(() =>
                        {
                            this.TotalProgress = 0;
                            this.CurrentStageProgress = 0;
                            this.IsBusy = false;
                            this.IsIterating = false;
                        });
                    }
                });
            }, () => !this.IsBusy);

            // Enabled only while IsIterating, i.e. during auto-iteration and not during
            // triangulation.
            this.StopCommand = new ImpedRender.Library.ViewModel.DelegateCommand(() =>
            {
                this.IterVM.AbortAutoIterate();
            }, () => this.IsIterating);
        }

        /// <param name="initialRun">In some edge cases we need to recalculate the entire evaluation from scratch with modified parameters.</param>
        /// <returns>If successfull, the StartEndInfo objects for all distmesh and iter runs.</returns>
        async private Task<Zennorio.Core.BackgroundProcess.StartEndInfo[]> EvaluateAsync(bool initialRun)
        {
            // Gathers the StartEndInfo of the distmesh run first and then of every iteration run,
            // in that order.
            var processResults = new List<Zennorio.Core.BackgroundProcess.StartEndInfo>();

            // triangulation
            this.uiHandler.BeginInvoke(() =>
            {
                this.IsBusy = true;
                this.IsIterating = false;
            });
            this.uiHandler.Wait();
            // Clears any error left by a previous iteration run before the new one starts.
            this.IterVM.ClearLastError();

            // The raw average is scaled by 5 on the first run and by 4 on the retry; for an
            // average of 20 that gives 100, then 80.
            var initialResistivity = this.DetermineRawInitialResistivity() * (initialRun ? 5f : 4f);
            var triangulationResult = await this.ResetGeometryAsync(initialResistivity);
            processResults.Add(triangulationResult);

            // A distmesh run that ends without success is turned into an exception that carries
            // its exit code and output.
            if (!triangulationResult.End.Success)
            {
                throw new Exception(FormattableString.Invariant($"Triangulation failed!{Environment.NewLine}Distmesh exit code: {triangulationResult.End.ExitCode}{Environment.NewLine}Message: {triangulationResult.End.StandardOutput}"));
            }

            this.uiHandler.BeginInvoke(() =>
            {
                this.IsBusy = true;
                this.IsIterating = true;
            });
            this.uiHandler.Wait();

            // Item1 holds the StartEndInfo of each iteration run, and Item2 holds the reason the
            // iteration stopped.
            var autoIterateResult = await this.IterVM.AutoIterateAsync(initialResistivity);

            processResults.AddRange(autoIterateResult.Item1);
            switch (autoIterateResult.Item2)
            {
                case IterViewModel.IterationStopReason.Finished:
                    // end success!
                    ImpedRender.Library.Model.SoundQueue.BeginPlayDing();
                    break;
                case IterViewModel.IterationStopReason.ProcessError:
                case IterViewModel.IterationStopReason.ProcessEndTimeout:
                case IterViewModel.IterationStopReason.HistogramError:
                    // Only the first run retries: the recursive call passes false, so a second
                    // failure falls through to the error message.
                    if (initialRun)
                    {
                        // try again from scratch with adjusted parameters
                        this.uiHandler.BeginInvoke(() => MessageBox.Show(this.mainVM.MainWindow, "The evaluation has run into an edge case, and needs to be recalculated slightly differently, to create a better tomogram.\n\nThis happens automatically, and will not change your measurements or settings.", "Evaluation edge case", MessageBoxButton.OK, MessageBoxImage.Asterisk));
                        // The retry triangulates again from scratch, and only its results are
                        // returned; those gathered so far are discarded.
                        return await this.EvaluateAsync(false);
                    }

                    // The message is queued without blocking, and the method still returns the
                    // results it collected.
                    this.uiHandler.BeginInvoke(() => MessageBox.Show(this.mainVM.MainWindow, "An error occurred while evaluating the measurements. To resolve this, please try to evaluate again with a different resolution, or please take the measurements again, and repeat the evaluation afterwards.\n\nIf afterwards the problem remains, then please send the projects to us at office@vendor.example.", "Evaluation error", MessageBoxButton.OK, MessageBoxImage.Error));
                    break;
                // A stop requested through StopCommand ends the evaluation without any message.
                case IterViewModel.IterationStopReason.UserAction:
                    // do nothing
                    break;
                default:
                    // Any stop reason not listed above is treated as an error and goes to the
                    // caller's exception handling.
                    throw new Exception($"Invalid stop reason: {autoIterateResult.Item2}");
            }

            return processResults.ToArray();
        }

        /// <param name="initialResistivity">The resistivity to write into the resetted geometry file.</param>
        private async Task<Zennorio.Core.BackgroundProcess.StartEndInfo> ResetGeometryAsync(float initialResistivity)
        {
            // Mesh sizes come from the selected resolution, so a resolution change takes effect on
            // the next evaluation.
            var layer = this.mainVM.ProjectViewModel.CurrentLayer;
            var mc = layer.MeasurementComponent;
            var sensorPositions = layer.SensorLayoutViewModel.SensorPositionsInM;

            this.TriangulationVM.MaxSize = this.SelectedTriangulationResolution.MaxSize;
            this.TriangulationVM.InitSize = this.SelectedTriangulationResolution.InitSize;

            Zennorio.Core.BackgroundProcess.StartEndInfo triangulationProcessResult;
            Triangle2D<Descartes2D>[] result;
            try
            {
                (triangulationProcessResult, result) = await this.TriangulationVM.RunDistmeshAsync();
            }
            catch (Exception ex)
            {
                throw new Exception("Triangulation failed!", ex);
            }

            // On failure nothing is written and nothing is re-imported.
            if (triangulationProcessResult.End.Success)
            {
                // One resistivity per triangle, all set to the same initial value.
                float[] initialResistivityArray = new float[result.Length];
                for (int i = 0; i < initialResistivityArray.Length; i++)
                {
                    initialResistivityArray[i] = initialResistivity;
                }

                ImpedRender.Library.FileFormats.DatWriter.WriteTo(OutputViewModel.OutputDirectoryPath, result, initialResistivityArray, sensorPositions);

                // The geometry and the measurement files are both placed in the output directory
                // before ImportData and UpdateRenderer are called.
                mc.ExtractFilesTo(OutputViewModel.OutputDirectoryPath);

                this.mainVM.ImportData();
                this.mainVM.UpdateRenderer();
            }

            return triangulationProcessResult;
        }

        public ReadOnlyCollection<DistMeshParameter> TriangulationResolutions { get; private set; }

        private TriangulationViewModel TriangulationVM { get; set; }

        private DistMeshParameter selectedTriangulationResolution;
        public DistMeshParameter SelectedTriangulationResolution
        {
            get { return this.selectedTriangulationResolution; }
            set
            {
                // Null is rejected; a change notification is raised only when a different instance
                // is assigned.
                if (value == null) { throw new ArgumentNullException(nameof(value)); }

                if (!Object.ReferenceEquals(this.selectedTriangulationResolution, value))
                {
                    this.selectedTriangulationResolution = value;
                    this.RaisePropertyChanged(nameof(SelectedTriangulationResolution));
                }
            }
        }

        #region nested types

        /// <summary>
        /// Instances can only be made through CreateDefaultParameters, because the constructor is
        /// private.
        /// </summary>
        public class DistMeshParameter
        {
            private DistMeshParameter(string displayName, double maxSize, double initSize)
            {
                this.DisplayName = displayName;
                this.MaxSize = maxSize;
                this.InitSize = initSize;
            }

            public string DisplayName { get; }

            public double MaxSize { get; }

            public double InitSize { get; }

            #region static

            /// <summary>
            /// Every call creates new instances; the three presets share MaxSize 0.5 and differ
            /// only in InitSize (0.1, 0.2, 0.3).
            /// </summary>
            public static DistMeshParameter[] CreateDefaultParameters() => new[]
            {
                new DistMeshParameter("high resolution", 0.5, 0.1),
                new DistMeshParameter("medium resolution", 0.5, 0.2),
                new DistMeshParameter("low resolution", 0.5, 0.3)

            };

            #endregion
        }

        /// <summary>
        /// Carries iteration progress from IterVM to the handler set up in InitializeIteration.
        /// </summary>
        public struct ProgressChange
        {
            public ProgressChange(int newTotalProgress, int newCurrentStageProgress)
            {
                this.NewTotalProgress = newTotalProgress;
                this.NewCurrentStageProgress = newCurrentStageProgress;
            }

            public int NewTotalProgress { get; }

            public int NewCurrentStageProgress { get; }
        }

        #endregion

        #region initialization

        private void InitializeTriangulation(Zennorio.Core.IUIThreadHandler uiHandler, MainViewModel mainViewModel)
        {
            // During triangulation TotalProgress stays at 0 and only the stage bar moves.
            var progress = new ImpedRender.Library.BackgroundProcessProgress(newCurrentStageProgress =>
            {
                this.TotalProgress = 0;
                this.CurrentStageProgress = newCurrentStageProgress;
            });

            this.TriangulationVM = new TriangulationViewModel(uiHandler, mainViewModel, progress);

            this.TriangulationResolutions = new ReadOnlyCollection<DistMeshParameter>(DistMeshParameter.CreateDefaultParameters());
            // Index 1 makes the medium preset the default.
            this.SelectedTriangulationResolution = this.TriangulationResolutions[1];
        }

        #endregion

        private float DetermineRawInitialResistivity()
        {
            // The file is read as it is before this run extracts anything; it is missing, for
            // example, on a first evaluation into an empty directory.
            var mdatPath = System.IO.Path.Combine(OutputViewModel.OutputDirectoryPath, ImpedRender.Library.FileFormats.FileNames.MeasurementData);
            if (File.Exists(mdatPath))
            {
                // Skips blank lines, parses with the invariant culture and keeps at most
                // SensorCount values. For example, lines "10", "", "20", "30" with SensorCount 2
                // give 10 and 20, averaging 15; a malformed line makes float.Parse throw.
                var rawValues = File.ReadAllLines(mdatPath)
                    .Where(line => !string.IsNullOrWhiteSpace(line))
                    .Select(str => float.Parse(str, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture))
                    .Take(this.mainVM.ProjectViewModel.CurrentLayer.SensorCount);

                // The query is lazy, so Count and Average each parse the lines again.
                if (rawValues.Count() > 0)
                {
                    return rawValues.Average();
                }
            }
            // A missing file or no values yields 0, which makes the initial resistivity 0 as well.
            return 0;
        }

        #region iteration

        public IterViewModel IterVM { get; private set; }

        private void InitializeIteration(Zennorio.Core.IUIThreadHandler uiHandler, MainViewModel mainViewModel, ImpedRender.Library.SensorGame sensorGame)
        {
            // Progress<T> runs this callback on the synchronization context captured when it was
            // created.
            var progress = new Progress<ProgressChange>(change =>
            {
                // make space for the triangulation in first progress bar
                this.TotalProgress = 1 + change.NewTotalProgress;
                this.CurrentStageProgress = change.NewCurrentStageProgress;
            });
            this.IterVM = new IterViewModel(uiHandler, mainViewModel, sensorGame, progress);
        }

        #endregion

        public int MaxTotalProgress
        {
            // The extra 1 is the triangulation step; no change notification is ever raised for
            // this property.
            get { return 1 + this.IterVM.MaxAutoIterateProgress; }
        }

        // in [0, MaxTotalProgress]
        public int TotalProgress
        {
            get
            {
                return this.totalProgress;
            }
            private set
            {
                // Clamped only from above; a negative value would be stored as is.
                value = Math.Min(this.MaxTotalProgress, value);

                if (this.totalProgress != value)
                {
                    this.totalProgress = value;
                    this.RaisePropertyChanged(nameof(TotalProgress));
                }
            }
        }
        private int totalProgress;

        // in [0, 100]
        public int CurrentStageProgress
        {
            get
            {
                return this.currentStageProgress;
            }
            private set
            {
                // Clamped to both ends, so 130 becomes 100 and -5 becomes 0.
                value = Math.Max(0, Math.Min(100, value));

                if (this.currentStageProgress != value)
                {
                    this.currentStageProgress = value;
                    this.RaisePropertyChanged(nameof(CurrentStageProgress));
                }
            }
        }
        private int currentStageProgress;

        public bool IsBusy
        {
            get
            {
                return this.isBusy;
            }
            private set
            {
                if (this.isBusy != value)
                {
                    this.isBusy = value;

                    this.RaisePropertyChanged(nameof(IsBusy));
                    // Both commands re-query their CanExecute conditions, since each depends on
                    // IsBusy or IsIterating.
                    this.StartCommand.RaiseCanExecuteChanged();
                    this.StopCommand.RaiseCanExecuteChanged();
                }
            }
        }
        private bool isBusy;

        public bool IsIterating
        {
            get
            {
                return this.isIterating;
            }
            private set
            {
                if (this.isIterating != value)
                {
                    this.isIterating = value;

                    this.RaisePropertyChanged(nameof(IsIterating));
                    // StopCommand's availability depends on this flag, so both commands are
                    // re-queried here too.
                    this.StartCommand.RaiseCanExecuteChanged();
                    this.StopCommand.RaiseCanExecuteChanged();
                }
            }
        }
        private bool isIterating;

        /// <summary>
        /// Assigned once in the constructor, so it exists before any IsBusy or IsIterating change
        /// calls RaiseCanExecuteChanged on it.
        /// </summary>
        public ImpedRender.Library.ViewModel.DelegateCommand StartCommand { get; }

        public ImpedRender.Library.ViewModel.DelegateCommand StopCommand { get; }
    }
}
