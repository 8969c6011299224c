/*
 * Wraps one layer component for binding and owns the layout and measurement view models built in
 * the constructor. Changes that alter the picture (color scheme, render view, layout shape) all go
 * through RaiseRenderedViewChanged, which raises a RendererComponent property change and then
 * RenderedViewChanged. Sensor count changes raise a SensorCount property change and
 * SensorCountChanged, whether they come from the SensorCount setter, from UpdateLayout or from a
 * project load. After the project archive has been loaded, OnProjectLoaded must be called so the
 * layout view model is rebuilt from the loaded layout and listeners are refreshed.
 */
using Zennorio.Core;
using static ImpedRender.Library.FileFormats.DatReader;
using ImpedRender.Library.Model;
using ImpedRender.Library.Model.SensorLayoutShapes;
using ImpedRender.Library.Rendering;
using ImpedRender.Library.Rendering.Coord;
using System;
using System.Linq;
using System.Windows.Input;

namespace ImpedRender.Library.ViewModel
{
    public class LayerViewModel : PropertyChangedBase, IDisposable
    {
        private readonly SettingsViewModel settingsVM;
        private readonly PrivoToLayerComponent layer;

        private readonly string appExecutableDirectoryPath;
        private readonly ICommand showOptionsWndCommand;

        private ColorSchemeViewModel currentColorSchemeVM;

        private RenderViewOptions currentRenderView;

        /// <summary>
        /// executableDirectoryPath must not be blank, and settings, layerComponent and
        /// showOptionsWindowCommand must not be null. A null initialColorSchemeVM also throws
        /// ArgumentNullException, from the CurrentColorSchemeViewModel setter.
        /// </summary>
        public LayerViewModel(ProjectViewModel projectVM, SettingsViewModel settings, PrivoToLayerComponent layerComponent, ColorSchemeViewModel initialColorSchemeVM, IUIThreadHandler uiHandler, string outputDirectoryPath, string executableDirectoryPath, Action updateRenderer, ICommand showOptionsWindowCommand)
            : base(uiHandler)
        {
            if (string.IsNullOrWhiteSpace(executableDirectoryPath))
            {
                throw new ArgumentException("Invalid argument: executableDirectoryPath!");
            }
            settingsVM = settings ?? throw new ArgumentNullException("settings");
            layer = layerComponent ?? throw new ArgumentNullException("layerComponent");
            appExecutableDirectoryPath = executableDirectoryPath;
            showOptionsWndCommand = showOptionsWindowCommand ?? throw new ArgumentNullException("showOptionsWindowCommand");

            // Built with isLoadingProjectFile false; OnProjectLoaded replaces it with one built
            // with true.
            this.SensorLayoutViewModel = new SensorLayoutViewModel(uiHandler, this, settingsVM, layer.SensorLayout, appExecutableDirectoryPath, showOptionsWindowCommand, isLoadingProjectFile: false);
            this.MeasurementViewModel = new MeasurementViewModel(uiHandler, settingsVM, projectVM, this, outputDirectoryPath, updateRenderer, showOptionsWindowCommand);
            this.CurrentColorSchemeViewModel = initialColorSchemeVM;

            // Layout shape edits made through the child view model reach renderer listeners
            // through this forwarding handler.
            this.SensorLayoutViewModel.ShapeChanged += (s, e) => { this.RaiseRenderedViewChanged(); };
        }

        public void Dispose()
        {
            this.ClearPropertyChanged();
            this.SensorLayoutViewModel.Dispose();
            this.MeasurementViewModel.Dispose();

            this.SensorCountChanged = null;
        }

        public SensorLayoutViewModel SensorLayoutViewModel { get; private set; }

        public MeasurementViewModel MeasurementViewModel { get; }

        /// <summary>
        /// A null value throws; assigning the instance already held raises nothing.
        /// </summary>
        public ColorSchemeViewModel CurrentColorSchemeViewModel
        {
            get
            {
                return this.currentColorSchemeVM;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                if (this.currentColorSchemeVM != value)
                {
                    this.currentColorSchemeVM = value;
                    this.RaisePropertyChanged("CurrentColorSchemeViewModel");
                    this.RaiseRenderedViewChanged();
                }
            }
        }
        #region Sensor layout and shape

        /// <summary>
        /// An actual change is written to the layer, stored as LastSensorCount and saved to
        /// settings each time. For example, setting 16 while the layer already holds 16 skips the
        /// save and both notifications.
        /// </summary>
        public int SensorCount
        {
            get
            {
                return layer.SensorCount;
            }
            set
            {
                if (layer.SensorCount != value)
                {
                    layer.SensorCount = value;
                    settingsVM.LastSensorCount = value;
                    settingsVM.Save();
                    this.RaisePropertyChanged("SensorCount");
                    this.SensorCountChanged?.Invoke();
                }
            }
        }

        public event Action SensorCountChanged;

        /// <summary>
        /// Switches the layout to the shape's type and sensor count, then copies each named
        /// parameter onto the layout's own shape, so the passed object itself is not kept. Unlike
        /// the SensorCount setter, this does not write LastSensorCount to the settings.
        /// </summary>
        public void UpdateLayout(ISensorLayoutShape shape)
        {
            if (shape == null)
            {
                throw new ArgumentNullException("shape");
            }

            int oldSensorCount = layer.SensorCount;
            // The shape must be changed first, because the parameters are then set on the new
            // instance that ChangeSensorShape puts in Shape.
            layer.SensorLayout.ChangeSensorShape(shape.GetType(), shape.SensorCount);
            foreach (var paramName in shape.ParameterNames)
            {
                layer.SensorLayout.Shape.SetParameter(paramName, shape.GetParameter(paramName));
            }

            // Lets the layout view model re-read the parameters copied above.
            this.SensorLayoutViewModel.UpdateShapeParameters();

            // A changed count is told as the SensorCount setter tells it.
            if (layer.SensorCount != oldSensorCount)
            {
                this.RaisePropertyChanged("SensorCount");
                this.SensorCountChanged?.Invoke();
            }
        }
        #endregion

        public event EventHandler RenderedViewChanged;

        private void RaiseRenderedViewChanged()
        {
            this.RaisePropertyChanged("RendererComponent");
            this.RenderedViewChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A value cast from a number outside RenderViewOptions throws ArgumentException; an
        /// unchanged value raises nothing.
        /// </summary>
        public RenderViewOptions CurrentRenderView
        {
            get
            {
                return this.currentRenderView;
            }
            set
            {
                if (!Enum.IsDefined(typeof(RenderViewOptions), value))
                {
                    throw new ArgumentException();
                }
                if (this.currentRenderView != value)
                {
                    this.currentRenderView = value;
                    this.RaisePropertyChanged("CurrentRenderView");
                    this.RaiseRenderedViewChanged();
                }
            }
        }

        public PrivoTo2DRendererComponent RendererComponent { get => layer.Renderer; }

        /// <summary>
        /// Each legacy triangle becomes a Triangle2D whose color is looked up in colorScheme at its
        /// ColorIndicator. This raises no RenderedViewChanged itself.
        /// </summary>
        public void PrepareRenderDataFromLegacyData(Data legacyData, ColorScheme colorScheme)
        {
            if (legacyData == null)
            {
                throw new ArgumentNullException("legacyData");
            }
            if (colorScheme == null)
            {
                throw new ArgumentNullException("colorScheme");
            }

            // Parallel to the triangle array below: index i in both refers to the same legacy
            // triangle.
            var indicators = legacyData.DescartesTriangles.Select(dt => dt.ColorIndicator).ToArray();

            var rawData = new PrivoTo2DRendererComponent.RawData(legacyData.DescartesSensorPositions, // list of sensor positions
                legacyData.DescartesTriangles.Select(dt => new Triangle2D<Descartes2D>(dt.Point1, dt.Point2, dt.Point3, colorScheme.GetColorAt(dt.ColorIndicator))).ToArray(),
                indicators);
            layer.Renderer.PrepareData(rawData);
        }


        #region Measurement
        /// <summary>
        /// Returns false when the directory does not exist; otherwise returns whatever the
        /// measurement component reports for adding the files found there.
        /// </summary>
        internal bool TryPrepareMeasurementDataFromLegacyFiles(string directoryPath)
        {
            if (!System.IO.Directory.Exists(directoryPath))
            {
                return false;
            }

            return layer.Measurement.PrepareAddMeasurementDataFiles(directoryPath);
        }

        public PrivoToMeasurementComponent MeasurementComponent { get => layer.Measurement; }

        public PrivoToEvaluationComponent EvaluationComponent { get => layer.Evaluation; }
        #endregion

        internal void OnProjectLoaded()
        {
            // Rebuilt so it picks up the layout that was just loaded, with isLoading true. The old
            // instance is disposed, and the new one forwards its shape changes as the first did.
            this.SensorLayoutViewModel.Dispose();
            this.SensorLayoutViewModel = new SensorLayoutViewModel(uiHandler, this, settingsVM, layer.SensorLayout, appExecutableDirectoryPath, showOptionsWndCommand, isLoadingProjectFile: true);
            this.SensorLayoutViewModel.ShapeChanged += (s, e) => { this.RaiseRenderedViewChanged(); };
            this.RaisePropertyChanged("SensorLayoutViewModel");

            // Runs after the layout view model is replaced, and before the count and render
            // notifications.
            this.MeasurementViewModel.OnProjectLoaded();

            // Raised without comparing counts, since the loaded layout may differ from what
            // listeners last saw.
            this.RaisePropertyChanged("SensorCount");
            this.SensorCountChanged?.Invoke();
            this.RaiseRenderedViewChanged();
        }

        /// <summary>
        /// Used by ProjectViewModel to put back the changed state after saving a copy elsewhere.
        /// </summary>
        internal void MarkAsChanged()
        {
            layer.MarkAsChanged();
        }
    }
}
