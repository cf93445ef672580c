/*
 * Turns a geometry selection into entity ID lists and adds them to a target block. The selection
 * comes from a Location resolved through the geometry view, from an explicit set of topology
 * views, or both. Each view is sorted by kind into bodies, faces, edges or vertices, and its
 * reference ID is collected. Only non-empty kinds are written, under the names Objects, Faces,
 * Edges and Vertices. The block's own name is EntityIDList, but InjectFieldsInto writes into
 * whatever block it is given.
 */
using Melmedex.Artemis.Contracts.Data.Locations;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using System.Collections.Generic;
using System.Linq;

namespace Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock
{
    public class LocationBlock: Block
    {
        private readonly Location _location;
        private readonly IEnumerable<ITopologyView> _topologyViews;
        private readonly IGeometryView _geometryView;

        /// <summary>
        /// The topology list stays null here, so only the location path runs.
        /// </summary>
        public LocationBlock(Location location, IGeometryView geometryView) : base("EntityIDList")
        {
            _location = location;
            _geometryView = geometryView;
        }

        /// <summary>
        /// The location stays null here, so only the explicit views are used.
        /// </summary>
        public LocationBlock(IEnumerable<ITopologyView> topologyViews, IGeometryView geometryView) : base("EntityIDList")
        {
            _topologyViews = topologyViews;
            _geometryView = geometryView;
        }

        public override void InjectFieldsInto(Block block)
        {
            var bodies = new List<object>();
            var faces = new List<object>();
            var edges = new List<object>();
            var vertices = new List<object>();

            ISet<ITopologyView> selectedViews;
            // A location that the geometry view cannot resolve contributes nothing and raises no
            // error.
            if (_location != null && _geometryView.TryGetLocationView(_location, out selectedViews))
            {
                foreach (var selectedTop in selectedViews)
                {
                    // The first matching case wins, and views of any other kind are ignored.
                    switch (selectedTop)
                    {
                        case IBodyView x:
                            bodies.Add(x.Reference.Id);
                            break;
                        case IFaceView x:
                            faces.Add(x.Reference.Id);
                            break;
                        case IEdgeView x:
                            edges.Add(x.Reference.Id);
                            break;
                        case IVertexView x:
                            vertices.Add(x.Reference.Id);
                            break;
                    }
                }
            }

            // IDs from both sources are appended without removing duplicates.
            if (_topologyViews != null && _topologyViews.Any())
            {
                foreach (var selectedTop in _topologyViews)
                {
                    switch (selectedTop)
                    {
                        case IBodyView x:
                            bodies.Add(x.Reference.Id);
                            break;
                        case IFaceView x:
                            faces.Add(x.Reference.Id);
                            break;
                        case IEdgeView x:
                            edges.Add(x.Reference.Id);
                            break;
                        case IVertexView x:
                            vertices.Add(x.Reference.Id);
                            break;
                    }
                }
            }
            // Empty kinds are left out entirely rather than written as empty lists; bodies appear
            // under the name Objects.
            if (bodies.Any())
                block.AddObjectList("Objects", bodies);
            if (faces.Any())
                block.AddObjectList("Faces", faces);
            if (edges.Any())
                block.AddObjectList("Edges", edges);
            if (vertices.Any())
                block.AddObjectList("Vertices", vertices);
        }
    }
}//namespace
