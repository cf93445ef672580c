/*
 * Resolves a port's second location to the single face view it refers to in the geometry.
 */
using Melmedex.Artemis.Geometry.Data.Contracts.Components;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions;
using System;
using System.Linq;

namespace Melmedex.Artemis.Proxy.Dalbero.Mapping.Ports
{
    public static class PortExtensions
    {
        public static IFaceView FindFaceTessellation(this Port dto, IGeometryView geometryView)
        {
            // An unknown location throws ArgumentException, and Single throws
            // InvalidOperationException unless exactly one face view is found.
            if (!geometryView.TryGetLocationView(dto.Location2, out var location2Views))
                throw new ArgumentException();

            return location2Views.OfType<IFaceView>().Single();
        }
    }
}
