/*
 * Turns a fidelity refinement's location into a list of axis-aligned boxes in meters. MapExtents
 * resolves the location in the geometry view and expands referenced objects. It then passes the
 * bounding box of every body, face and edge view, with the length unit of that view's part, to
 * MapExtent. MapExtent converts each corner coordinate to meters and rewrites the box as a center
 * point plus a span per axis. The returned list holds bodies first, then faces, then edges.
 */
using System.Collections.Generic;
using System.Linq;

using Melmedex.Api.Fdtd.V0;
using Melmedex.Artemis.Geometry.Data.Contracts.Components;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Units;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Mesh;
using Melmedex.Artemis.Simulation.Contracts.Data.Util;

namespace Melmedex.Artemis.Proxy.Dalbero.Mapping
{
    internal class FidelityRefinementMapper
    {
        public static IEnumerable<CartesianExtent> MapExtents(IGeometryView geometry, FidelityRefinement dto)
        {
            // One extent is added per body, face and edge view, so an empty location yields an
            // empty list.
            var cartesianExtents = new List<CartesianExtent>();

            // Cube/Body refinements
            geometry.TryGetLocationView(dto.Location, out var location);

            // Extend any topology in locatin view to referenced objects as necessary
            var finalLocation = location.DecomposeReferencedObjectScopes();

            // Create extents from each body
            var bodyViews = finalLocation.OfType<IBodyView>();
            // Views of any other kind in the decomposed location pass none of these three filters
            // and produce no extent.
            var faceViews = finalLocation.OfType<IFaceView>();
            var edgeViews = finalLocation.OfType<IEdgeView>();

            foreach (var view in bodyViews)
            {
                // The unit is looked up per view because each part carries its own unit system;
                // MapExtent treats a null unit as meters.
                var bodyExpectedUnit = view.Part.UnitSystem.GetExpectedUnit(QuantityName.Length);
                var boundingBox = view.BoundingBox;

                // create a bounding box extent
                cartesianExtents.Add(MapExtent(boundingBox, bodyExpectedUnit));
            }

            // Create extents from each face
            foreach (var view in faceViews)
            {
                var faceExpectedUnit = view.Part.UnitSystem.GetExpectedUnit(QuantityName.Length);
                var boundingBox = view.BoundingBox;

                // create a bounding box extent
                cartesianExtents.Add(MapExtent(boundingBox, faceExpectedUnit));
            }

            // Create extents from each edge
            foreach (var view in edgeViews)
            {
                var edgeExpectedUnit = view.Part.UnitSystem.GetExpectedUnit(QuantityName.Length);
                var boundingBox = view.BoundingBox;

                // create a bounding box extent
                cartesianExtents.Add(MapExtent(boundingBox, edgeExpectedUnit));
            }

            return cartesianExtents;
        }

        private static CartesianExtent MapExtent(BoundingBox boundingBox, Unit extentUnit)
        {
            // Every coordinate is converted into this meter unit, so the resulting extent is in
            // meters whatever unit the part used.
            var si = new SIUnit() { Type = SIUnitType.m };

            // If no unit, assume meters
            extentUnit ??= si;

            var minX = UnitConversionUtil.ConvertToUnit(new ValueAndUnit()
            {
                Value = boundingBox.Minimum.X,
                Unit = extentUnit
            }, si).Value;
            var minY = UnitConversionUtil.ConvertToUnit(new ValueAndUnit()
            {
                Value = boundingBox.Minimum.Y,
                Unit = extentUnit
            }, si).Value;
            var minZ = UnitConversionUtil.ConvertToUnit(new ValueAndUnit()
            {
                Value = boundingBox.Minimum.Z,
                Unit = extentUnit
            }, si).Value;
            var maxX = UnitConversionUtil.ConvertToUnit(new ValueAndUnit()
            {
                Value = boundingBox.Maximum.X,
                Unit = extentUnit
            }, si).Value;
            var maxY = UnitConversionUtil.ConvertToUnit(new ValueAndUnit()
            {
                Value = boundingBox.Maximum.Y,
                Unit = extentUnit
            }, si).Value;
            var maxZ = UnitConversionUtil.ConvertToUnit(new ValueAndUnit()
            {
                Value = boundingBox.Maximum.Z,
                Unit = extentUnit
            }, si).Value;

            // Center is the midpoint and span the full width per axis: a box from (0,0,0) to
            // (10,20,30) in millimeters becomes center (0.005,0.01,0.015) m with spans 0.01, 0.02
            // and 0.03 m.
            return new CartesianExtent()
            {
                X = (minX + maxX) / 2.0,
                Y = (minY + maxY) / 2.0,
                Z = (minZ + maxZ) / 2.0,
                XSpan = maxX - minX,
                YSpan = maxY - minY,
                ZSpan = maxZ - minZ
            };
        }
    }
}
