using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Threading;
using ImpedRender.Library.Rendering.Coord;
using C3.XNA;
using ImpedRender.Library.Rendering;

namespace ImpedRender.Library
{
    /// <summary>
    /// Renders a bar indicating the current color scheme
    /// </summary>
    public class ColorSchemeBarRenderer : IDisposable
    {

        /// <summary>
        /// Indicates whether this instance has been disposed.
        /// </summary>
        private bool isDisposed;
        /// <summary>
        /// Graphics device
        /// </summary>
        private IGamePlatform platform;
        /// <summary>
        /// Triangles renderer
        /// </summary>
        private TriangleRenderer triangleRenderer;
        /// <summary>
        /// Sprite Batch for text
        /// </summary>
        private SpriteBatch spriteBatch;
        /// <summary>
        /// The font [Rendering only]
        /// </summary>
        private SpriteFont font;
        /// <summary>
        /// The color scheme [thread safe access]
        /// </summary>
        private ColorScheme currentColorScheme;

        /// <summary>
        /// Used for synchronizing object disposal
        /// </summary>
        private readonly object disposeLock = new object();

        /// <summary>
        /// Constructor
        /// </summary>
        public ColorSchemeBarRenderer(IGamePlatform gamePlatform)
        {
            // Store arguments
            this.platform = gamePlatform ?? throw new ArgumentNullException("gamePlatform");
        }

        /// <summary>
        /// Call when device created
        /// </summary>
        public void Initialize()
        {
            // Create renderers
            this.triangleRenderer = new TriangleRenderer(platform.GraphicsDevice);
            // Initialize must run after the graphics device exists and before Draw, which uses the
            // triangle renderer, sprite batch and font.
            this.spriteBatch = new SpriteBatch(platform.GraphicsDevice);
            // Load font
            this.font = platform.Content.Load<SpriteFont>("colorSchemeFont");
        }

        /// <summary>
        /// Releases unmanaged resources and performs other cleanup operations before the
        /// <see cref="ColorSchemeBarRenderer"/> is reclaimed by garbage collection.
        /// </summary>
        ~ColorSchemeBarRenderer()
        {
            // Pass disposing as false, as we should not reference other objects
            Dispose(false);
        }
        /// <summary>
        /// Releases all resources used by this <see cref="ColorSchemeBarRenderer"/>.
        /// </summary>
        public void Dispose()
        {
            // Pass disposing as true, as we should clean up both managed and unmanaged resources
            Dispose(true);
            // As we have cleaned up already, we don't need the finalizer to run anymore
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose(bool disposing) executes in two distinct scenarios.
        /// If disposing equals true, the method has been called directly
        /// or indirectly by a user's code. Managed and unmanaged resources
        /// can be disposed.
        /// If disposing equals false, the method has been called by the
        /// runtime from inside the finalizer and you should not reference
        /// other objects. Only unmanaged resources can be disposed.
        /// </summary>
        /// <param name="disposing">Controls how dispose method operates</param>
        private void Dispose(bool disposing)
        {
            // Only dispose once
            if (!this.isDisposed)
            {
                // Synchronize dispose call
                lock (this.disposeLock)
                {
                    // Dispose of only once
                    if (!this.isDisposed)
                    {
                        // Call dispose subclass
                        OnDispose(disposing);
                        // Flag that we have disposed
                        this.isDisposed = true;
                    }
                }
            }
        }

        /// <summary>
        /// Called when [dispose].
        /// </summary>
        /// <param name="disposing">if set to <c>true</c> [disposing].</param>
        private void OnDispose(bool disposing)
        {
            // Managed objects are only cleaned up when disposing
            if (disposing)
            {
                // Clean up managed objects
                if (this.triangleRenderer != null)
                {
                    // Reached only from Dispose(), never from the finalizer, so these GPU wrappers
                    // are left alone during finalization.
                    this.triangleRenderer.Dispose();
                    this.triangleRenderer = null;
                }
                if (this.spriteBatch != null)
                {
                    this.spriteBatch.Dispose();
                    this.spriteBatch = null;
                }
            }
            // Release the platform reference
            this.platform = null;
        }

        /// <summary>
        /// Gets or sets the current color scheme.
        /// Thread safe.
        /// </summary>
        public ColorScheme ColorScheme
        {
            get
            {
                return currentColorScheme;
            }
            // Writers may run on another thread, and Draw reads the reference once into a local.
            set
            {
                // Set with atomic operation
                Interlocked.Exchange(ref currentColorScheme, value);
            }
        }

        public void Draw(GraphicsDevice device, ImpedLayout2D layout)
        {
            // OnDispose nulls the renderers, so drawing after disposal would otherwise fail on
            // them.
            if (isDisposed)
            {
                throw new ObjectDisposedException(null);
            }
            if (layout == null)
            {
                throw new ArgumentNullException(nameof(layout));
            }

            // Read the scheme once so that a concurrent set cannot swap it partway through
            // drawing.
            var scheme = this.ColorScheme;
            if (scheme==null)
            {
                return;
            }

            #region 矩形
            // Get padding
            var padding = layout.ViewPortPadding;
            // Padding must be non-negative and the bar width positive, otherwise an
            // ArgumentException is thrown before any drawing.
            int colorBarWidth = layout.ColorBarOnlyWidth;
            // Ensure valid arguments
            if (padding < 0 || colorBarWidth <= 0)
            {
                throw new ArgumentException("Invalid padding or color bar width!");
            }

            // Get the number of points
            int pointCount = scheme.Values.Count;

            // Allocate storage for (points_count - 1) * 2 triangles
            Triangle2D<Screen2D>[] surface = new Triangle2D<Screen2D>[(pointCount - 1) * 2];

            // Part of triangles
            // Compute data points
            // Starting X
            float startX = padding;
            // End X
            float endX = startX + colorBarWidth;

            // Get full height
            float fullHeight = platform.Height - 2 * padding;

            // Closure
            {
                // The first and last entries are treated as the ends of the scale, for both the
                // labels and ValueToY.
                var minValue = scheme.Values[0];
                var maxValue = scheme.Values[scheme.Values.Count - 1];

                // Each pair of neighbouring values becomes one rectangle split into two triangles,
                // with the lower edge in color0 and the upper edge in color1, so colors blend
                // vertically between scheme points.
                for (int i = 0; i < pointCount - 1; i++)
                {
                    // The value of that point
                    float value0 = scheme.Values[i];
                    float value1 = scheme.Values[i + 1];

                    // Color of that point
                    Microsoft.Xna.Framework.Color color0 = scheme.GetColorAt(value0);
                    Microsoft.Xna.Framework.Color color1 = scheme.GetColorAt(value1);

                    // Get line Y
                    float lineY0 = ValueToY(value0);
                    float lineY1 = ValueToY(value1);

                    // Left hand side triangle
                    surface[i * 2] = new Triangle2D<Screen2D>(
                        new Screen2D(startX, lineY1), color1,
                        new Screen2D(endX, lineY1), color1,
                        new Screen2D(startX, lineY0), color0
                    );

                    // Right hand side triangle
                    surface[i * 2 + 1] = new Triangle2D<Screen2D>(
                        new Screen2D(endX, lineY1), color1,
                        new Screen2D(endX, lineY0), color0,
                        new Screen2D(startX, lineY0), color0
                    );
                }

                // 记录绘制后的x坐标
                int textRight = (int)endX;

                // Update the triangle renderer
                {
                    // The surface is rebuilt on every draw, so the renderer receives fresh data
                    // each frame.
                    this.triangleRenderer.UpdateData(surface, false);
                    this.triangleRenderer.Draw(device, platform.Width, platform.Height);
                }
                #endregion

                // Begun after the triangle draw so that tick lines and labels appear on top of the
                // gradient.
                this.spriteBatch.Begin();

                #region
                // Draw the value text and lines
                DrawValueText(minValue, ref textRight);
                DrawValueText(maxValue, ref textRight);

                // Get text height
                var textHeight = this.font.MeasureString("0").Y;

                // Compute amount of subdivisions allowed
                int divisionCount = (int)Math.Floor((fullHeight - 2f * textHeight) / (textHeight + 2 * padding));
                // Fits as many labels as the height allows, each taking one text height plus two
                // paddings. With fullHeight 480, text height 20 and padding 10, (480 - 40) / 40
                // gives 11 divisions, with ticks at min + k * range / 11 for k = 0..10. Zero or
                // negative counts draw no intermediate ticks.
                for (int i = 0; i < divisionCount; i++)
                {
                    // Compute the value for that range
                    var rangeScale = (maxValue - minValue) / divisionCount;
                    DrawValueText(minValue + (rangeScale * i), ref textRight);
                }

                #endregion

                this.spriteBatch.End();

                // Update
                layout.ColorSchemeViewRight = textRight;
            }

            // Maps the first scheme value to the bottom of the bar (padding + fullHeight) and the
            // last to the top (padding). With padding 10 and a 500 px high platform, fullHeight is
            // 480, so the first value lands at y 490, the last at y 10 and the midpoint at y 250.
            float ValueToY(float value) => padding + ((1f - ((value - scheme.Values[0]) /
                (scheme.Values[scheme.Values.Count - 1] - scheme.Values[0]))) * fullHeight);

            // Draw an individual text
            void DrawValueText(float value, ref int textRight)
            {
                // Compute
                var barRight = padding + colorBarWidth;

                // Get the Y position
                // This pushes the marker 1 px up at the minimum for display reasons
                float y = (value != scheme.Values[0]) ?
                    ValueToY(value) :
                    ValueToY(value) - 1;
                // The tick runs one padding to the right of the bar, and the label starts 4 px
                // past its end, vertically centred on the tick.
                float lineEndX = barRight + padding;

                // Draw line
                spriteBatch.DrawLine(barRight, y, lineEndX, y, Microsoft.Xna.Framework.Color.Black, 1f);

                // Draw text
                string valueText = value.ToString(value < 10f ? "F1" : "F0", System.Globalization.CultureInfo.InvariantCulture);

                // Compute measure
                var valueTextMeasure = this.font.MeasureString(valueText);

                // Compute position
                Screen2D textPosition = new Screen2D(lineEndX + 4, y - (valueTextMeasure.Y / 2));

                // Draw text
                spriteBatch.DrawString(this.font, valueText, textPosition.Round().ToVector2(), Microsoft.Xna.Framework.Color.Black);

                // Get text right
                int newTextRight = (int)Math.Ceiling(textPosition.X + valueTextMeasure.X);

                // Update right bound
                if (newTextRight > textRight)
                {
                    // Keeps the widest label edge. Because textRight starts at the bar's right
                    // edge, the reported layout bound is never left of the bar.
                    textRight = newTextRight;
                }
            }
        }
    }
}
