/*
 * Collects one edge's coordinates and records the (coordinate, index) pairs passed to Match for a
 * single face, identified by its reference id. The coordinates come from the edge's vertex
 * positions when it has any, otherwise from its flat tessellation float array. PortWriter creates
 * two of these per port and later reads MappedCoords to get the indices it sends.
 */
using Melmedex.Artemis.Geometry.Data.Contracts.Components;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melmedex.Artemis.Proxy.Dalbero.Mapping.Ports
{
    internal class EdgeObserver : ITessellationObserver
    {
        private readonly IEdgeView _view;
        private readonly ulong _faceRefId;
        private readonly IReadOnlyList<Vector3> _coords;

        private readonly List<(Vector3 coord, UInt32 index)> _mappedCoords;
        
        public IReadOnlyList<(Vector3 coord, uint index)> MappedCoords => _mappedCoords;

        public EdgeObserver(IEdgeView view, ulong faceRefId)
        {
            _view = view;
            _faceRefId = faceRefId;
            _mappedCoords = new List<(Vector3 coord, UInt32 index)>();

            // Vertex positions take precedence; the tessellation array is used only when the edge
            // has no vertices.
            if (view.Vertices.Count > 0)
            {
                _coords = view.Vertices.Select(c => c.Position).ToList();
            }
            else
            {
                var rawData = view.Tessellation.Vertices;
                _coords = Chunk(rawData);
            }
        }

        public IReadOnlyList<Vector3> CoordsForIndices => _coords;

        public bool IsWatchingFace(ulong referenceId)
        {
            return referenceId == _faceRefId;
        }

        public void Match(Vector3 coord, uint index)
        {
            _mappedCoords.Add((coord, index));
        }
        private List<Vector3> Chunk(IReadOnlyList<float> source)
        {
            // Floats are read in consecutive triples, one per coordinate. So 6 floats give 2
            // coordinates, 7 floats throw, and an empty list gives an empty result.
            if (source.Count % 3 != 0)
            {
                throw new ArgumentException();
            }

            var retval = new List<Vector3>();
            for (var i = 0; i < (source.Count / 3); i++)
            {
                var coord = new Vector3(source[i * 3], source[i * 3 + 1], source[i * 3 + 2]);
                retval.Add(coord);
            }

            return retval;
        }
    }
}
