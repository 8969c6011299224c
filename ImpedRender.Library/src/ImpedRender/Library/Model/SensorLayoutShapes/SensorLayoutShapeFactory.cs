/*
 * Maps each of the three sensor layout classes to a fixed lowercase key and back, so that a
 * layout's kind can be stored as a string and later rebuilt for a given sensor count. GetShapeType
 * turns a type or an instance into its key, and Create turns a key into a new layout. Both
 * directions throw ArgumentException for anything outside the three known kinds.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Zennorio.Core;
using ImpedRender.Library.Rendering.Coord;

namespace ImpedRender.Library.Model.SensorLayoutShapes
{
    public static class SensorLayoutShapeFactory
    {
        private const string Circle = "circle";
        private const string Ellipse = "ellipse";
        private const string Irregular = "irregular";

        public static string GetShapeType(Type shapeType)
        {
            if (shapeType == null) throw new ArgumentNullException("shapeType");

            // The comparison is on the exact runtime type, so a class derived from one of these
            // layouts gets no key and reaches the exception below.
            if (shapeType == typeof(CircleSensorLayout)) return SensorLayoutShapeFactory.Circle;
            if (shapeType == typeof(EllipseSensorLayout)) return SensorLayoutShapeFactory.Ellipse;
            if (shapeType == typeof(IrregularSensorLayout)) return SensorLayoutShapeFactory.Irregular;
            throw new ArgumentException("Unknown shape type: " + shapeType.FullName + "!");
        }

        public static string GetShapeType(ISensorLayoutShape shape)
        {
            if (shape == null) throw new ArgumentNullException("shape");
            // A null shape is rejected here, before GetType would be called on it.
            return GetShapeType(shape.GetType());
        }

        public static ISensorLayoutShape Create(string shapeType, int sensorCount)
        {
            // The match is ordinal and case-sensitive: "Circle" or " circle" throws. A null key
            // matches none of the three and also ends in the ArgumentException, not an
            // ArgumentNullException.
            if (string.Equals(Circle, shapeType, StringComparison.Ordinal))
                return new CircleSensorLayout(sensorCount);
            if (string.Equals(Ellipse, shapeType, StringComparison.Ordinal))
                return new EllipseSensorLayout(sensorCount);
            if (string.Equals(Irregular, shapeType, StringComparison.Ordinal))
                return new IrregularSensorLayout(sensorCount);
            throw new ArgumentException("Unknown shape type: \"" + shapeType + "\"!");
        }
    }
}
