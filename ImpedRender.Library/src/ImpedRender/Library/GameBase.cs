using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace ImpedRender.Library
{
    /// <summary>
    /// A game drawn by its host (IGamePlatform). The host calls Initialize once the device and content exist,
    /// then Update and Draw for every frame, all on the thread that owns the device.
    /// </summary>
    public abstract class GameBase : IDisposable
    {
        private readonly Color background;
        private bool isDisposed;
        private readonly object disposeLock = new object();

        protected GameBase(IGamePlatform platform, Color background)
        {
            this.Platform = platform ?? throw new ArgumentNullException(nameof(platform));
            this.background = background;
        }

        public IGamePlatform Platform { get; }

        public virtual void Initialize()
        {
        }

        /// <summary>
        /// The mouse position is in render surface pixels, from its top-left corner.
        /// </summary>
        public void Update(GameTime time, MouseState mouseState)
        {
            if (isDisposed) return;
            OnUpdate(time, mouseState);
        }

        /// <summary>
        /// Clears the current render target with the background colour, then draws.
        /// </summary>
        public void Draw(GameTime time)
        {
            if (isDisposed) return;
            Platform.GraphicsDevice.Clear(background);
            OnDraw(time);
        }

        protected abstract void OnUpdate(GameTime time, MouseState mouseState);

        protected abstract void OnDraw(GameTime time);

        protected virtual void OnDispose(bool disposing)
        {
        }

        ~GameBase() => Dispose(false);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (isDisposed) return;
            lock (disposeLock)
            {
                if (isDisposed) return;

                OnDispose(disposing);
                isDisposed = true;
            }
        }
    }
}
