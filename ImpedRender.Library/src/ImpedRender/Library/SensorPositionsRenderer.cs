/*
 * Turns a set of sensor positions into square, labelled markers on screen. Positions and electrode
 * assignments are set through properties that only raise a change flag. Update rebuilds the marker
 * triangles and labels when that flag is set or the layout changed, and Draw renders what the last
 * rebuild produced. Initialize must be called before Update or Draw, because it creates the
 * triangle and text renderers. Disposal runs once under a lock and releases both renderers.
 */
using System;
using System.Globalization;
using System.Threading;
using ImpedRender.Library.Model;
using ImpedRender.Library.Rendering;
using ImpedRender.Library.Rendering.Coord;
using Microsoft.Xna.Framework;

namespace ImpedRender.Library
{
    public class SensorPositionsRenderer : IDisposable
    {
        /// <summary>
        /// Local 2D positions, starting at the origin.
        /// </summary>
        private  static readonly NormDescartes2D[] MarkerGeometry = new[] {
            new NormDescartes2D(0f, 0f),                 // 1--2
            new NormDescartes2D(0f, 1f),                 // |  |
            new NormDescartes2D(1f, 1f),                 // |  |
            new NormDescartes2D(1f, 0f),                 // 0--3
        };

        private static Color MarkerColor = Color.Black;

        private static Color NumberColor = Color.White;

        private bool isDisposed;
        private IGamePlatform platform;
        private Descartes2D[] rawSensorPositions;
        /// <summary>
        /// ABMN is a nullable struct here, so it is boxed in a Tuple to get a reference type that
        /// Interlocked.Exchange can swap; null means no electrodes.
        /// </summary>
        private Tuple<ABMN> electrodes;
        /// <summary>
        /// Set by the property setters and cleared by Update when it starts a rebuild.
        /// </summary>
        private bool dataChanged;
        private TriangleRenderer backgroundRenderer;
        private TextRenderer numberRenderer;
        private readonly object disposeLock = new object();

        public SensorPositionsRenderer(IGamePlatform gamePlatform)
        {
            platform = gamePlatform ?? throw new ArgumentNullException(nameof(gamePlatform));
        }

        public void Initialize()
        {
            // Needs platform.GraphicsDevice, so it cannot run in the constructor.
            backgroundRenderer = new TriangleRenderer(platform.GraphicsDevice);
            // I.e. orientation fits the BMP image flipped-up.
            backgroundRenderer.Origin = Origin2D.LeftTop;

            numberRenderer = new TextRenderer(platform.GraphicsDevice, platform.Content, "sensorNumbersFont");
        }

        ~SensorPositionsRenderer()
        {
            // Finalizer path: disposing is false, so the two renderers are not touched and only
            // the references are dropped.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Checks the flag before and after taking the lock, so concurrent calls run OnDispose
        /// exactly once and later calls do nothing.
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
            if (disposing)
            {
                if (backgroundRenderer != null)
                {
                    backgroundRenderer.Dispose();
                    backgroundRenderer = null;
                }

                if (numberRenderer != null)
                {
                    numberRenderer.Dispose();
                    numberRenderer = null;
                }
            }

            platform = null;
            rawSensorPositions = null;
            electrodes = null;
        }

        /// <summary>
        /// The setter compares by reference, so changing elements inside the same array does not
        /// trigger a rebuild; a new array must be assigned.
        /// </summary>
        public Descartes2D[] SensorPositionsInM
        {
            get => rawSensorPositions;
            set
            {
                if (rawSensorPositions != value)
                {
                    Interlocked.Exchange(ref rawSensorPositions, value);
                    dataChanged = true;
                }
            }
        }

        public ABMN? Electrodes
        {
            get => electrodes?.Item1;
            set
            {
                // Nullable Equals treats two nulls as equal, so assigning null when already null
                // does not flag a rebuild.
                if (!Electrodes.Equals(value))
                {
                    Interlocked.Exchange(ref electrodes, value.HasValue ? Tuple.Create(value.Value) : null);
                    dataChanged = true;
                }
            }
        }

        /// <summary>
        /// Does nothing after disposal; otherwise rebuilds only when data or layout changed, so
        /// unchanged frames cost just the flag checks.
        /// </summary>
        public void Update(ImpedLayout2D layout)
        {
            if (isDisposed)
            {
                return;
            }

            if (layout == null)
            {
                throw new ArgumentNullException(nameof(layout));
            }

            if (dataChanged || layout.HasChanged)
            {
                // Cleared before the rebuild, so a property set while the rebuild runs raises it
                // again for the next Update.
                dataChanged = false;

                // Null or empty positions clear both renderers, so nothing is drawn.
                if ((rawSensorPositions?.Length ?? 0) == 0)
                {
                    backgroundRenderer.UpdateData(null, false);
                    numberRenderer.UpdateData(null);
                }
                else // There are some positions to render.
                {
                    var abmn = Electrodes;
                    // Cloned because ScaleInsideUnitBox takes the array by ref, so it works on a
                    // private copy and not on the array the caller assigned.
                    var sensorPositions = (Descartes2D[])rawSensorPositions?.Clone();
                    var normalized = Coord.ScaleInsideUnitBox(ref sensorPositions);
                    Coord.Center(normalized); // Center all sensors, if the remaining axis length was odd.

                    // Set marker label numbers.
                    var markerNumbers = new string[normalized.Length];
                    var maxTextSize = 0f;

                    // Labels are 1-based: position i gets the electrode letter from GetChar(i),
                    // upper-cased, or its number as text when there is no letter.
                    for (int i = 1; i <= normalized.Length; i++)
                    {
                        var electrodeChar = abmn?.GetChar(i);

                        if (!electrodeChar.HasValue)
                        {
                            markerNumbers[i - 1] = i.ToString(CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            markerNumbers[i - 1] = char.ToUpperInvariant(electrodeChar.Value).ToString();
                        }

                        // The larger of text width and height is used, so the square marker fits
                        // the label in both directions.
                        var numberSize = numberRenderer.Font.MeasureString(markerNumbers[i - 1]);
                        var textSize = Math.Max(numberSize.X, numberSize.Y);
                        maxTextSize = Math.Max(maxTextSize, textSize);
                    }

                    // Calculate (minimal) marker size + padding.
                    // Whole-integer expansion to keep it crisp.
                    var markerSize = (float)Math.Ceiling(maxTextSize) + 2; // +2 for padding within the layout itself.
                    // Update the layout's default padding to prevent marker clipping.
                    layout.MarkerPadding = (int)Math.Ceiling(markerSize / 2);

                    // Map normalized coords onto screen space.
                    var scale = layout.PaddedScale;
                    // Read after MarkerPadding is set, so the mapping uses the padded area just
                    // changed above.
                    var offset = layout.GetPaddedCenteringOffset(scale, scale);

                    // Align the bounding box to its center.
                    var paddingOffset = new Screen2D(-markerSize / 2, -markerSize / 2);

                    // Create triangles.
                    var triangleCount = normalized.Length * MarkerGeometry.Length;
                    var triangles = new Triangle2D<Screen2D>[triangleCount];
                    var textPositions = new Text2D<Screen2D>[normalized.Length];

                    for (int i = 0; i < normalized.Length; i++)
                    {
                        // Get the marker's center added to the view port offset.
                        var screenCenter = normalized[i].ToScreen(scale, offset);
                        textPositions[i] = new Text2D<Screen2D>(markerNumbers[i], Origin2D.Center, screenCenter, NumberColor);

                        // Choose color.
                        Color color;
                        // Chosen by the label's first character: A and B are blue, M and N are
                        // red, and numeric labels fall through to the black default.
                        switch (markerNumbers[i][0])
                        {
                            case 'A':
                            case 'B':
                                color = Color.Blue;
                                break;
                            case 'M':
                            case 'N':
                                color = Color.Red;
                                break;
                            default:
                                color = MarkerColor;
                                break;
                        }

                        // Each marker takes MarkerGeometry.Length consecutive slots; marker 2 with
                        // four corners fills slots 8 to 11.
                        var trianglesBegin = i * MarkerGeometry.Length;
                        for (int j = 0; j < MarkerGeometry.Length; j++)
                        {
                            // Each triangle joins one square edge (corner j to corner j+1) with
                            // the center, so the four of them fan out to fill the square.
                            // paddingOffset shifts the square so the marker center sits on the
                            // sensor's screen position.
                            triangles[trianglesBegin + j] = new Triangle2D<Screen2D>(
                                screenCenter + MarkerGeometry[j].ToScreen(markerSize, paddingOffset),
                                screenCenter + MarkerGeometry[(j + 1) % MarkerGeometry.Length].ToScreen(markerSize, paddingOffset),
                                screenCenter,
                                color
                            );
                        }
                    }

                    numberRenderer.UpdateData(textPositions);
                    // The count passed is the full array length, so every marker triangle is
                    // uploaded.
                    backgroundRenderer.UpdateData(triangles, false, 0, triangleCount);
                }
            }
        }
        
        public void Draw()
        {
            if (isDisposed)
            {
                return;
            }

            // The text is drawn after the backgrounds, so the labels appear on top of the marker
            // squares.
            backgroundRenderer.Draw(platform.GraphicsDevice, platform.Width, platform.Height);
            numberRenderer.Draw();
        }
    }
}
