using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace ImpedRender.Library
{
    /// <summary>
    /// The rendering host over MonoGame DesktopGL: a MonoGame game that is never run supplies the device and
    /// the content (the built fonts in "Content" beside the program); each frame of a GameBase is drawn into
    /// a render target of Width × Height pixels. Create, use and dispose it on one thread, once per process.
    /// </summary>
    public sealed class OffscreenGamePlatform : IGamePlatform, IDisposable
    {
        private readonly DeviceGame game;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private TimeSpan lastFrame;
        private RenderTarget2D target;

        private sealed class DeviceGame : Game
        {
            public DeviceGame()
            {
                new GraphicsDeviceManager(this)
                {
                    PreferredBackBufferWidth = 1,
                    PreferredBackBufferHeight = 1,
                    SynchronizeWithVerticalRetrace = false,
                };
                this.Content.RootDirectory = "Content";
            }
        }

        public OffscreenGamePlatform(int width, int height)
        {
            this.game = new DeviceGame();
            // Creates the device; the game loop itself never runs.
            this.game.RunOneFrame();
            this.Resize(width, height);
            this.PrepareTarget();
        }

        public GraphicsDevice GraphicsDevice => this.game.GraphicsDevice;

        public ContentManager Content => this.game.Content;

        public RenderTargetOptions RenderOptions => RenderTargetOptions.OffScreen;

        public int Width { get; private set; }

        public int Height { get; private set; }

        /// <summary>
        /// Sets the render surface size for the next frame.
        /// </summary>
        public void Resize(int width, int height)
        {
            this.Width = width;
            this.Height = height;
        }

        /// <summary>
        /// Updates the initialized game with the mouse position (surface pixels) and draws one frame into the
        /// render target.
        /// </summary>
        public void RenderFrame(GameBase gameToRender, MouseState mouseState)
        {
            this.PrepareTarget();
            var now = this.clock.Elapsed;
            var time = new GameTime(now, now - this.lastFrame);
            this.lastFrame = now;

            gameToRender.Update(time, mouseState);
            this.GraphicsDevice.SetRenderTarget(this.target);
            gameToRender.Draw(time);
            this.GraphicsDevice.SetRenderTarget(null);
        }

        /// <summary>
        /// The last frame as a PNG image.
        /// </summary>
        public Stream GetScreenshotStream()
        {
            var stream = new MemoryStream();
            this.target.SaveAsPng(stream, this.target.Width, this.target.Height);
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// The last frame's pixels, row by row, four bytes each (R, G, B, A): the main window shows them.
        /// </summary>
        public void GetPixels(byte[] rgba)
        {
            this.target.GetData(rgba);
        }

        private void PrepareTarget()
        {
            if (this.target != null && this.target.Width == this.Width && this.target.Height == this.Height)
            {
                return;
            }

            this.target?.Dispose();
            this.target = new RenderTarget2D(this.GraphicsDevice, this.Width, this.Height, false, SurfaceFormat.Color, DepthFormat.None);
        }

        public void Dispose()
        {
            this.target?.Dispose();
            this.target = null;
            this.game.Dispose();
        }
    }
}
