using System;
using System.Collections.Generic;
using System.Linq;

using Melmedex.Api.Fdtd.V0;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Materials;

namespace Melmedex.Artemis.Proxy.Dalbero.Mapping
{
    /// <summary>
    /// A utility class for tracking body/material assignments.
    /// </summary>
    internal class MaterialTrackingUtils : IMaterialTrackingUtils
    {
        private readonly IGeometryView _geomView;
        private readonly IEnumerable<MaterialAssignment> _assignments;
        private readonly Func<MaterialAssignment, Material> _assignmentToDalberoMaterial;

        public MaterialTrackingUtils(IGeometryView geomView, IEnumerable<MaterialAssignment> assignments, Func<MaterialAssignment, Material> assignmentToDalberoMaterial)
        {
            _geomView = geomView;
            _assignments = assignments;
            _assignmentToDalberoMaterial = assignmentToDalberoMaterial;
        }

        /// <summary>
        /// Get the material for a given device ReferenceId that was tracked by this utility object.
        /// </summary>
        /// <param name="bodyRefId">The ReferenceId of the device volume <see cref="IBodyView"/>.</param>
        /// <returns>The matching <see cref="Material"/> or null if no body with that reference id is tracked.</returns>
        public Material TryGetMaterial(ulong bodyRefId)
        {
            // The first assignment whose location contains the body wins. Each call re-resolves
            // every assignment's location, so the cost grows with the number of assignments.
            foreach (var ma in _assignments)
            {
                _geomView.TryGetLocationView(ma.Location, out var locationViews);

                if (locationViews.OfType<IBodyView>().Any(b => b.Reference.Id == bodyRefId))
                {
                    return _assignmentToDalberoMaterial(ma);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the text after the last '/', so "a/b/c" gives "c". A uri without '/' comes back
        /// whole, because LastIndexOf gives -1.
        /// </summary>
        public string GetDalberoId(string uri) => uri[(uri.LastIndexOf('/') + 1)..];
    }
}
