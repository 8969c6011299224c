/*
 * Drives a two-dimensional view made of a triangle layer, sensor markers and a color-scheme bar,
 * drawn over a beige background. The constructor builds one shared layout and the three renderers.
 * Initialize must run before any update or draw, because it creates the renderers' graphics
 * resources after the base initialization. Each frame, OnUpdate refreshes the layout, lets the
 * triangle layer hit-test the mouse and rebuilds the markers, and OnDraw draws the layers in a
 * fixed order. Public properties pass data and options straight to the renderer that uses them,
 * and the value under the mouse is republished as a string with change notification.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using ImpedRender.Library.Model;
using ImpedRender.Library.Rendering;
using ImpedRender.Library.Rendering.Coord;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System.Runtime.CompilerServices;

namespace ImpedRender.Library
{
    public class SensorGame : GameBase, INotifyPropertyChanged
    {
        /// <summary>
        /// Single layout shared by every renderer; the same instance is passed to each of them in
        /// OnUpdate and OnDraw.
        /// </summary>
        private readonly ImpedLayout2D layout;
        private SensorPositionsRenderer sensorRenderer;
        private ColorSchemeBarRenderer colorSchemeBarRenderer;
        private TreeLayerRenderer treeLayerRenderer;
        private string mouseOverColorIndicatorString;

        public SensorGame(IGamePlatform gamePlatform)
            : base(gamePlatform, Color.Beige)
        {
            // The renderers only keep the platform here; their drawing resources are created
            // later, in Initialize.
            layout = new ImpedLayout2D(Platform, 10, 20);
            sensorRenderer = new SensorPositionsRenderer(Platform);
            treeLayerRenderer = new TreeLayerRenderer(Platform);
            colorSchemeBarRenderer = new ColorSchemeBarRenderer(Platform);
        }

        /// <summary>
        /// Exceptions are passed to ErrorReportSource.CreateFrom and not rethrown, so a failed
        /// renderer setup does not escape Initialize.
        /// </summary>
        public override void Initialize()
        {
            try
            {
                base.Initialize();

                sensorRenderer.Initialize();
                treeLayerRenderer.Initialize();
                colorSchemeBarRenderer.Initialize();
            }
            catch (Exception ex)
            {
                ErrorReportSource.CreateFrom(ex);
            }
        }

        /// <summary>
        /// Each renderer is disposed and then nulled, so a second call with disposing set skips the
        /// ones already released.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            try
            {
                if(disposing)
                {
                    if (sensorRenderer != null)
                    {
                        sensorRenderer.Dispose();
                        sensorRenderer = null;
                    }

                    if (colorSchemeBarRenderer != null)
                    {
                        colorSchemeBarRenderer.Dispose();
                        colorSchemeBarRenderer = null;
                    }

                    if (treeLayerRenderer != null)
                    {
                        treeLayerRenderer.Dispose();
                        treeLayerRenderer = null;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorReportSource.CreateFrom(ex);
            }

            // Runs outside the try block, so the base class still disposes even if a renderer's
            // Dispose threw.
            base.OnDispose(disposing);
        }

        /// <summary>
        /// Order matters: the layout is updated first, because both renderers rebuild when
        /// layout.HasChanged is set and map their geometry with its scale and offset.
        /// </summary>
        protected override void OnUpdate(GameTime time, MouseState mouseState)
        {
            try
            {
                layout.Update();
                treeLayerRenderer.Update(mouseState, layout);
                // Format "R" with the invariant culture gives the same text on every machine; when
                // no triangle is under the mouse the float is NaN and the string becomes "NaN".
                MouseOverColorIndicator = treeLayerRenderer.MouseOverColorIndicator.ToString("R", CultureInfo.InvariantCulture);
                sensorRenderer.Update(layout);
            }
            catch (Exception ex)
            {
                ErrorReportSource.CreateFrom(ex);
            }
        }

        /// <summary>
        /// Draw order is the tree layer, then the sensor markers, then the color bar, so the
        /// markers are drawn after the triangles they sit on.
        /// </summary>
        protected override void OnDraw(GameTime time)
        {
            try
            {
                treeLayerRenderer.Draw();
                sensorRenderer.Draw();
                colorSchemeBarRenderer.Draw(Platform.GraphicsDevice, layout);
            }
            catch (Exception ex)
            {
                ErrorReportSource.CreateFrom(ex);
            }
        }

        public string MouseOverColorIndicator
        {
            get => mouseOverColorIndicatorString;
            private set
            {
                // Ordinal comparison means PropertyChanged fires only when the text really
                // changes, not on every frame that sets the same value.
                if (!string.Equals(mouseOverColorIndicatorString, value, StringComparison.Ordinal))
                {
                    mouseOverColorIndicatorString = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Setting this or Electrodes only marks the sensor renderer's data as changed; the markers
        /// are rebuilt on the next OnUpdate.
        /// </summary>
        public Descartes2D[] SensorPositionsInM
        {
            get => sensorRenderer.SensorPositionsInM;
            set => sensorRenderer.SensorPositionsInM = value;
        }

        public ABMN? Electrodes
        {
            get => sensorRenderer.Electrodes;
            set => sensorRenderer.Electrodes = value;
        }

        public bool ShowWireframe
        {
            get => treeLayerRenderer.ShowWireframe;
            set => treeLayerRenderer.ShowWireframe = value;
        }

        public bool GradientRendering
        {
            get => treeLayerRenderer.GradientRendering;
            set => treeLayerRenderer.GradientRendering = value;
        }

        public TreeLayerRenderer.RenderData RawData
        {
            get => treeLayerRenderer.RawData;
            set => treeLayerRenderer.RawData = value;
        }

        public ColorScheme ColorScheme
        {
            get => colorSchemeBarRenderer.ColorScheme;
            set => colorSchemeBarRenderer.ColorScheme = value;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies the handler into a local first, so a handler removed on another thread between
        /// the null check and the call cannot cause a null call.
        /// </summary>
        protected void RaisePropertyChanged(PropertyChangedEventArgs e)
        {
            var propertyChanged = PropertyChanged;
            if (propertyChanged != null)
            {
                propertyChanged(this, e);
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling member's name, e.g. "MouseOverColorIndicator" when
        /// called from that setter.
        /// </summary>
        protected void RaisePropertyChanged([CallerMemberName]string propertyName = "")
        {
            RaisePropertyChanged(new PropertyChangedEventArgs(propertyName));
        }
    }
}
