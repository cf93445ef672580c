/*
 * Emits a port's terminal boundary block. Its ID comes from the terminal guid, and its ParentBndID
 * is the port's mapped ObjectId, so it sits under the block PortToHfss writes. It carries the
 * port's real impedance as TerminalResistance, plus location fields from one edge of the port
 * location. It adds one block and returns true unless a lookup throws.
 */
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock;
using Melmedex.Artemis.Proxy.Dalbero.Export.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melmedex.Artemis.Proxy.Dalbero.Export
{
    public class TerminalToHfss : IDesktopDataModelElement
    {
        private Artemis.Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions.Port _portDto;
        private IGeometryView _geometryView;
        private Utility.HfssDtoIdManager _idManager;
        private Guid _terminal;
        private string _boundaryName = "Terminal";
        private string _boundaryType = "Terminal";

        public TerminalToHfss(
            Artemis.Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions.Port portDto,
            IGeometryView geometryView,
            Utility.HfssDtoIdManager idManager,
            Guid terminal)
        {
            _portDto = portDto;
            _geometryView = geometryView;
            _idManager = idManager;
            _terminal = terminal;
        }

        public bool GetDesktopDataModelBlock(DesktopBlock block)
        {
            var id = _idManager.GetHfssId(_terminal);
            var boundaryBlock = new DesktopBlock(_boundaryName + id);
            boundaryBlock.Add("ID", id);
            boundaryBlock.Add("BoundType", _boundaryType);
            boundaryBlock.Add("IsComponent", false);
            boundaryBlock.Add("ParentBndID", _idManager.GetHfssId(_portDto.ObjectId));
            var terminalResistanceUnitString = string.Empty;
            Export.Utility.HfssUnitStringManager.GetHfssUnitString(_portDto.RealImpedance.Unit, ref terminalResistanceUnitString);
            // The number and unit string are joined with no separator; for example, 50 with "ohm"
            // gives "50ohm".
            boundaryBlock.Add("TerminalResistance", GlobalizationUtil.ToStringIC(_portDto.RealImpedance.Value) + terminalResistanceUnitString);

            // This takes the first edge, whereas PortReferenceToHfss takes the last one it finds;
            // First throws InvalidOperationException when the location has no edge.
            var edge = _geometryView.GetLocationView(this._portDto.Location).OfType<IEdgeView>().First();
            new LocationBlock(new List<ITopologyView>() { edge }, _geometryView).InjectFieldsInto(boundaryBlock);

            block.Add(boundaryBlock);

            return true;
        }
    }
}
