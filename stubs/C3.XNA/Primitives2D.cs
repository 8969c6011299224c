// Stands in for C3.XNA.Primitives2D, the public "2D XNA primitives" SpriteBatch helper (no package): only the DrawLine the colour bar calls.
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace C3.XNA
{
    public static class Primitives2D
    {
        private static Texture2D pixel;

        /// <summary>
        /// Draws a line of the given thickness from (x1, y1) to (x2, y2), inside SpriteBatch Begin/End.
        /// </summary>
        public static void DrawLine(this SpriteBatch spriteBatch, float x1, float y1, float x2, float y2, Color color, float thickness = 1f)
        {
            if (pixel == null || pixel.GraphicsDevice != spriteBatch.GraphicsDevice)
            {
                pixel = new Texture2D(spriteBatch.GraphicsDevice, 1, 1, false, SurfaceFormat.Color);
                pixel.SetData(new[] { Color.White });
            }

            var length = (float)Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
            var angle = (float)Math.Atan2(y2 - y1, x2 - x1);
            spriteBatch.Draw(pixel, new Vector2(x1, y1), null, color, angle, Vector2.Zero, new Vector2(length, thickness), SpriteEffects.None, 0f);
        }
    }
}
