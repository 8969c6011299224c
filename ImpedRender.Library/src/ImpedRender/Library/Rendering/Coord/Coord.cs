using System;

namespace ImpedRender.Library.Rendering.Coord
{
    /// <summary>
    /// Normalisation of world coordinates into the unit box.
    /// </summary>
    public static class Coord
    {
        /// <summary>
        /// Moves the bounding box's minimum to the origin and divides both axes by the larger extent, so the
        /// aspect is kept and every point lies in [0,1]². One result per point, in the same order. All-equal
        /// points end at (0,0).
        /// </summary>
        public static NormDescartes2D[] ScaleInsideUnitBox(ref Descartes2D[] points)
        {
            var result = new NormDescartes2D[points.Length];
            if (points.Length == 0)
            {
                return result;
            }

            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (var p in points)
            {
                minX = Math.Min(minX, p.X);
                minY = Math.Min(minY, p.Y);
                maxX = Math.Max(maxX, p.X);
                maxY = Math.Max(maxY, p.Y);
            }

            var extent = Math.Max(maxX - minX, maxY - minY);
            if (extent == 0f)
            {
                extent = 1f;
            }

            for (int i = 0; i < points.Length; i++)
            {
                result[i] = new NormDescartes2D((points[i].X - minX) / extent, (points[i].Y - minY) / extent);
            }

            return result;
        }

        /// <summary>
        /// Shifts the points in place so that their bounding box sits in the middle of the unit box: the
        /// shorter axis moves by half of its unused length.
        /// </summary>
        public static void Center(NormDescartes2D[] points)
        {
            if (points.Length == 0)
            {
                return;
            }

            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (var p in points)
            {
                minX = Math.Min(minX, p.X);
                minY = Math.Min(minY, p.Y);
                maxX = Math.Max(maxX, p.X);
                maxY = Math.Max(maxY, p.Y);
            }

            var dx = (1f - (maxX - minX)) / 2f - minX;
            var dy = (1f - (maxY - minY)) / 2f - minY;
            for (int i = 0; i < points.Length; i++)
            {
                points[i] = new NormDescartes2D(points[i].X + dx, points[i].Y + dy);
            }
        }
    }
}
