using CsvHelper;
using Zennorio.Core;
using ImpedRender.Library.Rendering;
using ImpedRender.Library.Rendering.Coord;
using Microsoft.Xna.Framework;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ImpedRender.Library.Model
{
    /// <summary>
    /// A project component for a rendered impedenace tomography project.
    /// </summary>
    public class PrivoTo2DRendererComponent : ProjectComponentBase
    {
        /// <summary>
        /// The component type of <see cref="PrivoTo2DRendererComponent"/>. Identifies it in a project JSON and allows for looking it up using <see cref="IProject.FindComponent{T}(string, StringComparer)"/>.
        /// </summary>
        public const string ComponentType = "privoTo2DRenderer";

        /// <summary>
        /// Written by OnSaving and compared exactly in OnLoading. Any other stored value makes
        /// loading throw.
        /// </summary>
        private const int FormatVersion = 1;
        private const int DefaultBufferSize = 1024;

        /// <summary>
        /// Constructs a new <see cref="PrivoTo2DRendererComponent"/> instance, assigning it's <see cref="PrivoTo2DRendererComponent.ComponentType"/> and ID.
        /// </summary>
        /// <param name="componentName">The ID of the new component. For finding a component instance of a specific project; defaults to <see cref="PrivoTo2DRendererComponent.ComponentType"/></param>
        public PrivoTo2DRendererComponent(string componentName = ComponentType) : base(ComponentType, componentName) { }

        /// <summary>
        /// A data container for an impedance tomography project with an privoto brand device; providing all required information for a render.
        /// </summary>
        public class RawData
        {
            /// <summary>
            /// Instantiates a new <see cref="RawData"/> instance.
            /// </summary>
            /// <param name="sensorsInM">The global project position of all sensors in meters. Will be copied.</param>
            /// <param name="trianglesInM">The global project positions of all triangles in meters. Will be copied.</param>
            /// <param name="resistancesInOhm">The resistances for each triangle in ohms. Will be copied.</param>
            public RawData(Descartes2D[] sensorsInM, Triangle2D<Descartes2D>[] trianglesInM, float[] resistancesInOhm)
            {
                if (sensorsInM == null || sensorsInM.Length == 0)
                {
                    throw new ArgumentException("No sensors!");
                }
                if (trianglesInM == null || trianglesInM.Length == 0)
                {
                    throw new ArgumentException("No triangles!");
                }
                if (resistancesInOhm == null || resistancesInOhm.Length == 0)
                {
                    throw new ArgumentException("No resistances!");
                }
                if (trianglesInM.Length != resistancesInOhm.Length)
                {
                    throw new ArgumentException("There must be exactly the same amount of triangles and resistances!");
                }
                foreach (var triangle in trianglesInM)
                {
                    // The CSV keeps a single RGB column per triangle, so only uniform fills
                    // survive a round trip.
                    if (triangle.Fill1 != triangle.Fill2 || triangle.Fill1 != triangle.Fill3)
                    {
                        throw new ArgumentException("Triangle fill color must be uniform!");
                    }
                    // ParseHexColor always restores alpha 255, so any other alpha would change on
                    // reload.
                    if (triangle.Fill1.A != 255)
                    {
                        throw new ArgumentException("Triangle fill color may not be transparent!");
                    }
                }

                // The arrays are cloned so later changes to the caller's arrays do not alter this
                // instance.
                SensorPositionsInM = new ReadOnlyCollection<Descartes2D>((Descartes2D[])sensorsInM.Clone());
                TrianglesInM = new ReadOnlyCollection<Triangle2D<Descartes2D>>((Triangle2D<Descartes2D>[])trianglesInM.Clone());
                ResistancesInOhm = new ReadOnlyCollection<float>((float[])resistancesInOhm.Clone());
            }

            /// <summary>
            /// Global project positions of all sensors in meters.
            /// </summary>
            public ReadOnlyCollection<Descartes2D> SensorPositionsInM { get; }
            /// <summary>
            /// The global project positions of all triangles in meters.
            /// </summary>
            public ReadOnlyCollection<Triangle2D<Descartes2D>> TrianglesInM { get; }
            /// <summary>
            /// The resistances for each triangle in ohms.
            /// </summary>
            public ReadOnlyCollection<float> ResistancesInOhm { get; }
        }
        /// <summary>
        /// Provides all required render information
        /// </summary>
        public RawData Data { get; private set; }

        /// <summary>
        /// Will be false; this component is not required for all projects.
        /// </summary>
        protected override bool IsRequiredComponent => false;

        /// <summary>
        /// Will be <see langword="true"/> if data has been prepared using <see cref="PrepareData(RawData)"/> or exists on disk.
        /// </summary>
        public override bool CanSave => hasRenderDataPreparedOrAvailable;
        /// <summary>
        /// This is set by PrepareData before anything is saved. PrepareDeleteData does not clear
        /// it, so CanSave can stay true after a delete is pending.
        /// </summary>
        private bool hasRenderDataPreparedOrAvailable = false;

        /// <summary>
        /// Resets the loaded render data and <see cref="Data"/>.
        /// </summary>
        protected override void OnReset()
        {
            Data = null;
            hasRenderDataPreparedOrAvailable = false;
        }

        private RawData LoadRawData()
        {
            // Both files are required. If only one exists, the result is no data, and no partial
            // data is loaded.
            if (DataFiles.FileExists(FileName.Sensors, true) && DataFiles.FileExists(FileName.Triangles, true))
            {
                Descartes2D[] sensorsInM = null;
                DataFiles.ReadFile(FileName.Sensors, (stream) =>
                {
                    sensorsInM = ReadSensors(stream);
                });
                Triangle2D<Descartes2D>[] trianglesInM = null;
                float[] resistancesInOhm = null;
                DataFiles.ReadFile(FileName.Triangles, (stream) =>
                {
                    ReadTriangles(stream, out trianglesInM, out resistancesInOhm);
                });
                // The RawData constructor validates the loaded data again, so an empty or
                // mismatched file throws instead of yielding partial data.
                return new RawData(sensorsInM, trianglesInM, resistancesInOhm);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Loads the required render data of this rendererer from disk.
        /// </summary>
        protected override void OnLoading(int componentFormatVersionFound, JObject json)
        {
            if (componentFormatVersionFound != FormatVersion)
            {
                throw new FormatException($"Unknown format version: {componentFormatVersionFound}! (Expected: {FormatVersion})");
            }
            Data = LoadRawData();
            // A project with no render files still loads, leaving Data null and CanSave false.
            hasRenderDataPreparedOrAvailable = Data != null;
        }

        /// <summary>
        /// Nothing happens here.
        /// </summary>
        protected override void OnSaving(out int componentFormatVersion, out JObject json)
        {
            componentFormatVersion = FormatVersion;
            // All state lives in the CSV data files, so the JSON only carries the format version.
            json = new JObject();
        }

        /// <summary>
        /// Reloads data.
        /// </summary>
        protected override void OnSaved()
        {
            // Data is reloaded from disk after a save, so a pending delete or newly prepared data
            // shows in Data.
            Data = LoadRawData();
            hasRenderDataPreparedOrAvailable = Data != null;
        }

        /// <summary>
        /// Writes triangles to a stream as a CSV file, for future reading with <see cref="ReadTriangles(Stream, out Triangle2D{Descartes2D}[], out float[])"/>. Used for calculating data for <see cref="PrepareData(RawData)"/>.
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="data"></param>
        private static void WriteTriangles(Stream stream, RawData data)
        {
            // The final true leaves the stream open after the writer is disposed, so PrepareData
            // can still hand the MemoryStream to DataFiles. ASCII is enough because every field is
            // a header name, a number, or hex.
            using (var sw = new StreamWriter(stream, System.Text.Encoding.ASCII, DefaultBufferSize, true))
            {
                using (var csv = new CsvWriter(sw, CultureInfo.InvariantCulture))
                {
                    // Prepare header
                    csv.WriteField(ColumnHeader.Triangles.X1_InM);
                    csv.WriteField(ColumnHeader.Triangles.Y1_InM);
                    csv.WriteField(ColumnHeader.Triangles.X2_InM);
                    csv.WriteField(ColumnHeader.Triangles.Y2_InM);
                    csv.WriteField(ColumnHeader.Triangles.X3_InM);
                    csv.WriteField(ColumnHeader.Triangles.Y3_InM);
                    csv.WriteField(ColumnHeader.Triangles.RGB);
                    csv.WriteField(ColumnHeader.Triangles.ResistanceInOhm);
                    csv.NextRecord();

                    for (int i = 0; i < data.TrianglesInM.Count; i++)
                    {
                        var triangle = data.TrianglesInM[i];

                        // The "R" round-trip format lets float.Parse in ReadTriangles restore
                        // exactly the same value, regardless of the current culture.
                        csv.WriteField(triangle.Point1.X.ToString("R", CultureInfo.InvariantCulture));
                        csv.WriteField(triangle.Point1.Y.ToString("R", CultureInfo.InvariantCulture));
                        csv.WriteField(triangle.Point2.X.ToString("R", CultureInfo.InvariantCulture));
                        csv.WriteField(triangle.Point2.Y.ToString("R", CultureInfo.InvariantCulture));
                        csv.WriteField(triangle.Point3.X.ToString("R", CultureInfo.InvariantCulture));
                        csv.WriteField(triangle.Point3.Y.ToString("R", CultureInfo.InvariantCulture));
                        // Only Fill1 is written. The RawData constructor guarantees that all three
                        // fills are equal.
                        csv.WriteField(ToHexColor(triangle.Fill1));
                        csv.WriteField(data.ResistancesInOhm[i].ToString("R", CultureInfo.InvariantCulture));
                        csv.NextRecord();
                    }
                }
            }
        }

        /// <summary>
        /// Reads triangles from a stream as a CSV file, written with <see cref="WriteTriangles(Stream, RawData)"/>.
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="triangles"></param>
        /// <param name="resistances"></param>
        private static void ReadTriangles(Stream stream, out Triangle2D<Descartes2D>[] triangles, out float[] resistances)
        {
            var trianglesList = new List<Triangle2D<Descartes2D>>();
            var resistancesList = new List<float>();
            using (var sr = new StreamReader(stream))
            {
                using (var csv = new CsvParser(sr, CultureInfo.InvariantCulture))
                {
                    // Drop header
                    csv.Read();
                    // Columns are read by position, not by header name. Their order must stay the
                    // same as in WriteTriangles. Extra columns are ignored.
                    while (csv.Read())
                    {
                        var record = csv.Record;

                        var x = float.Parse(record[0], NumberStyles.Float, CultureInfo.InvariantCulture);
                        var y = float.Parse(record[1], NumberStyles.Float, CultureInfo.InvariantCulture);
                        var point1 = new Descartes2D(x, y);
                        x = float.Parse(record[2], NumberStyles.Float, CultureInfo.InvariantCulture);
                        y = float.Parse(record[3], NumberStyles.Float, CultureInfo.InvariantCulture);
                        var point2 = new Descartes2D(x, y);
                        x = float.Parse(record[4], NumberStyles.Float, CultureInfo.InvariantCulture);
                        y = float.Parse(record[5], NumberStyles.Float, CultureInfo.InvariantCulture);
                        var point3 = new Descartes2D(x, y);

                        var fill = ParseHexColor(record[6]);

                        var resistance = float.Parse(record[7], NumberStyles.Float, CultureInfo.InvariantCulture);

                        trianglesList.Add(new Triangle2D<Descartes2D>(point1, point2, point3, fill));
                        resistancesList.Add(resistance);
                    }
                }
            }
            triangles = trianglesList.ToArray();
            resistances = resistancesList.ToArray();
        }

        /// <summary>
        /// Converts a <see cref="Color"/> to a hex representation used in CSV.
        /// </summary>
        /// <param name="color"></param>
        /// <returns></returns>
        private static string ToHexColor(Color color)
        {
            // Writes six uppercase hex digits with alpha dropped, for example R=255, G=16, B=0
            // becomes "FF1000".
            return color.R.ToString("X2", CultureInfo.InvariantCulture) +
                color.G.ToString("X2", CultureInfo.InvariantCulture) +
                color.B.ToString("X2", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Parses a <see cref="Color"/> from a CSV hex representation.
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private static Color ParseHexColor(string str)
        {
            // Sanitize
            str = str?.Trim();
            // Exactly two hex digits per channel are expected, so null, empty or any other length
            // throws.
            if ((str?.Length ?? 0) != 6) // 1 byte in RGB representations
            {
                throw new FormatException($"Could not parse: \"{str}\"!");
            }

            byte r = byte.Parse(str.Substring(0, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            byte g = byte.Parse(str.Substring(2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            byte b = byte.Parse(str.Substring(4, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            return new Color(r, g, b, (byte)255);
        }

        /// <summary>
        /// Writes sensors to a CSV stream, for reading using <see cref="ReadSensors(Stream)"/>.
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="data"></param>
        private static void WriteSensors(Stream stream, RawData data)
        {
            // The final true leaves the stream open so PrepareData can still pass the MemoryStream
            // on.
            using (var sw = new StreamWriter(stream, System.Text.Encoding.ASCII, DefaultBufferSize, true))
            {
                using (var csv = new CsvWriter(sw, CultureInfo.InvariantCulture))
                {
                    // Prepare header
                    csv.WriteField(ColumnHeader.Sensors.X_InM);
                    csv.WriteField(ColumnHeader.Sensors.Y_InM);
                    csv.NextRecord();

                    foreach (var sensor in data.SensorPositionsInM)
                    {
                        csv.WriteField(sensor.X.ToString("R", CultureInfo.InvariantCulture));
                        csv.WriteField(sensor.Y.ToString("R", CultureInfo.InvariantCulture));
                        csv.NextRecord();
                    }
                }
            }
        }
        /// <summary>
        /// Reads sensors from a CSV stream, written using <see cref="WriteSensors(Stream, RawData)"/>.
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        private static Descartes2D[] ReadSensors(Stream stream)
        {
            var list = new List<Descartes2D>();
            using (var sr = new StreamReader(stream))
            {
                using (var csv = new CsvParser(sr, CultureInfo.InvariantCulture))
                {
                    // Drop header
                    csv.Read();

                    // The order of the rows is the order of the sensors. OutlineFinder relies on
                    // the first two rows to choose the start and the direction.
                    while (csv.Read())
                    {
                        var record = csv.Record;
                        var x = float.Parse(record[0], NumberStyles.Float, CultureInfo.InvariantCulture);
                        var y = float.Parse(record[1], NumberStyles.Float, CultureInfo.InvariantCulture);
                        list.Add(new Descartes2D(x, y));
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Prepares file pending until saved with <see cref="ProjectComponentBase.Save"/>.
        /// </summary>
        /// <param name="data"></param>
        public void PrepareData(RawData data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // Each stream is filled before it is handed over. Whether its position must be rewound
            // depends on PrepareAddFile, so that part is not settled here.
            var sensorStream = new MemoryStream();
            WriteSensors(sensorStream, data);
            DataFiles.PrepareAddFile(sensorStream, FileName.Sensors, true);
            var trianglesStream = new MemoryStream();
            WriteTriangles(trianglesStream, data);
            DataFiles.PrepareAddFile(trianglesStream, FileName.Triangles, true);

            // CanSave becomes true even though nothing is written until Save. Data stays at its
            // old value until OnSaved reloads it.
            hasRenderDataPreparedOrAvailable = true;
            MarkAsChanged();
        }
        /// <summary>
        /// Prepares render data for deletion pending until saved with <see cref="ProjectComponentBase.Save"/>.
        /// </summary>
        public void PrepareDeleteData()
        {
            DataFiles.PrepareDeleteFile(FileName.Sensors);
            DataFiles.PrepareDeleteFile(FileName.Triangles);

            MarkAsChanged();
        }

        private static class FileName
        {
            internal const string Sensors = "sensors.csv";
            internal const string Triangles = "triangles.csv";
        }

        private static class ColumnHeader
        {
            internal class Sensors
            {
                internal const string X_InM = "xInMeters";
                internal const string Y_InM = "yInMeters";
            }
            internal class Triangles
            {
                internal const string X1_InM = "x1InMeters";
                internal const string Y1_InM = "y1InMeters";
                internal const string X2_InM = "x2InMeters";
                internal const string Y2_InM = "y2InMeters";
                internal const string X3_InM = "x3InMeters";
                internal const string Y3_InM = "y3InMeters";
                internal const string RGB = "RGB";
                internal const string ResistanceInOhm = "resistanceInOhm";
            }
        }
    }
}
