/*
 * Emits the reference-edge boundary that sits under a port. Mode ports produce nothing and report
 * false. Any other port gets a block whose ID comes from the reference guid and whose ParentBndID
 * is the port's mapped ObjectId, the same id PortToHfss writes as its own ID. Its location fields
 * come from one edge of the port location.
 */
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melmedex.Artemis.Proxy.Dalbero.Export
{
    public class PortReferenceToHfss : IDesktopDataModelElement
    {
        private Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions.Port _portDto;
        private IGeometryView _geometryView;
        private Utility.HfssDtoIdManager _idManager;
        private Guid _portReference;
        private string _boundaryName = "PortReference";
        private string _boundaryType = "Port Reference";

        public PortReferenceToHfss(
            Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions.Port portDto,
            IGeometryView geometryView,
            Utility.HfssDtoIdManager idManager,
            Guid portReference)
        {
            _portDto = portDto;
            _geometryView = geometryView;
            _idManager = idManager;
            _portReference = portReference;
        }

        public bool GetDesktopDataModelBlock(DesktopBlock block)
        {
            // Returning false tells the caller no block was added; for mode ports PortToHfss also
            // writes no Reference entry.
            if (_portDto.PortBehavior is Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions.Port.PortType.Mode)
            {
                return false;
            }

            // This guid is mapped the same way PortToHfss maps it for its Reference entry, which
            // is how the circuit port points at this block.
            var id = _idManager.GetHfssId(_portReference);
            var boundaryBlock = new DesktopBlock(_boundaryName + id);
            boundaryBlock.Add("ID", id);
            boundaryBlock.Add("BoundType", _boundaryType);
            boundaryBlock.Add("IsComponent", false);
            boundaryBlock.Add("ParentBndID", _idManager.GetHfssId(_portDto.ObjectId));

            // Currently we only allow edges as reference geometry.
            _geometryView.TryGetLocationView(_portDto.Location, out var topologyViews);
            // The last edge found is used, and Last throws InvalidOperationException when the
            // location yields no edge.
            var edge = topologyViews.OfType<IEdgeView>().Last();
            new LocationBlock(new List<ITopologyView>() { edge }, _geometryView).InjectFieldsInto(boundaryBlock);

            block.Add(boundaryBlock);

            return true;
        }
    }
}
