/*
 * Writes a voltage boundary for a port into a desktop block. The boundary takes a number from the
 * shared id manager and is named Voltage plus that number. Its body is the sheet that carries the
 * port's edges, and its Direction section lists the centre of the first selected edge, then that
 * of the last. GetDesktopDataModelBlock returns false and adds nothing when the port location
 * cannot be resolved or holds no edges.
 */
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock;
using Melmedex.Artemis.Proxy.Dalbero.Export.Utility;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions;
using System;
using System.IO;
using System.Linq;

namespace Melmedex.Artemis.Proxy.Dalbero.Export
{
    public class VoltageToHfss : HfssBlock.IDesktopDataModelElement
    {
        private readonly Port _circuitPortDto;
        private readonly IGeometryView _geometryView;
        private readonly HfssDtoIdManager _idManager;
        private readonly Guid _voltage;

        private string _boundaryName = "Voltage";
        private string _boundaryType = "Voltage";


        public VoltageToHfss(Port circuitPortDto, IGeometryView geometryView, HfssDtoIdManager idManager, Guid voltage)
        {
            _circuitPortDto = circuitPortDto;
            _geometryView = geometryView;
            _idManager = idManager;
            _voltage = voltage;
        }


        public bool GetDesktopDataModelBlock(DesktopBlock block)
        {
            // The ID is taken before the checks below, so a Guid whose call returns false still
            // keeps its number.
            int voltageHfssId = _idManager.GetHfssId(_voltage);
            var voltageBlock = new DesktopBlock(_boundaryName + voltageHfssId);
            voltageBlock.Add("ID", voltageHfssId);
            voltageBlock.Add("BoundType", _boundaryType);
            voltageBlock.Add("IsComponent", false);
            voltageBlock.Add("ParentBndID", -1);

            //--  BELOW: Adding points to the voltage boundary, making the Line! --
            if (!_geometryView.TryGetLocationView(_circuitPortDto.Location, out var selectedTopViews))
                return false;

            var selectedEdges = selectedTopViews.OfType<IEdgeView>();
            if (!selectedEdges.Any())
                return false;
            // First and last follow the set's enumeration order; with a single edge, both are the
            // same edge.
            var edge1 = selectedEdges.First();
            var edge2 = selectedEdges.Last();
            // Single throws unless the edge belongs to exactly one body.
            var edge1Sheet = edge1.Bodies.Single();
            var edge2Sheet = edge2.Bodies.Single();
            if (edge1Sheet.Reference.Id != edge2Sheet.Reference.Id)
                throw new InvalidDataException("Terminal and PortReference should be assigned on the same sheet body.");

            // Writes the sheet's ID under Objects in the voltage block.
            var locationBlock = new LocationBlock(new System.Collections.Generic.List<ITopologyView> { edge1Sheet }, _geometryView);
            locationBlock.InjectFieldsInto(voltageBlock);


            var directionBlock = new DesktopBlock("Direction");
            directionBlock.Add(GenerateGeometryPositionBlock(edge1));
            directionBlock.Add(GenerateGeometryPositionBlock(edge2));
            voltageBlock.Add(directionBlock);

            // Added only after every step has succeeded.
            block.Add(voltageBlock);
            return true;
        }



        /// <summary>
        /// Describes a point fixed at the edge's centre and attached to the edge by its reference
        /// ID.
        /// </summary>
        private DesktopBlock GenerateGeometryPositionBlock(IEdgeView edge)
        {
            var geometryPositionBlock = new DesktopBlock("GeometryPosition");
            geometryPositionBlock.Add("IsAttachedToEntity", true);
            geometryPositionBlock.Add("EntityID", edge.Reference.Id);
            geometryPositionBlock.Add("hasXYZ", true);
            geometryPositionBlock.Add("PositionType", "EdgeCenter");
            geometryPositionBlock.Add("XPosition", edge.Centroid.X);
            geometryPositionBlock.Add("YPosition", edge.Centroid.Y);
            geometryPositionBlock.Add("ZPosition", edge.Centroid.Z);
            return geometryPositionBlock;
        }
    }
}//namespace
