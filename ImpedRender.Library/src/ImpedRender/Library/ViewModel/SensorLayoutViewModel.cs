/*
 * Exposes the sensor layout shape of a layer to the UI. It covers choosing a shape type, editing
 * its named numeric parameters through child ShapeParameterViewModel items, and deriving sensor
 * positions. Changing the shape name replaces the shape in the layout component and rebuilds the
 * parameter list. A change to the layer's sensor count also rebuilds the list. Editing a parameter
 * value goes straight to the shape and then raises the parent's change notifications and
 * ShapeChanged event. The chosen shape name is remembered in the settings.
 */
using ImpedRender.Library.Model;
using ImpedRender.Library.Model.SensorLayoutShapes;
using ImpedRender.Library.Rendering.Coord;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ImpedRender.Library.ViewModel
{
    public class SensorLayoutViewModel : Zennorio.Core.PropertyChangedBase, IDisposable
    {
        private readonly LayerViewModel layerVM;
        private readonly SensorLayoutComponent layout;
        private readonly SettingsViewModel settingsVM;

        public SensorLayoutViewModel(
            Zennorio.Core.IUIThreadHandler uiHandler,
            LayerViewModel layer,
            SettingsViewModel settingsVM,
            SensorLayoutComponent layoutComponent,
            string executableDirectoryPath,
            System.Windows.Input.ICommand showOptionsWindowCommand,
            bool isLoadingProjectFile)
            : base(uiHandler)
        {
            this.settingsVM = settingsVM ?? throw new ArgumentNullException(nameof(settingsVM));
            // Created before layerVM and layout are assigned, and receives this instance while
            // still under construction.
            this.BtCaliperVM = new BluetoothCaliperViewModel(this.uiHandler, settingsVM, this, executableDirectoryPath, showOptionsWindowCommand);
            this.layerVM = layer ?? throw new ArgumentNullException(nameof(layer));
            this.layout = layoutComponent ?? throw new ArgumentNullException(nameof(layoutComponent));
            this.layerVM.SensorCountChanged += () =>
            {
                UpdateShapeParameters();
            };

            // When a project file is loaded, the shape already in the layout component is kept,
            // because its own name is assigned back and the setter skips unchanged types.
            // Otherwise the last name from settings is used, then the first shape name.
            string lastSelectedShapeName = isLoadingProjectFile ? this.SelectedShapeName : null;
            this.SelectedShapeName = lastSelectedShapeName ?? settingsVM.LastLayoutShapeName ?? ShapeNames[0];
            if (isLoadingProjectFile)
            {
                // Stores the loaded project's shape as the remembered name, since the setter does
                // not write settings when the type is unchanged.
                settingsVM.LastLayoutShapeName = lastSelectedShapeName;
            }

            // Needed because the SelectedShapeName setter builds parameters only when the shape
            // type actually changes.
            this.UpdateShapeParameters();
        }

        public void Dispose()
        {
            ClearPropertyChanged();
        }

        public BluetoothCaliperViewModel BtCaliperVM { get; }

        public ISensorLayoutShape CurrentShape => this.layout.Shape;

        public IReadOnlyList<double> DistancesInCM => this.CurrentShape.DistancesInCM;

        public Descartes2D[] SensorPositionsInM
        {
            get
            {
                // Positions are derived only from valid parameters; callers should check
                // ShapeHasValidParameters first.
                if (!this.ShapeHasValidParameters) throw new InvalidOperationException("Invalid shape parameters!");
                var v = this.CurrentShape.CoordinatesInCM;
                var result = new Descartes2D[v.Count];
                for (int i = 0; i < result.Length; ++i)
                {
                    // Converts centimeters to meters, for example (50, 20) cm becomes (0.5, 0.2)
                    // m.
                    result[i] = v[i] * 0.01f;
                }
                return result;
            }
        }

        /// <summary>
        /// The order follows ShapeTypes, so index 0 is the circle layout.
        /// </summary>
        public string[] ShapeNames => ShapeTypes.Select(t => SensorLayoutShapeFactory.GetShapeType(t)).ToArray();

        public string SelectedShapeName
        {
            get => SensorLayoutShapeFactory.GetShapeType(this.CurrentShape.GetType());
            // Matching is ordinal and case-sensitive. A null or unknown name falls back to the
            // first shape type.
            set
            {
                Type newLayoutType = null;
                foreach (var candidateType in ShapeTypes)
                {
                    if (string.Equals(value, SensorLayoutShapeFactory.GetShapeType(candidateType), StringComparison.Ordinal))
                    {
                        newLayoutType = candidateType;
                        break;
                    }
                }
                if (newLayoutType == null) newLayoutType = ShapeTypes[0];

                if (this.CurrentShape.GetType() != newLayoutType)
                {
                    // The new shape is created with the layer's current sensor count.
                    this.layout.ChangeSensorShape(newLayoutType, layerVM.SensorCount);
                    this.settingsVM.LastLayoutShapeName = value;
                    RaisePropertyChanged(nameof(SelectedShapeName));
                    UpdateShapeParameters();
                }
            }
        }

        public ShapeParameterViewModel[] CurrentShapeParameters { get; private set; }

        public ShapeParameterViewModel SelectedShapeParameter { get; private set; }

        public bool ShapeHasValidParameters => this.CurrentShape.HasValidParameters;

        /// <summary>
        /// Rebuilds the parameter items for the current shape, clearing the selection first. Known
        /// parameter names get fixed labels. Any other name must contain '-' and is shown with its
        /// halves reversed, for example "A-B" becomes "Distance between B and A (in centimeters)".
        /// A name without '-' makes splitted[1] throw.
        /// </summary>
        internal void UpdateShapeParameters()
        {
            var paramNames = this.CurrentShape.ParameterNames;
            var currentShapeParameters = new ShapeParameterViewModel[paramNames.Length];
            for (int i = 0; i < paramNames.Length; ++i)
            {
                string displayName = paramNames[i];
                if (SensorLayoutParameterNames.Comparer.Equals(paramNames[i], SensorLayoutParameterNames.Diagonal1InCM))
                {
                    displayName = "Vertical axis (in centimeters)";
                }
                else if (SensorLayoutParameterNames.Comparer.Equals(paramNames[i], SensorLayoutParameterNames.Diagonal2InCM))
                {
                    displayName = "Horizontal axis (in centimeters)";
                }
                else if (SensorLayoutParameterNames.Comparer.Equals(paramNames[i], SensorLayoutParameterNames.CircumferenceInCM))
                {
                    displayName = "Circumference (in centimeters)";
                }
                else if (SensorLayoutParameterNames.Comparer.Equals(paramNames[i], SensorLayoutParameterNames.PenetrationDepthInCM))
                {
                    displayName = "Penetration depth (in centimeters)";
                }
                else if (SensorLayoutParameterNames.Comparer.Equals(paramNames[i], SensorLayoutParameterNames.BarkThicknessInCM))
                {
                    displayName = "Bark thickness (in centimeters)";
                }
                else
                {
                    string[] splitted = paramNames[i].Split('-');
                    displayName = "Distance between " + splitted[1].Trim() + " and " + splitted[0].Trim() + " (in centimeters)";
                }
                currentShapeParameters[i] = new ShapeParameterViewModel(this.uiHandler, this, paramNames[i], displayName);
            }
            // On the first call the list is still null, so Select returns without changing
            // anything.
            this.Select(null);
            this.CurrentShapeParameters = currentShapeParameters;
            RaisePropertyChanged(nameof(CurrentShapeParameters));
            OnShapeChanged();
        }

        /// <summary>
        /// Accepts null or an item of the current list, compared by reference. Returns true only
        /// when the selection actually changed. With an empty or missing list it always returns
        /// false, even for null.
        /// </summary>
        public bool Select(ShapeParameterViewModel vm)
        {
            if ((this.CurrentShapeParameters?.Length ?? 0) == 0) return false;

            if (CurrentShapeParameters.Where(p => p == vm).Count() > 0 || vm == null)
            {
                if (this.SelectedShapeParameter != vm)
                {
                    this.SelectedShapeParameter = vm;
                    RaisePropertyChanged(nameof(SelectedShapeParameter));
                    return true;
                }
            }

            return false;
        }

        public void SelectNextShapeParameter()
        {
            if ((this.CurrentShapeParameters?.Length ?? 0) == 0) return;

            // Moves forward but never wraps. With 3 items and the last one selected, nextIndex is
            // 3 and is clamped to index 2, so Select reports no change. A selection not in the
            // list gives IndexOf -1, which moves to item 0.
            int nextIndex = this.SelectedShapeParameter == null ? 0 : Array.IndexOf(this.CurrentShapeParameters, this.SelectedShapeParameter) + 1;
            var nextItem = this.CurrentShapeParameters[Math.Min(nextIndex, CurrentShapeParameters.Length - 1)];
            this.Select(nextItem);
        }

        /// <summary>
        /// The order sets the default: index 0 is used when no name matches and when settings have
        /// no saved name.
        /// </summary>
        private static readonly Type[] ShapeTypes =
        {
            typeof(CircleSensorLayout),
            typeof(EllipseSensorLayout),
            typeof(IrregularSensorLayout)
        };

        public event EventHandler ShapeChanged;

        /// <summary>
        /// Raises notifications for every property derived from the shape, then the ShapeChanged
        /// event.
        /// </summary>
        private void OnShapeChanged()
        {
            this.RaisePropertyChanged("CurrentShape");
            this.RaisePropertyChanged("ShapeHasValidParameters");
            this.RaisePropertyChanged("DistancesInCM");
            this.RaisePropertyChanged("SensorPositionsInM");
            this.RaisePropertyChanged("SelectedShapeName");
            this.ShapeChanged?.Invoke(this, EventArgs.Empty);
        }

        internal void OnProjectLoaded()
        {
            OnShapeChanged();
        }

        /// <summary>
        /// Creates a fresh shape of the same type and sensor count and compares every parameter
        /// exactly. Returns true only if all still equal those fresh values.
        /// </summary>
        public bool IsEmptyLayout()
        {
            var newShape = SensorLayoutShapeFactory.Create(
                SensorLayoutShapeFactory.GetShapeType(this.CurrentShape),
                this.CurrentShape.SensorCount);
            foreach (var paramName in newShape.ParameterNames)
            {
                if (newShape.GetParameter(paramName) != this.CurrentShape.GetParameter(paramName))
                    return false;
            }
            return true;
        }

        public class ShapeParameterViewModel : Zennorio.Core.PropertyChangedBase
        {
            private readonly SensorLayoutViewModel parent;
            /// <summary>
            /// Captured at creation, so the item stays bound to that shape; UpdateShapeParameters
            /// replaces all items whenever the shape changes.
            /// </summary>
            private readonly ISensorLayoutShape shape;

            internal ShapeParameterViewModel(Zennorio.Core.IUIThreadHandler uiHandler, SensorLayoutViewModel layoutVM, string paramName, string displayName)
                : base(uiHandler)
            {
                if (string.IsNullOrEmpty(paramName)) throw new ArgumentException("Invalid argumnet: paramName");
                if (string.IsNullOrWhiteSpace(displayName)) throw new ArgumentException("Invalid argumnet: displayName");

                this.parent = layoutVM ?? throw new ArgumentNullException(nameof(layoutVM));
                this.shape = this.parent.CurrentShape;
                this.ParameterName = paramName;
                this.DisplayName = displayName.Trim();
            }

            public string DisplayName { get; }

            public string ParameterName { get; }

            public double Value
            {
                get => this.shape.GetParameter(this.ParameterName);
                set
                {
                    // Writes and notifies only on a real change. The parent then refreshes
                    // positions, validity and distances and raises ShapeChanged.
                    if (this.Value != value)
                    {
                        this.shape.SetParameter(this.ParameterName, value);
                        RaisePropertyChanged("Value");
                        parent.OnShapeChanged();
                    }
                }
            }
        }
    }
}
