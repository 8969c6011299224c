namespace ImpedRender.Library
{
    using System;
    using ImpedRender.Library.Rendering.Coord;

    /// <summary>
    /// This class provides easy access to layout parameters.
    /// </summary>
    public class ImpedLayout2D
    {
        private readonly IGamePlatform platform;

        /// <summary>
        /// These hold the platform size seen at the last Update and are compared against it to
        /// detect resizing.
        /// </summary>
        private int oldFullWidth = int.MinValue;
        private int oldFullHeight = int.MinValue;

        private int colorSchemeRight;
        /// <summary>
        /// Starts at 0, so before it is set the padded area equals the viewport padding plus the
        /// colour bar.
        /// </summary>
        private int markerPadding;

        private bool lastFrameChanged;
        private bool currentFrameChanged;

        /// <summary>
        /// Initializes a new instance of the <see cref="ImpedLayout2D"/> class.
        /// Screen parameters are uninitialized.
        /// </summary>
        /// <param name="gamePlatform">The monogame drawing device.</param>
        /// <param name="padding">The padding in pixels.</param>
        /// <param name="colorBarWidth">Width of the color bar in pixels without padding.</param>
        public ImpedLayout2D(IGamePlatform gamePlatform, int padding, int colorBarWidth)
        {
            if (padding < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(padding));
            }

            if (colorBarWidth < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(colorBarWidth));
            }

            this.platform = gamePlatform ?? throw new ArgumentNullException(nameof(gamePlatform));
            this.ViewPortPadding = padding;
            this.ColorBarOnlyWidth = colorBarWidth;
            // The smallest allowed value, set through the setter, which marks a change; the first
            // Update reports a change in any case.
            this.ColorSchemeViewRight = padding + colorBarWidth;
        }

        /// <summary>
        /// Gets the full width of the screen in pixels.
        /// </summary>
        public int FullWidth => this.platform.Width;

        /// <summary>
        /// Gets the full height of the screen in pixels.
        /// </summary>
        public int FullHeight => this.platform.Height;

        /// <summary>
        /// Gets the scalar parameter. For now, it is the minimum of the width and height.
        /// </summary>
        public float FullScale => Math.Min(this.FullWidth, this.FullHeight);

        /// <summary>
        /// Gets the width of the color bar in pixels.
        /// </summary>
        public int ColorBarOnlyWidth { get; }

        /// <summary>
        /// Gets or sets the right edge of the color scheme in pixels.
        /// </summary>
        public int ColorSchemeViewRight
        {
            get
            {
                return this.colorSchemeRight;
            }

            set
            {
                // The colour scheme edge may not lie left of padding plus bar width. This keeps
                // the bar fully inside the left margin.
                if (value < this.ViewPortPadding + this.ColorBarOnlyWidth)
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }

                // Only a real change marks the frame as changed, so assigning the same value again
                // causes no redraw signal.
                if (this.colorSchemeRight != value)
                {
                    this.colorSchemeRight = value;
                    this.currentFrameChanged = true;
                }
            }
        }

        /// <summary>
        /// Gets the padding in pixels.
        /// </summary>
        public int ViewPortPadding { get; }

        /// <summary>
        /// Gets or sets the padding for markers.
        /// </summary>
        public int MarkerPadding
        {
            get
            {
                return this.markerPadding;
            }

            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }

                if (this.markerPadding != value)
                {
                    this.markerPadding = value;
                    this.currentFrameChanged = true;
                }
            }
        }

        /// <summary>
        /// Gets the left side padding in pixels
        /// </summary>
        public int PaddingLeft => this.ColorSchemeViewRight + this.MarkerPadding;

        /// <summary>
        /// Gets the right side padding in pixels.
        /// </summary>
        public int PaddingRight => this.ViewPortPadding + this.MarkerPadding;

        /// <summary>
        /// Gets the top padding in pixels.
        /// </summary>
        public int PaddingTop => this.ViewPortPadding + this.MarkerPadding;

        /// <summary>
        /// Gets the bottom side padding in pixels.
        /// </summary>
        public int PaddingBottom => this.ViewPortPadding + this.MarkerPadding;

        /// <summary>
        /// Gets the padded width in pixels.
        /// </summary>
        public int PaddedWidth => this.FullWidth - this.PaddingLeft - this.PaddingRight;

        /// <summary>
        /// Gets the padded height in pixels.
        /// </summary>
        public int PaddedHeight => this.FullHeight - this.PaddingTop - this.PaddingBottom;

        /// <summary>
        /// Gets the scalar parameter for the padded view. It is the minimum of the width and height.
        /// </summary>
        public float PaddedScale => Math.Min(this.PaddedWidth, this.PaddedHeight);

        /// <summary>
        /// Gets the padded origin of the screen.
        /// </summary>
        public Screen2D PaddedOrigin
        {
            get
            {
                // This matches PaddingLeft and PaddingTop. For example, padding 10, bar 20 and
                // marker padding 5 give an origin of (35, 15).
                return new Screen2D(
                        this.ColorSchemeViewRight + this.MarkerPadding,
                        this.ViewPortPadding + this.MarkerPadding);
            }
        }

        /// <summary>
        /// Gets the padded centering offset for a drawn object.
        /// </summary>
        /// <param name="width">The width of the object before scaling in pixels.</param>
        /// <param name="height">The height of the object before scaling in pixels.</param>
        /// <returns>A point with the padded centering offset.</returns>
        public Screen2D GetPaddedCenteringOffset(float width, float height)
        {
            // The free space left over in each axis is split evenly on both sides. If the object
            // is larger than the padded area, the offset becomes negative and the object starts
            // before the padded origin.
            return this.PaddedOrigin +
                new Screen2D((this.PaddedWidth - width) / 2f, (this.PaddedHeight - height) / 2f);
        }

        /// <summary>
        /// Determines whether the given point is in the displayed view.
        /// </summary>
        /// <param name="pt">The screen point.</param>
        /// <returns>True if the point is displayed</returns>
        public bool IsInViewPort(Screen2D pt)
        {
            // Both bounds are inclusive, so x equal to FullWidth, which is one pixel past the last
            // column, still counts as inside.
            return 0 <= pt.X && pt.X <= this.FullWidth &&
                0 <= pt.Y && pt.Y <= this.FullHeight;
        }

        /// <summary>
        /// Determines whether the given point is in the displayed and padded view.
        /// </summary>
        /// <param name="pt">The screen point.</param>
        /// <returns>True if the point is displayed</returns>
        public bool IsInPaddedViewPort(Screen2D pt)
        {
            // Both bounds are inclusive, so points lying exactly on the padded edge count as
            // inside.
            return this.PaddingLeft <= pt.X && pt.X <= this.FullWidth - this.PaddingRight &&
                this.PaddingTop <= pt.Y && pt.Y <= this.FullHeight - this.PaddingBottom;
        }

        /// <summary>
        /// Gets a value indicating whether this layout has changed since the last update call.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance has changed since last frame; otherwise, <c>false</c>.
        /// </value>
        public bool HasChanged => this.lastFrameChanged;

        /// <summary>
        /// Updates the layout to be ready for upcoming frames.
        /// This should be called at least once per frame.
        /// </summary>
        public void Update()
        {
            // The starting values of int.MinValue never match a real size, so the first Update
            // always reports a change.
            if (this.oldFullWidth != this.platform.Width ||
                this.oldFullHeight != this.platform.Height)
            {
                this.oldFullWidth = this.platform.Width;
                this.oldFullHeight = this.platform.Height;
                this.currentFrameChanged = true;
            }

            // Publishes this frame's result and clears the flag. Changes from setters made after
            // this call show up in HasChanged only on the next Update.
            this.lastFrameChanged = this.currentFrameChanged;
            this.currentFrameChanged = false;
        }
    }
}
