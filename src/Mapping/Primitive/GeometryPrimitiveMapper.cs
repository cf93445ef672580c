/*
 * Picks which bodies of a topology become geometry primitives and builds one creation request per
 * picked body. Both outputs keep the same order so callers can pair them by position. A body needs
 * a tracked material, and shell bodies are kept only when that material is a perfect conductor.
 */
using System.Collections.Generic;
using System.Linq;
using Melmedex.Api.Fdtd.V0;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;

namespace Melmedex.Artemis.Proxy.Dalbero.Mapping.Primitive
{
    internal class GeometryPrimitiveMapper
    {
        private readonly IMaterialTrackingUtils _utils;

        public GeometryPrimitiveMapper(IMaterialTrackingUtils utils)
        {
            _utils = utils;
        }

        public (IEnumerable<IBodyView> bodies3d, IEnumerable<CreateGeometryPrimitiveRequest> primitiveRequests) Map(ISet<ITopologyView> topology, Project project)
        {
            // Bodies without a material are dropped, and so are shell bodies whose material is not
            // a perfect conductor.
            var t = topology.OfType<IBodyView>()
                            .Select(b => (body: b, material: _utils.TryGetMaterial(b.Reference.Id)))
                            .Where(t => t.material is not null && (t.body is not IShellBodyView || t.material.PerfectConductor))
                            .ToList();

            // The body list is materialized, but the request sequence is lazy, so each enumeration
            // calls GetDalberoId again. Shell bodies become triangle meshes and all others become
            // composites.
            return (bodies3d: t.Select(t => t.body).ToList(), t.Select(t => new CreateGeometryPrimitiveRequest
            {
                Parent = $"{project.Name}/geometry",
                Type = t.body is IShellBodyView
                               ? GeometryPrimitive.Types.PrimitiveType.TriangleMesh
                               : GeometryPrimitive.Types.PrimitiveType.Composite,
                Material = _utils.GetDalberoId(t.material.Name)
            }));
        }
    }
}
