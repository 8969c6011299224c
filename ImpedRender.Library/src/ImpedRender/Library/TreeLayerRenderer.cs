/*
 * Draws a mesh of colored triangles scaled to fit the layout and reports a value for the triangle
 * under the mouse. Callers hand over triangles with one color indicator each in RenderData. Update
 * rebuilds normalized triangles when data, options or layout change, optionally averaging colors
 * at shared vertices into gradients, then hit-tests the mouse. The triangle order is kept through
 * every rebuild, so a hit index also indexes ColorIndicators. Initialize must run before Update or
 * Draw.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ImpedRender.Library.Rendering;
using ImpedRender.Library.Rendering.Coord;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace ImpedRender.Library
{
    public class TreeLayerRenderer : IDisposable
    {
        private bool isDisposed;
        private IGamePlatform platform;
        /// <summary>
        /// Last rebuilt triangles in the 0..1 space. Used for mouse hit-testing, and null when
        /// there is no data.
        /// </summary>
        private Triangle2D<NormScreen2D>[] currentNormalizedTriangles;
        private TriangleRenderer triangleRenderer;
        private bool showWireframe;
        private bool gradientRendering;
        private RenderData rawData;
        private bool dataChanged;
        private readonly object disposeLock = new object();

        /// <summary>
        /// Immutable pair of arrays where triangle i belongs to color indicator i. The constructor
        /// rejects null, empty or unequal-length input and keeps the passed arrays, not copies.
        /// </summary>
        public class RenderData
        {
            public RenderData(Triangle2D<Descartes2D>[] triangles, float[] colorIndicators) // One color indicator per triangle.
            {
                if (triangles == null || triangles.Length == 0)
                {
                    throw new ArgumentException("No triangles!");
                }

                if (colorIndicators == null || colorIndicators.Length == 0)
                {
                    throw new ArgumentException("No color indicators!");
                }

                if (triangles.Length != colorIndicators.Length)
                {
                    throw new ArgumentException("Array sizes do not match!");
                }

                Triangles = triangles;
                ColorIndicators = colorIndicators;
            }

            public Triangle2D<Descartes2D>[] Triangles { get; }
            public float[] ColorIndicators { get; }
        }

        /// <summary>
        /// NaN means no triangle is under the mouse; it is also the starting value.
        /// </summary>
        private float mouseOverColorIndicator = float.NaN;

        public TreeLayerRenderer(IGamePlatform gamePlatform)
        {
            platform = gamePlatform ?? throw new ArgumentNullException(nameof(gamePlatform));
        }

        public void Initialize()
        {
            triangleRenderer = new TriangleRenderer(platform.GraphicsDevice);
            // I.e. orientation fits the BMP image flipped-up.
            triangleRenderer.Origin = Origin2D.LeftTop;
        }

        ~TreeLayerRenderer()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Checks the flag before and after taking the lock, so OnDispose runs once even with
        /// concurrent calls or the finalizer.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                lock (disposeLock)
                {
                    if (!isDisposed)
                    {
                        OnDispose(disposing);
                        isDisposed = true;
                    }
                }
            }
        }

        private void OnDispose(bool disposing)
        {
            if (disposing && triangleRenderer != null)
            {
                triangleRenderer.Dispose();
                triangleRenderer = null;
            }

            platform = null;
            currentNormalizedTriangles = null;
        }

        /// <summary>
        /// All vertices are scaled and centered together, so every triangle shares one transform
        /// and adjacent triangles stay joined. Triangle i uses vertices 3i to 3i+2, e.g. triangle 2
        /// uses 6, 7 and 8, and keeps its original fills.
        /// </summary>
        private static Triangle2D<NormScreen2D>[] Normalize(Triangle2D<Descartes2D>[] triangles)
        {
            if (triangles == null)
            {
                return null;
            }

            // Bind all positions, i.e. vertices.
            var positions = new Descartes2D[triangles.Length * 3];

            for (int i = 0; i < triangles.Length; i++)
            {
                positions[3 * i] = triangles[i].Point1;
                positions[3 * i + 1] = triangles[i].Point2;
                positions[3 * i + 2] = triangles[i].Point3;
            }

            // Scale and center.
            var normalized = Coord.ScaleInsideUnitBox(ref positions);
            Coord.Center(normalized);

            // Re-create triangles.
            var normalizedTriangles = new Triangle2D<NormScreen2D>[triangles.Length];

            for (int i = 0; i < triangles.Length; i++)
            {
                normalizedTriangles[i] = new Triangle2D<NormScreen2D>(
                    normalized[3 * i].ToNormScreen(), triangles[i].Fill1,
                    normalized[3 * i + 1].ToNormScreen(), triangles[i].Fill2,
                    normalized[3 * i + 2].ToNormScreen(), triangles[i].Fill3
                );
            }

            return normalizedTriangles;
        }

        /// <summary>
        /// Produces smooth shading: every vertex position shared by several triangles gets the
        /// average of all fills used there, so neighbours meet with one color.
        /// </summary>
        private static Triangle2D<NormScreen2D>[] ToGradientTriangles(Triangle2D<NormScreen2D>[] triangles)
        {
            if (triangles == null || triangles.Length == 0)
            {
                throw new ArgumentException("No triangles!");
            }

            // Keyed with the Exact comparer, so only positions that compare as exactly equal share
            // a color list.
            var colors = new Dictionary<NormScreen2D, List<Color>>(Comparer.NormScreen2D.Exact);

            // Map vertices onto colors.
            foreach (var triangle in triangles)
            {
                Add(triangle.Point1, triangle.Fill1);
                Add(triangle.Point2, triangle.Fill2);
                Add(triangle.Point3, triangle.Fill3);
            }

            // Set to-be-mixed colors into triangles.
            var gradientTriangles = new Triangle2D<NormScreen2D>[triangles.Length];

            for (int i = 0; i < gradientTriangles.Length; i++)
            {
                var triangle = triangles[i];

                gradientTriangles[i] = new Triangle2D<NormScreen2D>(
                    triangle.Point1, GetMixed(triangle.Point1),
                    triangle.Point2, GetMixed(triangle.Point2),
                    triangle.Point3, GetMixed(triangle.Point3)
                );
            }

            return gradientTriangles;


            void Add(NormScreen2D point, Color color)
            {
                if (!colors.TryGetValue(point, out var list))
                {
                    list = new List<Color>();
                    colors.Add(point, list);
                }

                list.Add(color);
            }

            // Mix all colors with same Alpha, R, G, B, i.e. the color components.
            Color GetMixed(NormScreen2D point)
            {
                // Every vertex was added in the first loop, so this throw is reached only if the
                // lookup misses.
                if (!colors.TryGetValue(point, out var list) || list == null || list.Count == 0)
                {
                    throw new ArgumentException("Empty list!");
                }

                // Int sums of byte channels avoid overflow for any realistic vertex count.
                int a = 0, r = 0, g = 0, b = 0;

                foreach (var color in list)
                {
                    a += color.A;
                    r += color.R;
                    g += color.G;
                    b += color.B;
                }

                // Example: red (255,0,0,255) and blue (0,0,255,255) give R 127.5 and B 127.5,
                // which Math.Round rounds to the even 128, so the result is (128,0,128,255).
                return new Color(
                    (byte)Math.Round((float)r / list.Count),
                    (byte)Math.Round((float)g / list.Count),
                    (byte)Math.Round((float)b / list.Count),
                    (byte)Math.Round((float)a / list.Count)
                );
            }
        }

        public void Update(MouseState mouseState, ImpedLayout2D layout)
        {
            if (isDisposed)
            {
                return;
            }

            if (layout == null)
            {
                throw new ArgumentNullException(nameof(layout));
            }

            // Rebuilt when RawData, ShowWireframe, GradientRendering or the layout changed.
            if (dataChanged || layout.HasChanged)
            {
                // Read once, so data set while this rebuild runs keeps the flag for the next one.
                var data = RawData;
                // A null RawData clears the triangles, which also disables the hit test below.
                if (data == null)
                {
                    currentNormalizedTriangles = null;
                    triangleRenderer.UpdateData(null, false);
                }
                else
                {
                    currentNormalizedTriangles = Normalize(data.Triangles);

                    if (GradientRendering)
                    {
                        currentNormalizedTriangles = ToGradientTriangles(currentNormalizedTriangles);
                    }

                    // The triangles stay in 0..1 space; the renderer is given the padded scale and
                    // centering offset to place them, and the wireframe flag.
                    triangleRenderer.UpdateData(currentNormalizedTriangles, ShowWireframe, layout.PaddedScale, layout.GetPaddedCenteringOffset(layout.PaddedScale, layout.PaddedScale));
                }

                // Cleared only after a successful rebuild of the current data; if the rebuild
                // throws, it is tried again on the next Update.
                if (ReferenceEquals(data, RawData)) dataChanged = false;
            }

            // Check, if the mouse is over the viewport.
            var colorIndicator = float.NaN;

            // Only proceed, if there is some displayed data.
            if ((currentNormalizedTriangles?.Length ?? 0) != 0)
            {
                // Mouse position with origin at the corner of the actual window, not the game viewport.
                var mousePosition = new Screen2D(mouseState.X, mouseState.Y);

                // Early check if the mouse is in padded viewport.
                if (layout.IsInPaddedViewPort(mousePosition))
                {
                    // Offset the mouse position (i.e. "mask") into the orignal layout.
                    mousePosition = new Screen2D(mousePosition.X - layout.PaddingLeft, mousePosition.Y - layout.PaddingTop);

                    // Calculate layout.
                    var scale = layout.PaddedScale;
                    // The picture is a square of side scale centered in the padded area. With
                    // PaddedWidth 400, PaddedHeight 300 and scale 300, topLeft is (50, 0).
                    var topLeft = new Screen2D((layout.PaddedWidth - scale) / 2, (layout.PaddedHeight - scale) / 2);

                    // Check if the position falls into the padded layout, not outside the picture.
                    if (topLeft.X <= mousePosition.X && mousePosition.X <= layout.PaddedWidth - topLeft.X &&
                        topLeft.Y <= mousePosition.Y && mousePosition.Y <= layout.PaddedHeight - topLeft.Y)
                    {
                        // Offset to the picture's actual origin.
                        mousePosition = new Screen2D(mousePosition.X - topLeft.X, mousePosition.Y - topLeft.Y);

                        // Transform the mouse position to a normalized screen system.
                        var normMousePosition = new NormScreen2D(mousePosition.X / scale, mousePosition.Y / scale);

                        // Check each triangle if it contains the normalized mouse position.
                        for (int i = 0; i < currentNormalizedTriangles.Length; i++)
                        {
                            // The first containing triangle wins. Shared edges therefore resolve
                            // to the lower index.
                            if (currentNormalizedTriangles[i].Contains(normMousePosition))
                            {
                                // RawData is read again and can have been replaced since the
                                // rebuild. The length check keeps the index in range, and NaN is
                                // reported otherwise.
                                var colorIndicators = RawData?.ColorIndicators;

                                if (colorIndicators != null && i >= colorIndicators.Length)
                                {
                                    colorIndicators = null;
                                }

                                colorIndicator = colorIndicators != null ? colorIndicators[i] : float.NaN;
                                break;
                            }
                        }
                    }
                }
            }

            // Always written, so the value returns to NaN as soon as the mouse leaves the mesh.
            MouseOverColorIndicator = colorIndicator;
        }

        public void Draw()
        {
            if (isDisposed)
            {
                return;
            }

            // Draws whatever the last UpdateData call uploaded, using the platform's current width
            // and height.
            triangleRenderer.Draw(platform.GraphicsDevice, platform.Width, platform.Height);
        }

        /// <summary>
        /// This setter and the next one only flag a rebuild; they take effect on the next Update.
        /// </summary>
        public bool ShowWireframe
        {
            get => showWireframe;
            set
            {
                if (showWireframe != value)
                {
                    showWireframe = value;
                    dataChanged = true;
                }
            }
        }

        public bool GradientRendering
        {
            get => gradientRendering;
            set
            {
                if (gradientRendering != value)
                {
                    gradientRendering = value;
                    dataChanged = true;
                }
            }
        }

        public RenderData RawData
        {
            get => rawData;
            set
            {
                // Reference comparison: assigning the same RenderData instance again does not
                // trigger a rebuild.
                if (rawData != value)
                {
                    Interlocked.Exchange(ref rawData, value);
                    dataChanged = true;
                }
            }
        }

        public float MouseOverColorIndicator
        {
            // An atomic read: the value written on a match is the same NaN as the comparand, so
            // the call leaves the field effectively unchanged and returns its current value.
            get => Interlocked.CompareExchange(ref mouseOverColorIndicator, float.NaN, float.NaN);
            private set => Interlocked.Exchange(ref mouseOverColorIndicator, value);
        }
    }
}
