using Zennorio.Core;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using ImpedRender.Library.Model.SensorLayoutShapes;
using Microsoft.Xna.Framework;

namespace ImpedRender.Library.Model
{
    /// <summary>
    /// A project component describing the layout of impdenace tomography sensor positions.
    /// </summary>
    public class SensorLayoutComponent : ProjectComponentBase
    {
        /// <summary>
        /// The component type of <see cref="SensorLayoutComponent"/>. Identifies it in a project JSON and allows for looking it up using <see cref="IProject.FindComponent{T}(string, StringComparer)"/>.
        /// </summary>
        public const string ComponentType = "sensorLayout";

        private const int FormatVersion = 1;

        /// <summary>
        /// Constructs a new <see cref="SensorLayoutComponent"/> instance, assigning it's <see cref="SensorLayoutComponent.ComponentType"/> and ID.
        /// </summary>
        /// <param name="componentName">The ID of the new component. For finding a component instance of a specific project; defaults to <see cref="SensorLayoutComponent.ComponentType"/></param>
        public SensorLayoutComponent(string componentName = ComponentType) : base(ComponentType, componentName)
        {
            // Makes sure a new component always has a shape, so Shape is never null before
            // loading.
            OnReset();
        }

        /// <summary>
        /// Will always return <see langword="true"/>, as analysis projects always contain a sensor layout.
        /// </summary>
        public override bool CanSave => true;

        /// <summary>
        /// Sets <see cref="Shape" /> to a newly initalized instance of <see cref="CircleSensorLayout" /> with 10 sensors.
        /// </summary>
        protected override void OnReset()
        {
            // Setting Shape through the property moves the Changed subscription away from the old
            // shape, so edits to a replaced shape no longer mark this component as changed.
            Shape = new CircleSensorLayout(10);
        }

        private ISensorLayoutShape shape;

        /// <summary>
        /// The sensor layout.
        /// </summary>
        public ISensorLayoutShape Shape
        {
            get => shape; private set
            {
                // Assigning the same instance again is skipped, so the handler is never subscribed
                // twice.
                if (shape != value)
                {
                    if (shape != null)
                    {
                        shape.Changed -= OnShapeChanged;
                    }
                    shape = value;
                    if (shape != null)
                    {
                        shape.Changed += OnShapeChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Creates a new instance of the same layout shape type as <see cref="Shape"/> with the given sensor count, transferring all parameters.
        /// </summary>
        /// <param name="newSensorCount"></param>
        public void ChangeSensorShape(int newSensorCount)
        {
            ChangeSensorShape(Shape.GetType(), newSensorCount);
        }

        /// <summary>
        /// Creates a new instance of the given shape type with the given sensor count, transferring all parameters.
        /// </summary>
        /// <param name="newSensorCount"></param>
        public void ChangeSensorShape(Type shapeType, int newSensorCount)
        {
            // Only even counts of zero or more are accepted. For example, 10 and 12 pass, while 9
            // and -2 throw.
            if (newSensorCount < 0 || newSensorCount % 2 != 0)
            {
                throw new ArgumentException($"Invalid new sensor count: {newSensorCount}!");
            }
            var layout = SensorLayoutShapeFactory.Create(SensorLayoutShapeFactory.GetShapeType(shapeType), newSensorCount);
            // The previous shape is passed so its parameter values carry over to the new shape.
            // This must happen before Shape is replaced, because the field still holds the old
            // layout at this point.
            layout.InitializeParameters(shape);
            Shape = layout;

            // The property setter only wires up events, so the swap is marked as changed here
            // explicitly.
            MarkAsChanged();
        }

        /// <summary>
        /// Loads the sensor layout shape from JSON.
        /// </summary>
        /// <param name="componentFormatVersionFound"></param>
        /// <param name="json"></param>
        /// <exception cref="FormatException"></exception>
        protected override void OnLoading(int componentFormatVersionFound, JObject json)
        {
            if (componentFormatVersionFound != FormatVersion)
            {
                throw new FormatException($"Unknown format version: {componentFormatVersionFound}! (Expected: {FormatVersion})");
            }
            var sensorCount = (int)json["sensorCount"];
            var shapeStr = (string)json["shape"];
            // The values go to SetParameter unconverted; like the key, they are in centimetres.
            var shapeParamsInCMJson = ((JObject)json["shapeParametersInCM"]).Children().Cast<JProperty>().ToArray();

            var loadedShape = SensorLayoutShapeFactory.Create(shapeStr, sensorCount);
            foreach (var shapeParamJson in shapeParamsInCMJson)
            {
                loadedShape.SetParameter(shapeParamJson.Name, (double)shapeParamJson.Value);
            }
            // Loading does not call MarkAsChanged, so a freshly loaded project does not show up as
            // modified.
            this.Shape = loadedShape;
        }

        /// <summary>
        /// Saves the sensor layout shape to JSON.
        /// </summary>
        /// <param name="componentFormatVersion"></param>
        /// <param name="json"></param>
        protected override void OnSaving(out int componentFormatVersion, out JObject json)
        {
            componentFormatVersion = FormatVersion;
            // GetParameter values are written unconverted, under the same key that OnLoading
            // reads.
            var shapeParamsInCMJson = Shape.ParameterNames.Select(parameterName => new JProperty(parameterName, Shape.GetParameter(parameterName))).ToArray();
            json = new JObject(
                new JProperty("sensorCount", Shape.SensorCount),
                new JProperty("shape", SensorLayoutShapeFactory.GetShapeType(Shape)),
                new JProperty("shapeParametersInCM", new JObject(shapeParamsInCMJson))
            );
        }

        /// <summary>
        /// Nothing happens in here.
        /// </summary>
        protected override void OnSaved()
        { }

        private void OnShapeChanged(object sender, EventArgs e)
        {
            MarkAsChanged();
        }
    }
}
