/*
 * Drives the main window: it owns the current project and its output, settings and evaluation
 * helpers, and handles the menu commands for new, open, save and import. It passes sensor
 * positions, render data and the colour scheme to the render game. Whenever a new project is
 * created, the property change handler moves the event subscriptions along the chain project,
 * current layer, measurement and sensor layout. Those events then call back into UpdateRenderer
 * and into the IsBusy notification. The colour schemes are rebuilt as rescaled copies of a fixed
 * default set, and the selected scheme is kept by its index.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using Zennorio.Core;
using ImpedRender.Library;
using ImpedRender.Library.FileFormats;
using ImpedRender.Library.Model;
using ImpedRender.Library.Model.SensorLayoutShapes;
using ImpedRender.Library.ViewModel;
using Microsoft.Xna.Framework;

namespace LayoutRender.WindowsDX
{
    /// <summary>
    /// Main window view model.
    /// </summary>
    public class MainViewModel : PropertyChangedBase
    {
        /// <summary>
        /// Set to the newest instance as soon as the constructor starts, before any other setup
        /// runs.
        /// </summary>
        public static MainViewModel Instance { get; private set; }

        private readonly Window mainWindow;

        /// <summary>
        /// Render target that every UpdateRenderer call writes to; the wireframe and gradient
        /// properties read and write it directly.
        /// </summary>
        private readonly SensorGame sensorGame;

        /// <summary>
        /// Receives an open file stream when an image is saved; writing the PNG is left to the
        /// caller that supplied it.
        /// </summary>
        private readonly Action<Stream> savePngImage;

        /// <summary>
        /// Backing field of ProjectViewModel; it is replaced as a whole by each new, open or load,
        /// never changed in place.
        /// </summary>
        private ProjectViewModel projectVM;
        /// <summary>
        /// The project, layer, sensor layout and measurement instances that handlers are attached
        /// to right now, so each can be detached when its successor arrives.
        /// </summary>
        private ProjectViewModel oldProjectVM;
        private LayerViewModel oldLayerVM;
        private SensorLayoutViewModel oldSensorLayoutVM;
        private MeasurementViewModel oldMeasurementVM;

        /// <summary>
        /// Result of the last ImportData read from the output directory; null until the first
        /// import, and then colour rescaling and the scale window have nothing to work from.
        /// </summary>
        private DatReader.Data latestRawData;

        /// <summary>
        /// Only 0 and 1 count as sensor tabs; any higher index selects the full 2D view.
        /// </summary>
        private int selectedTabIndex;

        /// <summary>
        /// Always replaced as a whole array by SetColorSchemes; every entry is a rescaled copy of
        /// DefaultColorSchemes, in the same order.
        /// </summary>
        private ColorSchemeViewModel[] colorSchemes;

        public MainViewModel(IUIThreadHandler uiHandler, Window mainWnd, SensorGame game, Action<Stream> savePngImage)
            : base(uiHandler)
        {
            // Instance is set before the null checks, so it points at this object even if one of
            // them throws.
            Instance = this;

            this.mainWindow = mainWnd ?? throw new ArgumentNullException(nameof(mainWnd));
            this.sensorGame = game ?? throw new ArgumentNullException(nameof(game));
            this.savePngImage = savePngImage ?? throw new ArgumentNullException(nameof(savePngImage));

            // Clears leftovers in the temporary directory from an earlier run by deleting it and
            // creating it again; if that fails, the error is swallowed and startup goes on.
            if (Directory.Exists(OutputViewModel.TemporaryAppDataDirectoryPath))
            {
                try
                {
                    Directory.Delete(OutputViewModel.TemporaryAppDataDirectoryPath, true);
                    Directory.CreateDirectory(OutputViewModel.TemporaryAppDataDirectoryPath);
                }
                catch
                {
                }
            }
            else
            {
                Directory.CreateDirectory(OutputViewModel.TemporaryAppDataDirectoryPath);
            }

            // OutputVM and SettingsVM must exist before the project, because the project
            // constructor is given SettingsVM and the new and load paths call OutputVM.
            OutputVM = new OutputViewModel(this.uiHandler);
            // Settings live in settings.json in the persistent app data directory and are loaded
            // at once, so the import question can use a stored answer.
            SettingsVM = new SettingsViewModel(this.uiHandler, Path.Combine(OutputViewModel.PersistentAppDataDirectoryPath, "settings.json"));
            SettingsVM.Load();

            // The unattended run opens no Options window, so a Start without a device returns at once.
            ShowOptionsWindowCommand = new DelegateCommand(ShowOptionsWindow, () => !IsReadSaveExit);

            // event handling for class internals; subscribed before the first project is created,
            // so that project is wired like every later one
            PropertyChanged += OnPropertyChanged;

            // Colour schemes come first, because creating a project reads SelectedColorScheme.
            InitializeColorSchemes();
            // Creates the first project (the setter's change event wires up its subscriptions) and
            // builds the New, Open and Import commands used below.
            InitializeProject();
            // Starts on the sensors-only view, the same view that tabs 0 and 1 use.
            OnViewChanged(RenderViewOptions.SensorsOnly);

            EvaluationVM = new EvaluationViewModel(this.uiHandler, this, sensorGame);
            // The menus and the status bar follow IsBusy, which includes the evaluation's.
            EvaluationVM.PropertyChanged += (sender, e) =>
            {
                if (string.Equals(e.PropertyName, nameof(EvaluationViewModel.IsBusy), StringComparison.Ordinal)) RaisePropertyChanged(nameof(IsBusy));
            };

            // load user project from command line, if specified
            string commandLineProjectPath = CommandLineProjectPath;

            // Marking the first project as unchanged means the New or load step below starts
            // without the save prompt.
            ProjectViewModel.MarkProjectAsUnchanged();

            if (string.IsNullOrEmpty(commandLineProjectPath))
            {
                // Runs the full New path (clean the output directory, create a fresh project,
                // render, mark unchanged) in place of the project made during setup.
                NewCommand.Execute(null);
            }
            else
            {
                // The path is already absolute and known to exist, from CommandLineProjectPath.
                LoadProject(commandLineProjectPath);
            }
        }

        /// <summary>
        /// Listens to this object's own notifications; only a ProjectViewModel replacement leads to
        /// rewiring.
        /// </summary>
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.Equals(e.PropertyName, nameof(ProjectViewModel), StringComparison.Ordinal))
            {
                OnProjectViewModelChanged();
            }
        }

        /// <summary>
        /// Detaches from the previous project before attaching to the new one, so a disposed
        /// project cannot call back. The layer subscriptions are then moved too, because a new
        /// project brings a new current layer.
        /// </summary>
        private void OnProjectViewModelChanged()
        {
            if (oldProjectVM != null)
            {
                oldProjectVM.PropertyChanged -= OnProjectViewModelPropertyChanged;
            }

            // Also handles a null project: then only the detach happens and nothing is attached.
            oldProjectVM = ProjectViewModel;

            if (oldProjectVM != null)
            {
                oldProjectVM.PropertyChanged += OnProjectViewModelPropertyChanged;
            }

            // Moves the layer subscriptions and, through them, the measurement and sensor layout
            // subscriptions.
            OnCurrentLayerChanged();
        }

        /// <summary>
        /// A change of current layer rewires the lower subscriptions; a file name change refreshes
        /// the window title, which is built from WindowTitleFileName.
        /// </summary>
        private void OnProjectViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.Equals(e.PropertyName, nameof(ProjectViewModel.CurrentLayer), StringComparison.Ordinal))
            {
                OnCurrentLayerChanged();
            }
            else if (string.Equals(e.PropertyName, nameof(ProjectViewModel.WindowTitleFileName), StringComparison.Ordinal))
            {
                RaisePropertyChanged(nameof(WindowTitle));
            }
        }

        /// <summary>
        /// Same detach-then-attach pattern as for the project, one level lower; the rendered view
        /// event leads to UpdateRenderer.
        /// </summary>
        private void OnCurrentLayerChanged()
        {
            if (oldLayerVM != null)
            {
                oldLayerVM.PropertyChanged -= OnCurrentLayerPropertyChanged;
                oldLayerVM.RenderedViewChanged -= OnCurrentLayer_RenderedViewChanged;
            }

            // Null when there is no project, which leaves every layer handler detached.
            oldLayerVM = ProjectViewModel?.CurrentLayer;

            if (oldLayerVM != null)
            {
                oldLayerVM.PropertyChanged += OnCurrentLayerPropertyChanged;
                oldLayerVM.RenderedViewChanged += OnCurrentLayer_RenderedViewChanged;
            }

            // The measurement and sensor layout subscriptions move to the new layer too.
            OnMeasurementViewModelChanged();
            OnSensorLayoutViewModelChanged();
        }

        /// <summary>
        /// The layer can swap its measurement or sensor layout instance without changing, and each
        /// swap rewires only that one subscription.
        /// </summary>
        private void OnCurrentLayerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.Equals(e.PropertyName, nameof(LayerViewModel.MeasurementViewModel), StringComparison.Ordinal))
            {
                OnMeasurementViewModelChanged();
            }
            else if (string.Equals(e.PropertyName, nameof(LayerViewModel.SensorLayoutViewModel), StringComparison.Ordinal))
            {
                OnSensorLayoutViewModelChanged();
            }
        }

        /// <summary>
        /// Tracks the measurement view model so that its busy state reaches IsBusy and each new
        /// ABMN reading redraws the electrodes.
        /// </summary>
        private void OnMeasurementViewModelChanged()
        {
            if (oldMeasurementVM != null)
            {
                oldMeasurementVM.PropertyChanged -= OnMeasurementViewModelPropertyChanged;
            }

            // The null-conditional chain gives null whenever the project or the layer is missing;
            // then nothing stays subscribed.
            oldMeasurementVM = ProjectViewModel?.CurrentLayer?.MeasurementViewModel;

            if (oldMeasurementVM != null)
            {
                oldMeasurementVM.PropertyChanged += OnMeasurementViewModelPropertyChanged;
            }
        }

        /// <summary>
        /// A change of LastABMNRead leads to UpdateRenderer, which passes it to the game as
        /// Electrodes in both views.
        /// </summary>
        private void OnMeasurementViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.Equals(e.PropertyName, nameof(MeasurementViewModel.IsBusy), StringComparison.Ordinal))
            {
                RaisePropertyChanged(nameof(IsBusy));
            }
            else if (string.Equals(e.PropertyName, nameof(MeasurementViewModel.LastABMNRead), StringComparison.Ordinal))
            {
                UpdateRenderer();
            }
        }

        /// <summary>
        /// Only ShapeChanged is followed here; a layout edit clears the render data and redraws, in
        /// OnSensorLayout_ShapeChanged.
        /// </summary>
        private void OnSensorLayoutViewModelChanged()
        {
            if (oldSensorLayoutVM != null)
            {
                oldSensorLayoutVM.ShapeChanged -= OnSensorLayout_ShapeChanged;
            }

            oldSensorLayoutVM = ProjectViewModel?.CurrentLayer?.SensorLayoutViewModel;

            if (oldSensorLayoutVM != null)
            {
                oldSensorLayoutVM.ShapeChanged += OnSensorLayout_ShapeChanged;
            }
        }

        /// <summary>
        /// Raising the change before disposing the old project lets the subscription handlers
        /// detach from it first.
        /// </summary>
        public ProjectViewModel ProjectViewModel
        {
            get => projectVM;
            private set
            {
                // Reference comparison, so assigning the same project again does nothing and
                // nothing is disposed.
                if (projectVM != value)
                {
                    var old = projectVM;

                    projectVM = value;
                    RaisePropertyChanged(nameof(ProjectViewModel));

                    // The project that was replaced is disposed here, so callers must not keep
                    // their own references to it.
                    old?.Dispose();
                }
            }
        }

        /// <summary>
        /// Each of these three is created once in InitializeProject and then stays the same
        /// instance.
        /// </summary>
        public DelegateCommand NewCommand { get; private set; }
        public DelegateCommand OpenCommand { get; private set; }
        /// <summary>
        /// SaveCommand and SaveAsCommand build a new command on every read, so CanExecute and
        /// Execute in the save prompt work on separate instances.
        /// </summary>
        public DelegateCommand SaveCommand => new DelegateCommand(() => SaveProject(false));
        public DelegateCommand SaveAsCommand => new DelegateCommand(() => SaveProject(true));
        public DelegateCommand ImportArborSonic3DCommand { get; private set; }

        /// <summary>
        /// Creates the first project and then the command closures; each closure reads
        /// ProjectViewModel when it runs, so it always works on the current project.
        /// </summary>
        private void InitializeProject()
        {
            CreateNewProject_WithoutTouchingOutputDirFiles();

            // New asks about unsaved changes first. Only then does it clear the output directory
            // and start an empty project, which is marked unchanged last, because rendering and
            // creation may set the flag.
            NewCommand = new DelegateCommand(() =>
            {
                NotifyUserIfProjectChangedAndOptionallySave(out bool abort);
                if (abort) return;
                // Removes the previous project's output files, which ImportData would otherwise
                // read into the new project.
                OutputVM.CleanOutputDirectory();
                CreateNewProject_WithoutTouchingOutputDirFiles();
                UpdateRenderer();
                ProjectViewModel.MarkProjectAsUnchanged();
            });

            // A cancel in the save prompt or in the file dialog leaves the current project
            // untouched.
            OpenCommand = new DelegateCommand(() =>
            {
                NotifyUserIfProjectChangedAndOptionallySave(out bool abort);
                if (abort) return;

                // Only files with the .fae extension are offered.
                if (!WindowsDialog.OpenFileDialog("Open project", "Zennorio PrivoTo project (*.fae)|*.fae", out string nativeFilePath))
                    return;

                LoadProject(nativeFilePath);
            });

            // Replaces the current layer's sensor layout with one layer from an imported .f3d
            // project; measurements and other layers are left as they are.
            ImportArborSonic3DCommand = new DelegateCommand(() =>
            {
                // The overwrite question is asked only when the current layout already has
                // content; an empty layout is replaced without asking.
                if (!ProjectViewModel.CurrentLayer.SensorLayoutViewModel.IsEmptyLayout())
                {
                    ShowImportQuestionDialog(out bool canImport);
                    if (!canImport) return;
                }

                if (!WindowsDialog.OpenFileDialog("Import ArborSonic3D project", "Zennorio ArborSonic3D project (*.f3d)|*.f3d", out string nativeFilePath))
                    return;

                // load the project
                List<KeyValuePair<string, ISensorLayoutShape>> layers;
                try
                {
                    // Each pair holds a layer name, which is shown in the choice window, and its
                    // shape; a null or empty result ends the import without a message.
                    layers = ArborSonic3DProject.ImportFrom(nativeFilePath);

                    // ensure there is at least one layer
                    if (layers == null || layers.Count == 0) return;
                }
                catch (Exception ex)
                {
                    // Any import exception shows a message and hands the exception to
                    // MainWindow.HandleException, with the source file attached to the report; the
                    // project is not changed.
                    MessageBox.Show("The contents of the file could not be imported. An error report will be created with the file in question attached.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    LayoutRender.WindowsDX.MainWindow.HandleException(ex, false, true, report =>
                    {
                        report.AddFile(nativeFilePath, false);
                    });
                    return;
                }

                // Repeats until a valid layer is applied or the user cancels. When there are
                // several layers, a rejected choice opens the choice window again; with a single
                // layer, a rejection ends the command.
                while (true)
                {
                    // if there is more than one layer, we'll have to ask which one to select
                    ISensorLayoutShape selectedLayerShape = layers[0].Value;

                    // With exactly one layer it is used directly, without showing the choice
                    // window.
                    if (layers.Count > 1)
                    {
                        var layerSelectionWindow = new SelectArborSonic3DLayerWindow(layers.Select(pair => pair.Key).ToArray())
                        {
                            Owner = Application.Current.MainWindow
                        };

                        bool? layerSelected = layerSelectionWindow.ShowDialog();
                        // Closing or cancelling the choice window ends the import without changes.
                        if (layerSelected != true) return;

                        selectedLayerShape = layers[layerSelectionWindow.SelectedIndex].Value;
                    }

                    // The count must lie in the range MinSensorCount to MaxSensorCount, both ends
                    // included; for example, with limits 4 and 32, a value of 3 or 33 is rejected
                    // and 4 is accepted.
                    int numSensors = selectedLayerShape.SensorCount;

                    // warn the user if it looks like there might be a problem
                    if (numSensors < PrivoToLayerComponent.MinSensorCount)
                    {
                        MessageBox.Show(Application.Current.MainWindow, $"The number of sensors in the selected layer ({numSensors}) is less than the minimum required ({PrivoToLayerComponent.MinSensorCount}) for PrivoTo.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        // continue shows the choice window again, so the user can pick another
                        // layer from the same file.
                        if (layers.Count > 1) continue;
                        return;
                    }
                    else if (numSensors > PrivoToLayerComponent.MaxSensorCount)
                    {
                        MessageBox.Show(Application.Current.MainWindow, $"The number of sensors in the selected layer ({numSensors}) is greater than the maximum allowed ({PrivoToLayerComponent.MaxSensorCount}) for PrivoTo.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        if (layers.Count > 1) continue;
                        return;
                    }

                    // and also if there already are measurements loaded, that have a different sensor count:
                    int projectSensorCount = ProjectViewModel.CurrentLayer.SensorCount;
                    bool hasMeasurements = ProjectViewModel.CurrentLayer.MeasurementComponent.HasMeasurementDataFiles;
                    // Existing measurement files fix the sensor count. A layout with another count
                    // is refused only when such files exist; without them, any count in range is
                    // accepted.
                    if (projectSensorCount != numSensors && hasMeasurements)
                    {
                        MessageBox.Show(Application.Current.MainWindow, $"The sensor count of the current measurements ({projectSensorCount}) does not match the selected geometry ({numSensors}). Geometry not imported.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        if (layers.Count > 1) continue;
                        return;
                    }

                    // finaly: set it
                    ProjectViewModel.CurrentLayer.UpdateLayout(selectedLayerShape);
                    // The layout is redrawn at once and then marked as a project change, so the
                    // save prompt and the title reflect it.
                    UpdateRenderer();

                    // An imported layout is an unsaved change, which the title shows.
                    ProjectViewModel.UpdateProjectChangedStatus();
                    break;
                }
            });
        }

        /// <summary>
        /// If the current project has changed and was not yet saved, asks the user to optionally save the project.
        /// </summary>
        public void NotifyUserIfProjectChangedAndOptionallySave(out bool abort)
        {
            // Only a project flagged as changed can set abort. No project, or an unchanged one,
            // always gives abort false.
            if (ProjectViewModel?.HasProjectChanged == true)
            {
                if (ProjectViewModel.CanSaveProject)
                {
                    // Yes saves and continues, No drops the changes and continues, and Cancel (the
                    // only other result of this box) sets abort. The default button is Yes.
                    var result = MessageBox.Show("The project has changed. Would you like to save these changes first?", "Project changed.", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);

                    if (result == MessageBoxResult.Yes)
                    {
                        // abort is false after Yes whatever SaveProject then does, including its
                        // own early returns for an empty project or a cancelled file dialog.
                        if (SaveCommand.CanExecute(null))
                        {
                            SaveCommand.Execute(null);
                        }

                        abort = false;
                    }
                    else if (result == MessageBoxResult.No)
                    {
                        abort = false;
                    }
                    else
                    {
                        abort = true;
                    }
                }
                else
                {
                    // In this box the meaning is reversed: Yes keeps the user in the current
                    // project (abort), and No discards the changes and lets the caller go on.
                    var result = MessageBox.Show("The project has changed, but it can not be saved without a valid sensor layout.\n\n" +
                        "Would you like to finish working on the project, instead of discarding these changes?", "Project changed.", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);

                    if (result == MessageBoxResult.No)
                    {
                        abort = false;
                    }
                    else
                    {
                        abort = true;
                    }
                }
            }
            else
            {
                abort = false;
            }
        }

        /// <summary>
        /// The answer comes from settings when one was stored; otherwise it comes from the dialog,
        /// and is stored only when the user ticked remember and actually chose Yes or No.
        /// </summary>
        private void ShowImportQuestionDialog(out bool canImport)
        {
            // A null setting means no remembered answer, which leads to the dialog.
            bool? userChoice = SettingsVM.ImportOverwriteQuestionAnswer;

            if (userChoice.HasValue)
            {
                canImport = userChoice.Value;
            }
            else
            {
                var window = new ImportOverwriteQuestionWindow
                {
                    Owner = Application.Current.MainWindow
                };
                window.ShowDialog();

                // YesNo is a nullable bool, so a dialog closed without a choice counts as a
                // refusal.
                canImport = window.YesNo == true;

                // save the answer
                bool notAnswered = !(canImport || window.YesNo == false);

                // notAnswered is true only when YesNo is null, so closing the dialog is never
                // remembered, even with RememberAnswer ticked.
                if (window.RememberAnswer && !notAnswered)
                {
                    SettingsVM.ImportOverwriteQuestionAnswer = canImport;
                    SettingsVM.Save();
                }
            }
        }

        /// <summary>
        /// Replaces the project without clearing the output directory; the caller decides whether
        /// that directory is cleaned, as New and LoadProject both do just before.
        /// </summary>
        private void CreateNewProject_WithoutTouchingOutputDirFiles()
        {
            // The project gets the currently selected colour scheme and the three app directories.
            // The callback first imports the output data and then redraws, in that order.
            ProjectViewModel = new ProjectViewModel(uiHandler, SettingsVM, SelectedColorScheme, OutputViewModel.TemporaryAppDataDirectoryPath, OutputViewModel.OutputDirectoryPath, OutputViewModel.AppExecutableDirectoryPath,
                () =>
                {
                    ImportData();
                    UpdateRenderer();
                }, ShowOptionsWindowCommand);

            // The new layer shows the view of the selected tab, as a tab change does.
            OnViewChanged(selectedTabIndex < 2 ? RenderViewOptions.SensorsOnly : RenderViewOptions.Full2D);
            UpdateRenderer();
        }

        /// <summary>
        /// A layout edit makes the old triangle data invalid, so it is cleared and the temporary
        /// file is saved. During loading both steps are skipped, and only the redraw happens.
        /// </summary>
        private void OnSensorLayout_ShapeChanged(object sender, EventArgs e)
        {
            if (!ProjectViewModel.IsLoading)
            {
                // Runs before the temporary save, so the saved file no longer holds data from the
                // old layout.
                ProjectViewModel.CurrentLayer.RendererComponent.PrepareDeleteData();
                ProjectViewModel.SaveTemporaryFile();
            }

            UpdateRenderer();
        }

        /// <summary>
        /// Always starts from a clean output directory and a fresh project, then points that
        /// project at the file. A load failure falls back to a new project and stops here.
        /// </summary>
        private void LoadProject(string nativeFilePath)
        {
            OutputVM.CleanOutputDirectory();
            CreateNewProject_WithoutTouchingOutputDirFiles();

            // The storage is rooted at the file's folder, and the project file is addressed by its
            // bare name inside that folder.
            var storage = new DotNetStorage(Path.GetDirectoryName(nativeFilePath));
            ProjectViewModel.SetProjectFile(storage, storage.RootDirectory.Combine(Path.GetFileName(nativeFilePath), false));

            try
            {
                // Any exception is caught. The message and the switch to New are posted to the UI
                // handler and run later, after this method has returned.
                ProjectViewModel.LoadProject();
            }
            catch
            {
                // loading error - close project
                uiHandler.BeginInvoke(() =>
                {
                    MessageBox.Show("The project could not be loaded!\n\nThis may be caused by a damaged file, or a project created by a newer version of the application.", "Project error", MessageBoxButton.OK, MessageBoxImage.Hand);

                    // Clearing the changed flag first stops New from asking to save the failed
                    // project.
                    ProjectViewModel.MarkProjectAsUnchanged();
                    NewCommand.Execute(null);
                });
                return;
            }

            // Writes the loaded layer's data as output files, which ImportData reads back straight
            // afterwards into LatestRawData.
            OutputVM.WriteOutputFiles(ProjectViewModel.CurrentLayer);

            ImportData();

            // Raised here even when LatestRawData stayed the same reference, in which case its
            // setter raises nothing.
            RaisePropertyChanged(nameof(NumTriangles));

            // The scale is taken from the loaded layer's resistances, not from the raw output
            // data; a manual scale is kept.
            if (AutoScaleColorSchemes) ScaleAllColorSchemes(true, false);

            // Runs last, because the import and the rescaling before it can set the changed flag.
            ProjectViewModel.MarkProjectAsUnchanged();
        }

        /// <summary>
        /// Save writes to the known file when there is one; Save As, or a project without a file,
        /// first asks for a path.
        /// </summary>
        private void SaveProject(bool saveAs)
        {
            if (!ProjectViewModel.CanSaveProject)
            {
                MessageBox.Show("The project could not be saved, because not all necessary data is available, or the data availble is faulty.", "Could not save", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // A project without measurement files is saved only after an explicit Yes; the default
            // button is No.
            if (!ProjectViewModel.CurrentLayer.MeasurementComponent.HasMeasurementDataFiles)
            {
                var result = MessageBox.Show("The project does not have measurements, only a sensor layout. It is recommended that all projects have both, to avoid \"empty\" projects.\n\nWould you like to save it despite that?", "Empty project.", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                if (result == MessageBoxResult.No) return;
            }

            // Cancelling the file dialog returns before SetProjectFile, so the old file binding is
            // kept.
            if (saveAs || !ProjectViewModel.ProjectFileExists)
            {
                if (!WindowsDialog.SaveFileDialog("Save project", "Zennorio PrivoTo project (*.fae)|*.fae", out string nativeFilePath))
                    return;

                var storage = new DotNetStorage(Path.GetDirectoryName(nativeFilePath));
                ProjectViewModel.SetProjectFile(storage, storage.RootDirectory.Combine(Path.GetFileName(nativeFilePath), false));
            }

            ProjectViewModel.SaveProject();
        }

        public OutputViewModel OutputVM { get; }

        public SettingsViewModel SettingsVM { get; }

        public EvaluationViewModel EvaluationVM { get; }

        /// <summary>
        /// The setter also raises NumTriangles, because that count is read from this data.
        /// </summary>
        public DatReader.Data LatestRawData
        {
            get => latestRawData;
            private set
            {
                if (latestRawData != value)
                {
                    latestRawData = value;

                    RaisePropertyChanged(nameof(LatestRawData));
                    RaisePropertyChanged(nameof(NumTriangles));
                }
            }
        }

        /// <summary>
        /// True while the evaluation runs, the project loads, or the current measurement is busy.
        /// Missing objects in the chain count as not busy.
        /// </summary>
        public bool IsBusy => EvaluationVM.IsBusy || ProjectViewModel?.IsLoading == true || ProjectViewModel?.CurrentLayer?.MeasurementViewModel?.IsBusy == true;
        
        /// <summary>
        /// The setter runs checks that can post a change back to the previous tab.
        /// </summary>
        public int SelectedTabIndex
        {
            get => selectedTabIndex;
            set
            {
                OnSelectedTabIndexChanged(value, false);
            }
        }

        /// <summary>
        /// suppressFurtherChange is true only for those reverts, so a revert that fails the same
        /// checks cannot post yet another revert.
        /// </summary>
        private void OnSelectedTabIndexChanged(int newValue, bool suppressFurtherChange)
        {
            int oldValue = this.selectedTabIndex;

            if (oldValue != newValue)
            {
                selectedTabIndex = newValue;
                RaisePropertyChanged(nameof(SelectedTabIndex));

                // Tabs 0 and 1 show only the sensors; every later tab shows the full 2D view.
                OnViewChanged(newValue < 2 ? RenderViewOptions.SensorsOnly : RenderViewOptions.Full2D);

                // Leaving tab 0, for example 0 to 2, always stops the caliper, even if the layout
                // check below then moves the view back.
                if (oldValue == 0) // on start sensor
                {
                    // turn of caliper at next change
                    StopCaliper();

                    // With invalid layout parameters the new index and view stay in place for now,
                    // and the message and the revert are posted to run later through the UI
                    // handler.
                    if (!ProjectViewModel.CurrentLayer.SensorLayoutViewModel.ShapeHasValidParameters)
                    {
                        uiHandler.BeginInvoke(() =>
                        {
                            // show error message
                            MessageBox.Show("The sensor layout has invalid parameters. Please fix them before continuing.",
                                "Invalid sensor layout", MessageBoxButton.OK, MessageBoxImage.Warning);

                            // revert sensor layout tab change
                            if (!suppressFurtherChange)
                            {
                                // Re-entering with the old index sets the view again and runs the
                                // busy check, but no further revert is posted.
                                OnSelectedTabIndexChanged(oldValue, true);
                            }
                        });

                        return;
                    }
                }

                // A busy state also leads to a revert. The new tab's view was already applied
                // above and stays until the posted revert runs.
                if (IsBusy) // someone is working - do not allow tab switch (keep at same tab)
                {
                    if (!suppressFurtherChange)
                    {
                        uiHandler.BeginInvoke(() =>
                        {
                            OnSelectedTabIndexChanged(oldValue, true);
                        });
                    }

                    return;
                }
            }
        }

        /// <summary>
        /// Only defined RenderViewOptions values pass; the value is stored on the current layer, so
        /// a project must exist by this point.
        /// </summary>
        private void OnViewChanged(RenderViewOptions newView)
        {
            if (!Enum.IsDefined(typeof(RenderViewOptions), newView))
                throw new ArgumentException("Invalid view!");

            // Each layer keeps its own view, which is why a newly created project gets the view of
            // the selected tab again.
            ProjectViewModel.CurrentLayer.CurrentRenderView = newView;
        }

        /// <summary>
        /// No backing field: both wireframe and gradient rendering are stored only in sensorGame
        /// and are read from there.
        /// </summary>
        public bool ShowWireframe
        {
            get => sensorGame.ShowWireframe;
            set
            {
                if (sensorGame.ShowWireframe != value)
                {
                    sensorGame.ShowWireframe = value;
                    RaisePropertyChanged(nameof(ShowWireframe));
                }
            }
        }

        public bool GradientRendering
        {
            get => sensorGame.GradientRendering;
            set
            {
                if (sensorGame.GradientRendering != value)
                {
                    sensorGame.GradientRendering = value;
                    RaisePropertyChanged(nameof(GradientRendering));
                }
            }
        }

        /// <summary>
        /// Reads the output directory, rescales when auto scaling is on, and then loads the legacy
        /// data into the project. Without a project it does nothing.
        /// </summary>
        public void ImportData()
        {
            if (ProjectViewModel == null) return;

            // The new data always replaces LatestRawData; the setter raises notifications only
            // when the reference changes.
            LatestRawData = DatReader.ReadFrom(OutputViewModel.OutputDirectoryPath);

            // The scale must be set before LoadLegacyData, which builds the render data with the
            // selected scheme; a manual scale is kept.
            if (AutoScaleColorSchemes) ScaleAllColorSchemes(false, true);

            // The selected scheme may be null during a scheme swap, and ?. passes null in that
            // case.
            ProjectViewModel.LoadLegacyData(OutputViewModel.OutputDirectoryPath, LatestRawData, SelectedColorScheme?.Scheme);
        }

        /// <summary>
        /// Sends the current layer's state to sensorGame. This is the single place where sensor
        /// positions, raw data, electrodes and colour scheme are set together.
        /// </summary>
        public void UpdateRenderer()
        {
            if (ProjectViewModel == null) return;

            // Invalid layout parameters clear the sensor positions instead of sending them.
            if (ProjectViewModel.CurrentLayer.SensorLayoutViewModel.ShapeHasValidParameters)
            {
                sensorGame.SensorPositionsInM = ProjectViewModel.CurrentLayer.SensorLayoutViewModel.SensorPositionsInM;
            }
            else
            {
                sensorGame.SensorPositionsInM = null;
            }

            // Any view value that is not handled throws, so a new RenderViewOptions member needs
            // its own case here.
            switch (ProjectViewModel.CurrentLayer.CurrentRenderView)
            {
                case RenderViewOptions.SensorsOnly:
                    sensorGame.RawData = null;
                    sensorGame.Electrodes = ProjectViewModel.CurrentLayer.MeasurementViewModel.LastABMNRead;
                    sensorGame.ColorScheme = null; // overview has fixed colors
                    break;
                case RenderViewOptions.Full2D:
                    var rendererData = ProjectViewModel.CurrentLayer.RendererComponent.Data;
                    // Triangles and resistances are copied into new arrays, so the game gets a
                    // snapshot; without renderer data it gets null.
                    sensorGame.RawData = rendererData == null ? null : new TreeLayerRenderer.RenderData(rendererData.TrianglesInM.ToArray(), rendererData.ResistancesInOhm.ToArray());
                    sensorGame.Electrodes = ProjectViewModel.CurrentLayer.MeasurementViewModel.LastABMNRead;
                    sensorGame.ColorScheme = SelectedColorScheme.Scheme;
                    break;
                default:
                    throw new NotImplementedException($"Unknown render view option: {ProjectViewModel.CurrentLayer.CurrentRenderView}!");
            }
        }

        private void OnCurrentLayer_RenderedViewChanged(object sender, EventArgs e)
        {
            UpdateRenderer();
        }

        // selected color scheme is present in both these (or none exist)
        public ColorSchemeViewModel[] ColorSchemes
        {
            get => colorSchemes;
            // Every assignment through the property counts as a user action and rebuilds the
            // render data.
            set => SetColorSchemes(value, true);
        }

        /// <summary>
        /// Swaps the scheme array while keeping the selection by index, so the rescaled copy at the
        /// same position becomes the selected scheme.
        /// </summary>
        private void SetColorSchemes(ColorSchemeViewModel[] newColorSchemes, bool userAction)
        {
            if (newColorSchemes == null || newColorSchemes.Length == 0)
                throw new ArgumentException("No color schemes!");

            // Empty arrays and null entries are refused before any state changes.
            if (newColorSchemes.Where(v => v == null).Count() != 0) throw new Exception("null color scheme!");

            // A reference comparison; every rescale builds a new array, so in practice this always
            // goes ahead.
            if (colorSchemes != newColorSchemes)
            {
                // nuke the selected color scheme, so not to call property change with non existing data
                int restoreSelectedColorScheme = selectedColorSchemeIndex;
                // With index -1 the getter returns null, so listeners never see the old index
                // applied to an array of another length.
                selectedColorSchemeIndex = -1;
                RaisePropertyChanged(nameof(SelectedColorScheme));

                colorSchemes = newColorSchemes;
                RaisePropertyChanged(nameof(ColorSchemes));

                // re-set selected color scheme
                selectedColorSchemeIndex = restoreSelectedColorScheme;
                RaisePropertyChanged(nameof(SelectedColorScheme));

                // Only a user action rebuilds the render data; the setup rescale passes false.
                OnSelectedColorSchemeChanged(userAction);
            }
        }

        /// <summary>
        /// Index into ColorSchemes, or -1 while a swap is running. It starts at 0, the first loaded
        /// scheme.
        /// </summary>
        private int selectedColorSchemeIndex;
        public ColorSchemeViewModel SelectedColorScheme
        {
            // Returns null when the index is -1 or the array is still null.
            get => selectedColorSchemeIndex == -1 ? null : ColorSchemes?[selectedColorSchemeIndex];
            set => SetSelectedColorScheme(value, true);
        }

        /// <summary>
        /// The scheme must be an entry of the current array, matched by reference, so a rescaled
        /// copy from an older array is refused.
        /// </summary>
        private void SetSelectedColorScheme(ColorSchemeViewModel newColorScheme, bool userAction)
        {
            if (newColorScheme == null) throw new ArgumentNullException(nameof(newColorScheme));

            if (SelectedColorScheme != newColorScheme)
            {
                int index = Array.IndexOf(ColorSchemes, newColorScheme);
                if (index == -1) throw new ArgumentException("Color scheme not found!");

                selectedColorSchemeIndex = index;
                RaisePropertyChanged(nameof(SelectedColorScheme));

                OnSelectedColorSchemeChanged(userAction);
            }
        }

        /// <summary>
        /// Re-renders the legacy data with the new scheme, saves the temporary file and redraws.
        /// Without a project or raw data nothing happens.
        /// </summary>
        private void OnSelectedColorSchemeChanged(bool forceUpdateRenderer)
        {
            if (forceUpdateRenderer)
            {
                // At startup ProjectViewModel is still null, so the first selection of a scheme
                // does no work here.
                if (ProjectViewModel != null && LatestRawData != null)
                {
                    ProjectViewModel.CurrentLayer.PrepareRenderDataFromLegacyData(LatestRawData, SelectedColorScheme?.Scheme);
                    ProjectViewModel.SaveTemporaryFile();
                    UpdateRenderer();
                }
            }
        }

        /// <summary>
        /// Starts true: every ImportData and LoadProject rescales the schemes to fit the data.
        /// </summary>
        private bool autoScaleColorSchemes = true;
        public bool AutoScaleColorSchemes
        {
            get => autoScaleColorSchemes;
            set
            {
                if (autoScaleColorSchemes != value)
                {
                    autoScaleColorSchemes = value;
                    RaisePropertyChanged(nameof(AutoScaleColorSchemes));
                    // The manual scale command can run only while auto scaling is off, so it must
                    // be told about each change.
                    ManualSetColorSchemesCommand.RaiseCanExecuteChanged();

                    // Switching auto scaling back on rescales from the current layer's
                    // resistances, as a user action.
                    if (value)
                    {
                        ScaleAllColorSchemes(true, false);
                    }
                }
            }
        }

        public DelegateCommand ManualSetColorSchemesCommand { get; private set; }

        /// <summary>
        /// Schemes come from a colorschemes folder next to the entry assembly, followed by two
        /// built-in schemes, always in this order.
        /// </summary>
        private static ColorSchemeViewModel[] LoadColorSchemes()
        {
            string directory = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "colorschemes");

            // Blue at stop 0 and red at stop 1; blue_white_red adds white in the middle, with
            // stops 0, 1 and 2.
            var blueRedScheme = new ColorSchemeViewModel("blue_red", new ColorScheme(new ColorScheme.ColorData[]
            {
                new ColorScheme.ColorData(0.0f, Color.Blue),
                new ColorScheme.ColorData(1.0f, Color.Red)
            }));

            var blueWhiteRedScheme = new ColorSchemeViewModel("blue_white_red", new ColorScheme(new ColorScheme.ColorData[]
            {
                new ColorScheme.ColorData(0.0f, Color.Blue),
                new ColorScheme.ColorData(1.0f, Color.White),
                new ColorScheme.ColorData(2.0f, Color.Red)
            }));

            return ColorSchemeViewModel.LoadFromDirectory(directory).Concat(new ColorSchemeViewModel[]
            {
                blueRedScheme,
                blueWhiteRedScheme
            }).ToArray();
        }

        /// <summary>
        /// Loaded once per type; every rescale copies these entries, so they themselves keep their
        /// loaded scale.
        /// </summary>
        private static readonly ColorSchemeViewModel[] DefaultColorSchemes = LoadColorSchemes();

        /// <summary>
        /// Scales the schemes to 0..1 and then picks the first scheme whose name contains rainbow,
        /// ignoring case. If none matches, the scheme at index 0 stays selected.
        /// </summary>
        private void InitializeColorSchemes()
        {
            // set initial color schemes
            ScaleAllColorSchemes(0.0f, 1.0f, false);

            // select rainbow as starting scheme
            SelectedColorScheme = ColorSchemes.FirstOrDefault(cs => cs.Name.IndexOf("rainbow", StringComparison.OrdinalIgnoreCase) != -1) ?? SelectedColorScheme;

            // The manual command applies the chosen range as a user action, and only when the
            // window returned one.
            ManualSetColorSchemesCommand = new DelegateCommand(() =>
            {
                var selection = ShowColorSchemeWindow();
                if (selection.shouldApply) ScaleAllColorSchemes(selection.min, selection.max, true);
            }, () => AutoScaleColorSchemes == false);
        }

        /// <summary>
        /// Every scheme in the new array is a copy of its default, scaled to the same min and max.
        /// </summary>
        private void ScaleAllColorSchemes(float newMin, float newMax, bool userAction)
        {
            SetColorSchemes(DefaultColorSchemes.Select(cs => cs.CreateCopy(newMin, newMax)).ToArray(), userAction);
        }

        /// <summary>
        /// The values come either from the output triangles' colour indicators or from the current
        /// layer's resistances. The schemes are scaled to their range.
        /// </summary>
        private void ScaleAllColorSchemes(bool userAction, bool getColorIndicatorsFromOutputDirectory)
        {
            var colorIndicators = getColorIndicatorsFromOutputDirectory
                ? LatestRawData?.DescartesTriangles?.Select(t => t.ColorIndicator)?.ToArray()
                : ProjectViewModel.CurrentLayer.RendererComponent.Data?.ResistancesInOhm?.ToArray();

            // With no values the schemes keep their current scale.
            if (colorIndicators == null || colorIndicators.Length == 0) return;

            float min = colorIndicators.Min();
            float max = colorIndicators.Max();
            // An empty range is widened by one; for example, values all 5.0 give a scale of 5 to
            // 6.
            if (min == max) max++;

            ScaleAllColorSchemes(min, max, userAction);
        }

        /// <summary>
        /// The last range accepted in the manual window; NaN until the first accept.
        /// </summary>
        private float lastScaleMin = float.NaN;
        private float lastScaleMax = float.NaN;

        /// <summary>
        /// Returns the range only when the user accepts the window; without raw data the window is
        /// not shown and nothing is applied.
        /// </summary>
        private (bool shouldApply, float min, float max) ShowColorSchemeWindow()
        {
            if (LatestRawData == null) return (false, float.NaN, float.NaN);

            var scaleViewModel = new ColorSchemeScaleViewModel(uiHandler, LatestRawData);

            // Reopening shows the last accepted range. The first time, the window starts from the
            // data's own minimum and maximum.
            if (!float.IsNaN(lastScaleMin))
            {
                scaleViewModel.ColorSchemeMin = lastScaleMin;
                scaleViewModel.ColorSchemeMax = lastScaleMax;
            }
            else
            {
                scaleViewModel.ColorSchemeMin = scaleViewModel.MinColorIndicator;
                scaleViewModel.ColorSchemeMax = scaleViewModel.MaxColorIndicator;
            }

            var scaleWindow = new ColorSchemeScaleWindow
            {
                DataContext = scaleViewModel
            };

            bool? result = scaleWindow.ShowDialog();

            // Only an accept updates the remembered range; a cancel keeps the previous values.
            if (result == true)
            {
                lastScaleMin = scaleViewModel.ColorSchemeMin;
                lastScaleMax = scaleViewModel.ColorSchemeMax;
                return (true, scaleViewModel.ColorSchemeMin, scaleViewModel.ColorSchemeMax);
            }
            return (false, float.NaN, float.NaN);
        }

        public Window MainWindow => mainWindow;

        internal static readonly Version AppVersion = LoadVersion();

        /// <summary>
        /// Reads the embedded version.txt resource and parses its trimmed text; Version.Parse
        /// throws for text that is not a version.
        /// </summary>
        private static Version LoadVersion()
        {
            using (var stream = typeof(MainViewModel).Assembly.GetManifestResourceStream("LayoutRender.WindowsDX.version.txt"))
            {
                using (var reader = new StreamReader(stream))
                {
                    return Version.Parse(reader.ReadToEnd().Trim());
                }
            }
        }

        /// <summary>
        /// Built from the version and the project's file name, and raised again whenever
        /// WindowTitleFileName changes.
        /// </summary>
        public string WindowTitle => "Zennorio PrivoTo v" + AppVersion + " - " + ProjectViewModel.WindowTitleFileName;

        public DelegateCommand ShowOptionsWindowCommand { get; }

        /// <summary>
        /// The scheduler's unattended run (--command ReadSaveExit) is under way.
        /// </summary>
        internal bool IsReadSaveExit { get; set; }

        /// <summary>
        /// Opens the modal options window with the settings, but only while the current layer's
        /// caliper is stopped.
        /// </summary>
        private void ShowOptionsWindow()
        {
            if (ProjectViewModel.CurrentLayer.SensorLayoutViewModel.BtCaliperVM.Status != BluetoothCaliperViewModel.StatusOption.Stopped) return;

            var window = new OptionsWindow();
            window.Owner = mainWindow;

            var windowVM = new OptionsWindowViewModel(uiHandler, window, SettingsVM);
            window.DataContext = windowVM;

            window.ShowDialog();
        }

        /// <summary>
        /// The caliper is stopped through its start/stop toggle, which is why it only runs when the
        /// status is not already Stopped.
        /// </summary>
        private void StopCaliper()
        {
            var btCaliper = ProjectViewModel.CurrentLayer.SensorLayoutViewModel.BtCaliperVM;

            // stop caliper if needed
            if (btCaliper.Status != BluetoothCaliperViewModel.StatusOption.Stopped)
            {
                btCaliper.StartStopCommand.Execute(null);
            }
        }

        /// <summary>
        /// Shows one line per sensor, numbered from 1. For index 0 and a distance of 12.345, the
        /// line reads " 1:  12.3 cm" with an invariant decimal point.
        /// </summary>
        public DelegateCommand ShowSensorDistancesCommand => new DelegateCommand(() =>
        {
            if (ProjectViewModel.CurrentLayer.SensorLayoutViewModel.ShapeHasValidParameters)
            {
                var distances = ProjectViewModel.CurrentLayer.SensorLayoutViewModel.DistancesInCM;

                // Nothing is shown when the layout parameters are invalid.
                new DcfaOutputWindow
                {
                    Owner = mainWindow,
                    Title = "Distances in centimeters",
                    DataContext = string.Join(Environment.NewLine, distances.Select((d, index) => string.Format(CultureInfo.InvariantCulture, "{0,2}:{1,6:F1} cm", index + 1, d)).ToArray()),
                    textBox =
                    {
                        FontSize = 24,
                        TextWrapping = TextWrapping.Wrap
                    }
                }.ShowDialog();
            }
        });

        /// <summary>
        /// Zero when no raw data or no triangles are loaded.
        /// </summary>
        public int NumTriangles => LatestRawData?.DescartesTriangles?.Length ?? 0;

        /// <summary>
        /// FileMode.Create creates or overwrites the file, and the open stream passes to the
        /// savePngImage delegate.
        /// </summary>
        public DelegateCommand SaveImageCommand => new DelegateCommand(() =>
        {
            if (!WindowsDialog.SaveFileDialog("Save image", "PNG Image (*.png)|*.png", out string nativeFilePath))
                return;

            savePngImage(new FileStream(nativeFilePath, FileMode.Create, FileAccess.Write, FileShare.None));
        });

        // commandline stuff

        internal static string CommandLineProjectPath
        {
            // Scans the arguments after the executable path and returns the full path of the first
            // existing file with the .fae extension, ignoring case; otherwise null.
            get
            {
                // find project from commandline
                var commandlineArgs = Environment.GetCommandLineArgs();

                // Index 0 is skipped because it holds the program itself.
                for (int i = 1; i < commandlineArgs.Length; i++)
                {
                    string filePath = commandlineArgs[i];
                    if (string.Equals(Path.GetExtension(filePath), ".fae", StringComparison.OrdinalIgnoreCase)
                        && File.Exists(filePath))
                    {
                        return Path.GetFullPath(filePath);
                    }
                }

                return null;
            }
        }

    }
}
