/*
 * Host surface for rendering: XNA graphics device and content manager, target option, pixel size
 * and a screenshot stream.
 */
using System.IO;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace ImpedRender.Library
{
    public interface IGamePlatform
    {
        GraphicsDevice GraphicsDevice { get; }
        RenderTargetOptions RenderOptions { get; }
        int Width { get; }
        int Height { get; }

        Stream GetScreenshotStream();

        ContentManager Content { get; }
    }
}
