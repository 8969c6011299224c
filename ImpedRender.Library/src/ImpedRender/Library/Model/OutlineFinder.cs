/*
 * Orders the edges of a triangle mesh into a single chain that starts at the first sensor
 * position, and returns the chain's vertices. From gets the edges from Line2D.GetUniqueEdges and
 * picks one that touches sensor 0. It then keeps taking an unprocessed edge that touches the
 * previous edge's end point, flipping edges as needed so each Point1 meets the prior Point2. It
 * also builds the reversed chain and keeps whichever direction reaches the second sensor in fewer
 * edges. The supplied comparer alone decides point equality.
 */
using ImpedRender.Library.Rendering;
using ImpedRender.Library.Rendering.Coord;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ImpedRender.Library.Model
{
    public static class OutlineFinder
    {
        public static Descartes2D[] From(Triangle2D<Descartes2D>[] triangles, Descartes2D[] sensorPositions, IEqualityComparer<Descartes2D> comparer)
        {
            // Returns the edge oriented so that pt is Point1. Otherwise it reverses the edge,
            // which relies on the caller having already checked that pt is one of its end points.
            Line2D<Descartes2D> makePoint1(Line2D<Descartes2D> edge, Descartes2D pt)
            {
                if (comparer.Equals(edge.Point1, pt))
                {
                    return edge;
                }
                else
                {
                    return edge.Reverse();
                }
            }
            // Returns the index of the first edge in path that touches sensorPositions[1]. This
            // needs at least two sensor positions.
            int getSensor2Distance(Line2D<Descartes2D>[] path)
            {
                Descartes2D sensor2 = sensorPositions[1];
                for (int i = 0; i < path.Length; i++)
                {
                    if (path[i].HasEndPoint(sensor2, comparer))
                    {
                        return i;
                    }
                }
                throw new Exception("No edge was found to have the second sensor position, as one of it's end points!");
            }

            if (triangles == null || triangles.Length == 0)
            {
                throw new ArgumentException("No triangles!");
            }
            if ((sensorPositions?.Length ?? 0) == 0)
            {
                throw new ArgumentException("No sensors!");
            }

            var unorderedEdges = Line2D<Descartes2D>.GetUniqueEdges(triangles, comparer);

            // Find an edge which starts at the first sensor position (given it's flipped before the search on all already processed edges)
            int startEdgeIndex;
            // Let's do a linear search xD
            // We may have triangles which are inside our outer bounds, but were spanned from a different sensor.
            for (startEdgeIndex = 0; startEdgeIndex < unorderedEdges.Length; startEdgeIndex++)
            {
                var edge = unorderedEdges[startEdgeIndex];
                if (edge.HasEndPoint(sensorPositions[0], comparer))
                {
                    break;
                }
            }
            // The search loop only runs to the end when no edge touches sensor 0.
            if (startEdgeIndex == unorderedEdges.Length)
            {
                throw new Exception("No edge was found to have the first sensor position, as one of it's end points!");
            }
            var startEdge = unorderedEdges[startEdgeIndex];
            // Ensure that point 1 is the sensor position. All existing edges will ensure this also when their point 1 is already the sensor, because we run makePoint1 when adding new resulting edges
            startEdge = makePoint1(startEdge, sensorPositions[0]);

            var result = new List<Line2D<Descartes2D>>();
            var unprocessedEdges = unorderedEdges.ToList();
            result.Add(startEdge);
            unprocessedEdges.RemoveAt(startEdgeIndex);

            // Each pass consumes exactly one edge, so every edge must join the chain. An edge that
            // never touches the current end point makes the search fail and throw.
            while (unprocessedEdges.Count != 0)
            {
                var prevEdge = result[result.Count - 1];
                int nextEdgeIndex;
                for (nextEdgeIndex = 0; nextEdgeIndex < unprocessedEdges.Count; nextEdgeIndex++)
                {
                    var edge = unprocessedEdges[nextEdgeIndex];
                    if (edge.HasEndPoint(prevEdge.Point2, comparer))
                    {
                        break;
                    }
                }
                if (nextEdgeIndex == unprocessedEdges.Count)
                {
                    throw new Exception("Outline not continuous! (may technically be multiple distinct outlines)");
                }
                var nextEdge = unprocessedEdges[nextEdgeIndex];
                // Flips the edge so the chain continues from the shared point.
                nextEdge = makePoint1(nextEdge, prevEdge.Point2);
                result.Add(nextEdge);
                unprocessedEdges.RemoveAt(nextEdgeIndex);
            }

            var path1 = result.ToArray();
            // For a closed chain s0→s1→A→B→s0, path2 runs s0→B→A→s1. Sensor 2 is at index 0 in
            // path1 and index 2 in path2, so path1 wins.
            var path2 = ReverseDirection(path1);
            var path1Sensor2Distance = getSensor2Distance(path1);
            var path2Sensor2Distance = getSensor2Distance(path2);

            // When the distances are equal, path2 is returned. Taking Point1 of each edge lists
            // every vertex of a closed chain once.
            return (path1Sensor2Distance < path2Sensor2Distance ? path1 : path2).Select(e => e.Point1).ToArray();
        }

        /// <summary>
        /// Reverses both the edge order and each edge, so Point1 still follows the previous Point2.
        /// </summary>
        private static Line2D<Descartes2D>[] ReverseDirection(Line2D<Descartes2D>[] path)
        {
            return path
                .Reverse()
                .Select(e => e.Reverse())
                .ToArray();
        }
    }
}
