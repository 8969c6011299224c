/*
 * Draws a set of screen-space text items with one font through a SpriteBatch. UpdateData swaps a
 * copied array into a shared field with Interlocked.Exchange, and Draw reads that field once per
 * call, so a new set takes effect on the next Draw. Font and UpdateData throw once the object is
 * disposed, and the SpriteBatch is released only through Dispose().
 */
using System;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace ImpedRender.Library.Rendering
{
    public class TextRenderer : IDisposable
    {
        private bool isDisposed;
        private readonly object disposeLock = new object();
        private readonly GraphicsDevice device;
        private readonly SpriteFont font;
        private SpriteBatch spriteBatch;
        /// <summary>
        /// Null means there is nothing to draw; the array is only ever replaced as a whole, never
        /// edited in place.
        /// </summary>
        private Text2D<Coord.Screen2D>[] stringsToRender;


        public TextRenderer(GraphicsDevice device, ContentManager content, string fontName)
        {
            if (content == null) throw new ArgumentNullException(nameof(content));
            this.device = device ?? throw new ArgumentNullException(nameof(device));
            this.spriteBatch = new SpriteBatch(device);
            this.font = content.Load<SpriteFont>(fontName);
            // Starts with the empty set, so Draw does nothing until text is supplied.
            UpdateData(null);
        }

        ~TextRenderer() => Dispose(false);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (isDisposed) return;
            // The second check under the lock makes sure OnDispose runs once, even if two threads
            // pass the first check.
            lock (disposeLock)
            {
                if (isDisposed) return;

                OnDispose(disposing);
                isDisposed = true;
            }
        }

        private void OnDispose(bool disposing)
        {
            // The SpriteBatch is released only on an explicit Dispose(), not from the finalizer.
            if (disposing && spriteBatch != null)
            {
                spriteBatch.Dispose();
                spriteBatch = null;
            }
        }


        public SpriteFont Font
        {
            get
            {
                if (isDisposed) throw new ObjectDisposedException(null);
                return font;
            }
        }



        public void UpdateData(params Text2D<Coord.Screen2D>[] text)
        {
            if (isDisposed) throw new ObjectDisposedException(null);

            Text2D<Coord.Screen2D>[] clonedData;
            // A null or empty argument clears the text. Otherwise the array is copied, so later
            // writes to the caller's array do not change what is drawn.
            if (text == null || text.Length == 0) clonedData = null;
            else clonedData = (Text2D<Coord.Screen2D>[])text.Clone();

            Interlocked.Exchange(ref stringsToRender, clonedData);
        }



        public void Draw()
        {
            // The local copy keeps the loop on one array even if UpdateData swaps the field during
            // drawing.
            var str2Render = this.stringsToRender;
            if (str2Render != null)
            {
                spriteBatch.Begin(
                    SpriteSortMode.Deferred,
                    blendState: null,
                    samplerState: null,
                    depthStencilState: null,
                    rasterizerState: null,
                    effect: null,
                    transformMatrix: null
                    );

                foreach (var str in str2Render)
                {
                    Vector2 strSize = font.MeasureString(str.Text);
                    Vector2 pos;
                    switch (str.Alignment)
                    {
                        case Origin2D.LeftTop:
                            pos = str.Position.ToVector2();
                            break;
                        case Origin2D.Center:
                            // Shifts by half the measured size so the text is centred on Position,
                            // then rounds to whole pixels; a 40x20 string at (100,50) is drawn
                            // from (80,40).
                            pos = (str.Position + new Coord.Screen2D(-strSize.X / 2, -strSize.Y / 2)).Round().ToVector2();
                            break;
                        default:
                            throw new NotImplementedException();
                    }
                    
                    spriteBatch.DrawString(font, str.Text, pos, str.Foreground);
                }

                spriteBatch.End();
            }
        }
    }
}
