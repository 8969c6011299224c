using System;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ImpedRender.Library.Rendering
{
    /// <summary>
    /// Draws triangles in pixel coordinates with their corner colours blended, or their edges as lines. Data
    /// may be replaced from another thread; Draw uses the set it reads first.
    /// </summary>
    public class TriangleRenderer : IDisposable
    {
        private bool isDisposed;
        private readonly object disposeLock = new object();
        private BasicEffect effect;
        private Primitives primitives;

        /// <summary>
        /// The vertices and how they are joined, swapped as one.
        /// </summary>
        private sealed class Primitives
        {
            public Primitives(VertexPositionColor[] vertices, PrimitiveType type)
            {
                this.Vertices = vertices;
                this.Type = type;
            }

            public VertexPositionColor[] Vertices { get; }

            public PrimitiveType Type { get; }

            public int Count => this.Type == PrimitiveType.LineList ? this.Vertices.Length / 2 : this.Vertices.Length / 3;
        }

        public TriangleRenderer(GraphicsDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            this.effect = new BasicEffect(device) { VertexColorEnabled = true };
        }

        ~TriangleRenderer() => Dispose(false);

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

                if (disposing && effect != null)
                {
                    effect.Dispose();
                    effect = null;
                }
                primitives = null;
                isDisposed = true;
            }
        }

        /// <summary>
        /// Where pixel (0,0) sits: the top-left corner (default) or the middle of the surface; y runs down.
        /// </summary>
        public Origin2D Origin { get; set; }

        /// <summary>
        /// Takes triangles in pixels; null clears. A count of -1 takes all triangles from startIndex on.
        /// </summary>
        public void UpdateData(Triangle2D<Coord.Screen2D>[] triangles, bool wireframe, int startIndex = 0, int count = -1)
        {
            if (isDisposed) throw new ObjectDisposedException(null);

            if (triangles == null)
            {
                Interlocked.Exchange(ref primitives, null);
                return;
            }

            if (count == -1)
            {
                count = triangles.Length - startIndex;
            }

            VertexPositionColor[] vertices;
            if (wireframe)
            {
                var lines = Line2D<Coord.Screen2D>.GetAllEdges(triangles, startIndex, count);
                vertices = new VertexPositionColor[lines.Length * 2];
                for (int i = 0; i < lines.Length; i++)
                {
                    vertices[2 * i] = ToVertex(lines[i].Point1, lines[i].Color1);
                    vertices[2 * i + 1] = ToVertex(lines[i].Point2, lines[i].Color2);
                }
            }
            else
            {
                vertices = new VertexPositionColor[count * 3];
                for (int i = 0; i < count; i++)
                {
                    var t = triangles[startIndex + i];
                    vertices[3 * i] = ToVertex(t.Point1, t.Fill1);
                    vertices[3 * i + 1] = ToVertex(t.Point2, t.Fill2);
                    vertices[3 * i + 2] = ToVertex(t.Point3, t.Fill3);
                }
            }

            Interlocked.Exchange(ref primitives, vertices.Length == 0 ? null : new Primitives(vertices, wireframe ? PrimitiveType.LineList : PrimitiveType.TriangleList));
        }

        /// <summary>
        /// Takes triangles in the picture's unit box: pixel = offset + point * scale.
        /// </summary>
        public void UpdateData(Triangle2D<Coord.NormScreen2D>[] triangles, bool wireframe, float scale, Coord.Screen2D offset)
        {
            Triangle2D<Coord.Screen2D>[] pixels = null;
            if (triangles != null)
            {
                Coord.Screen2D ToPixel(Coord.NormScreen2D p) => new Coord.Screen2D(offset.X + p.X * scale, offset.Y + p.Y * scale);

                pixels = new Triangle2D<Coord.Screen2D>[triangles.Length];
                for (int i = 0; i < triangles.Length; i++)
                {
                    var t = triangles[i];
                    pixels[i] = new Triangle2D<Coord.Screen2D>(ToPixel(t.Point1), t.Fill1, ToPixel(t.Point2), t.Fill2, ToPixel(t.Point3), t.Fill3);
                }
            }

            UpdateData(pixels, wireframe);
        }

        /// <summary>
        /// Draws on a surface of width × height pixels. The device state is set on every call, because
        /// SpriteBatch changes it between draws.
        /// </summary>
        public void Draw(GraphicsDevice device, int width, int height)
        {
            if (isDisposed) throw new ObjectDisposedException(null);

            var current = this.primitives;
            if (current == null)
            {
                return;
            }

            effect.World = Matrix.Identity;
            effect.View = Matrix.Identity;
            effect.Projection = Origin == Origin2D.Center
                ? Matrix.CreateOrthographicOffCenter(-width / 2f, width / 2f, height / 2f, -height / 2f, 0f, 1f)
                : Matrix.CreateOrthographicOffCenter(0f, width, height, 0f, 0f, 1f);

            // Mesh, bar and marker triangles come in either winding.
            device.RasterizerState = RasterizerState.CullNone;
            device.DepthStencilState = DepthStencilState.None;
            device.BlendState = BlendState.NonPremultiplied;

            foreach (var pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                device.DrawUserPrimitives(current.Type, current.Vertices, 0, current.Count);
            }
        }

        private static VertexPositionColor ToVertex(Coord.Screen2D point, Color color)
            => new VertexPositionColor(new Vector3(point.X, point.Y, 0f), color);
    }
}
