/*
 * Presents a circular sensor layout by wrapping an EllipseSensorLayout whose two diagonals are
 * kept equal. Only the circumference setter adds logic of its own: it writes the value to the
 * ellipse and then derives both diagonals from it. Depth, bark thickness, sensor count,
 * coordinates, distances, validity, max radius and the Changed event are passed straight through.
 * Parameters can also be read and written by name through the interface. The constructor builds
 * the ellipse before calling InitializeParameters, which relies on it.
 */
using System;
using System.Collections.Generic;

using ImpedRender.Library.Rendering.Coord;

namespace ImpedRender.Library.Model.SensorLayoutShapes
{
    public class CircleSensorLayout : ISensorLayoutShape
    {
        /// <summary>
        /// Holds all the state: the circle keeps no fields of its own, so every value read back
        /// comes from this ellipse.
        /// </summary>
        private readonly EllipseSensorLayout ellipse;

        public CircleSensorLayout(int numSensors)
        {
            this.ellipse = new EllipseSensorLayout(numSensors);
            // With no previous shape, this lets the ellipse set its own defaults and then sets the
            // circumference to 1 cm, giving diagonals of 1/π, about 0.318 cm.
            InitializeParameters();
        }

        public double CircumferenceInCM
        {
            get => ellipse.CircumferenceInCM;
            set
            {
                ellipse.CircumferenceInCM = value;

                // A circle's circumference is pi times its diameter, so both ellipse diagonals get
                // the same value. For example, C = 31.4 gives about 10 cm.
                double diag = value / Math.PI; // = Math.PI * d where d = diagonal
                ellipse.Diagonal1InCM = diag;
                ellipse.Diagonal2InCM = diag;
            }
        }

        public double PenetrationDepthInCM
        {
            get => ellipse.PenetrationDepthInCM;
            set => ellipse.PenetrationDepthInCM = value;
        }

        public double BarkThicknessInCM
        {
            get => ellipse.BarkThicknessInCM;
            set => ellipse.BarkThicknessInCM = value;
        }

        public int SensorCount => ellipse.SensorCount;

        /// <summary>
        /// These keys must match the ones that GetParameter and SetParameter recognise.
        /// </summary>
        public string[] ParameterNames => new string[] { SensorLayoutParameterNames.CircumferenceInCM, SensorLayoutParameterNames.PenetrationDepthInCM, SensorLayoutParameterNames.BarkThicknessInCM };

        /// <summary>
        /// This is an explicit implementation, so it is callable only through an ISensorLayoutShape
        /// reference. Names are matched with SensorLayoutParameterNames.Comparer, and a name that
        /// matches none of the three keys raises KeyNotFoundException.
        /// </summary>
        double ISensorLayoutShape.GetParameter(string parameterName)
        {
            if (SensorLayoutParameterNames.Comparer.Equals(parameterName, SensorLayoutParameterNames.CircumferenceInCM)) return CircumferenceInCM;
            if (SensorLayoutParameterNames.Comparer.Equals(parameterName, SensorLayoutParameterNames.PenetrationDepthInCM)) return PenetrationDepthInCM;
            if (SensorLayoutParameterNames.Comparer.Equals(parameterName, SensorLayoutParameterNames.BarkThicknessInCM)) return BarkThicknessInCM;

            throw new KeyNotFoundException("Unknown sensor layout parameter: \"" + parameterName + "\".");
        }

        void ISensorLayoutShape.SetParameter(string parameterName, double value)
        {
            if (SensorLayoutParameterNames.Comparer.Equals(parameterName, SensorLayoutParameterNames.CircumferenceInCM))
            {
                // Goes through the property so the diagonals are derived as well, not only the
                // ellipse's circumference.
                this.CircumferenceInCM = value;
                return;
            }

            if (SensorLayoutParameterNames.Comparer.Equals(parameterName, SensorLayoutParameterNames.PenetrationDepthInCM))
            {
                this.PenetrationDepthInCM = value;
                return;
            }

            if (SensorLayoutParameterNames.Comparer.Equals(parameterName, SensorLayoutParameterNames.BarkThicknessInCM))
            {
                this.BarkThicknessInCM = value;
                return;
            }

            throw new KeyNotFoundException("Unknown sensor layout parameter: \"" + parameterName + "\".");
        }

        public bool HasValidParameters => this.ellipse.HasValidParameters;

        /// <summary>
        /// Values are copied only from another circle. For any other shape the ellipse initialises
        /// itself from it, and the circumference is then reset to 1 cm so both diagonals stay
        /// equal.
        /// </summary>
        public void InitializeParameters(ISensorLayoutShape previousShape = null)
        {
            var previousCircle = previousShape as CircleSensorLayout;
            if (previousCircle != null)
            {
                // Circumference is copied first, and its setter also rewrites both diagonals, so
                // they follow from the copied value.
                this.CircumferenceInCM = previousCircle.CircumferenceInCM;
                this.PenetrationDepthInCM = previousCircle.PenetrationDepthInCM;
                this.BarkThicknessInCM = previousCircle.BarkThicknessInCM;
                return;
            }

            this.ellipse.InitializeParameters(previousShape);

            // C:
            CircumferenceInCM = 1;
        }

        public IReadOnlyList<Descartes2D> CoordinatesInCM => this.ellipse.CoordinatesInCM;
        public IReadOnlyList<double> DistancesInCM => this.ellipse.DistancesInCM;
        public event EventHandler Changed
        {
            // Handlers are registered on the wrapped ellipse itself, so they fire for any change
            // it reports, including changes made through this class.
            add => ellipse.Changed += value;
            remove => ellipse.Changed -= value;
        }

        public double MaxRadiusInCM => this.ellipse.MaxRadiusInCM;
    }
}
