/*
 * Builds the flattened matrix chunks that carry tessellated geometry for primitives and ports: a
 * vertex chunk of xyz triples, a facet chunk of polygon index lists, and a nominated chunk of two
 * edge index lists. Vertices from all faces are concatenated in enumeration order. Facet indices
 * are shifted by the number of vertices in the faces before them, so they only point correctly
 * into a vertex chunk built from the same faces in the same order. While vertices are written,
 * tessellation observers watching a face are told the global index of each matched coordinate.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Melmedex.Api.Fdtd.V0;
using Melmedex.Artemis.Common.Util;
using Melmedex.Artemis.Geometry.Data.Contracts.Components;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;

namespace Melmedex.Artemis.Proxy.Dalbero.Mapping
{
    /// <summary>
    /// Converts geometry to a primitive that can be understood by Dalbero.
    /// </summary>
    internal static class GeometryConverter
    {
        private static DoubleMatrixChunk MakeVerticesChunk(
            string resourceUri,
            IEnumerable<IFaceView> faceViews,
            IEnumerable<ITessellationObserver> observers)
        {
            var result =
                new DoubleMatrixChunk
                {
                    Name = resourceUri + "/vertices",
                };

            foreach (var face in faceViews)
            {
                // Only observers watching this face's reference id are checked; each vertex
                // position is compared with Equivalent against an observer's coordinates, and the
                // first match is reported.
                var watchingObservers = observers.Where(o => o.IsWatchingFace(face.Reference.Id)).ToList();
                if (watchingObservers.Any())
                {
                    for (var i = 0; i < face.Tessellation.Vertices.Count; i += 3)
                    {
                        var x = face.Tessellation.Vertices[i];
                        var y = face.Tessellation.Vertices[i+1];
                        var z = face.Tessellation.Vertices[i+2];
                        foreach (var observer in watchingObservers)
                        {
                            if (observer.CoordsForIndices.TryFindFirst(c => c.Equivalent(x, y, z), out var vector))
                            {
                                // Data.Count / 3 is the number of vertices already written by
                                // earlier faces, so the index is global: if earlier faces added 12
                                // doubles, vertex i = 6 of this face is reported as 4 + 2 = 6.
                                observer.Match(vector, (uint)(result.Data.Count / 3 + i / 3));
                            }
                        }
                    }
                }

                result.Data.AddRange(face.Tessellation.Vertices.Select(f => (double)f));
            }

            var vertexCount = faceViews.Sum(f => f.Tessellation.Vertices.Count);
            result.Dimlist.Add(3);
            // Dimlist is [3, vertex count], while Length counts doubles, not vertices.
            result.Dimlist.Add(vertexCount / 3);
            result.Length = vertexCount;
            return result;
        }

        private static Int64MatrixChunk MakeFacetChunk(string resourceUri, IReadOnlySet<IFaceView> faceViews)
        {
            var result =
                new Int64MatrixChunk
                {
                    Name = resourceUri + "/facets",
                };
            var verticesSeen = 0;

            for (var j = 0; j < faceViews.Count; j++)
            {
                var face = faceViews.ElementAt(j);
                // Only the last face may drop the trailing -2 separator, so PopulateChunk is told
                // whether this face is final.
                PopulateChunk(result, face, j == faceViews.Count - 1, verticesSeen);
                verticesSeen += face.Tessellation.Vertices.Count / 3;
            }

            result.Dimlist.Add(1);
            result.Dimlist.Add(result.Data.Count);
            result.Length = result.Data.Count;
            return result;
        }

        private static void PopulateChunk(Int64MatrixChunk chunk, IFaceView face, bool isFinal, int verticesSeen = 0)
        {
            for (var i = 0; i < face.Tessellation.Indices.Count;)
            {
                // Indices hold each polygon as its vertex count followed by that many indices;
                // with indices [3,0,1,2,3,2,3,0] and verticesSeen 4, a final face writes
                // 4,5,6,-2,6,7,4.
                var polygonVertexCount = face.Tessellation.Indices[i];
                for (var j = 0; j < polygonVertexCount; j++)
                {
                    chunk.Data.Add(face.Tessellation.Indices[i + j + 1] + verticesSeen);
                }

                i += (int)polygonVertexCount + 1;
                if (i < face.Tessellation.Indices.Count || !isFinal)
                {
                    chunk.Data.Add(-2);
                }
            }
        }

        public static DoubleMatrixChunk MakeVerticesChunk(GeometryPrimitive primitive, IBodyView view, IEnumerable<ITessellationObserver> observers) =>
            MakeVerticesChunk(primitive.Name, view.Faces, observers);

        public static Int64MatrixChunk MakeFacetChunk(GeometryPrimitive primitive, IReadOnlySet<IFaceView> faceViews) =>
            MakeFacetChunk(primitive.Name, faceViews);

        public static DoubleMatrixChunk MakeVerticesChunk(FdtdPort port, IFaceView view, IEnumerable<ITessellationObserver> observers) =>
            MakeVerticesChunk(port.Name, new[] { view }, observers);

        public static Int64MatrixChunk MakeFacetChunk(FdtdPort port, IFaceView face) =>
            MakeFacetChunk(port.Name, new HashSet<IFaceView> { face });

        public static Int64MatrixChunk MakeNominatedChunk(FdtdPort port, List<uint> edge1, List<uint> edge2)
        {
            var result =
                new Int64MatrixChunk
                {
                    Name = port.Name + "/nominated",
                };
            result.Data.AddRange(edge1.Select(x => (long)x));
            // -1 separates the two edge lists, so edges [0,1] and [2,3] become 0,1,-1,2,3 with
            // Length 5.
            result.Data.Add(-1);
            result.Data.AddRange(edge2.Select(x => (long)x));
            result.Dimlist.Add(1);
            result.Dimlist.Add(result.Data.Count);
            result.Length = result.Data.Count;
            return result;
        }
    }
}
