/*
 * Sensor layout shape whose parameters are read and written by name, optionally seeded from a
 * previous shape, exposing centimetre coordinates, distances, maximum radius and a Changed event.
 */
using System;
using System.Collections.Generic;
using ImpedRender.Library.Rendering.Coord;

namespace ImpedRender.Library.Model.SensorLayoutShapes
{
    public interface ISensorLayoutShape
    {
        int SensorCount { get; }
        string[] ParameterNames { get; }
        double GetParameter(string parameterName);
        void SetParameter(string parameterName, double value);
        bool HasValidParameters { get; }
        void InitializeParameters(ISensorLayoutShape previousShape = null);
        IReadOnlyList<Descartes2D> CoordinatesInCM { get; }
        IReadOnlyList<double> DistancesInCM { get; }
        double MaxRadiusInCM { get; }
        event EventHandler Changed;
    }
}
