/*
 * Central names of the data files in a measurement directory; DatReader combines Points,
 * Electrodes, Triangles and Resistances with a directory path to locate its inputs.
 */
namespace ImpedRender.Library.FileFormats
{
    public static class FileNames
    {
        public const string Points = "points.dat";
        public const string Electrodes = "electrodes.dat";
        public const string Resistances = "resistances.dat";
        public const string UpdatedBinaryResistances = "resistances_shift_vector.bin";
        public const string Triangles = "triangles.dat";
        public const string TrianglesAfterEdgeDivision = "triangles_after_edge_division.dat";
        public const string SmoothingMatrix = "smoothing_matrix.dat";
        public const string MeasurementOrder = "measurement_program.dat";
        public const string MeasurementData = "measurement_data.dat";
        public const string ExpandedMeasurementData = "measurement_data_expanded.dat";
        public const string FullHardwareData = "full_hardware_output.dat";
    }
}
