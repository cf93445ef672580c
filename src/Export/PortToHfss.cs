/*
 * Writes the main port boundary block in a shape that depends on the port's behavior. Circuit
 * ports get a Reference id and a RenormImp, and mode ports get a LumpedPortSheetID; both kinds
 * list one terminal id, a real Impedance and location fields. Circuit ports take their location
 * from Location, and mode ports from Location2. The block ID is the port's mapped ObjectId, which
 * TerminalToHfss and PortReferenceToHfss write as their ParentBndID.
 */
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock;
using System;
using System.Collections.Generic;
namespace Melmedex.Artemis.Proxy.Dalbero.Export
{
    public class PortToHfss : IDesktopDataModelElement

    {
        private readonly Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions.Port _portDto;
        private readonly IGeometryView _geometryView;
        private readonly Utility.HfssDtoIdManager _idManager;
        private readonly Guid _terminal;
        private readonly Guid _portReference;
        private string _circuitPortName = "CircuitPort";
        private string _circuitPortType = "Circuit Port";
        private string _modePortName = "LumpedPort";
        private string _modePortType = "Lumped Port";

        public PortToHfss(
            Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions.Port portDto,
            IGeometryView geometryView,
            Utility.HfssDtoIdManager idManager,
            Guid terminal,
            Guid portReference)
        {
            _portDto = portDto;
            _geometryView = geometryView;
            _idManager = idManager;
            _terminal = terminal;
            _portReference = portReference;
        }

        public bool GetDesktopDataModelBlock(DesktopBlock block)
        {
            // Both flags are computed once, so the optional sections below can be chosen without
            // another switch.
            var isCircuitPort = _portDto.PortBehavior is Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions.Port.PortType.Circuit;
            var isModePort = _portDto.PortBehavior is Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions.Port.PortType.Mode;

            var id = _idManager.GetHfssId(_portDto.ObjectId);
            // Any behavior other than Circuit or Mode throws NotSupportedException here, before
            // anything is added to the caller's block.
            var boundaryName = _portDto.PortBehavior switch
            {
                Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions.Port.PortType.Circuit => _circuitPortName,
                Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions.Port.PortType.Mode => _modePortName,
                _ => throw new NotSupportedException($"Port type {_portDto.PortBehavior.GetType()} not supported."),
            };

            var boundaryBlock = new DesktopBlock(boundaryName + id);
            boundaryBlock.Add("ID", id);
            var boundaryType = _portDto.PortBehavior switch
            {
                Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions.Port.PortType.Circuit => _circuitPortType,
                Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions.Port.PortType.Mode => _modePortType,
                _ => throw new System.Runtime.CompilerServices.SwitchExpressionException(this._portDto.PortBehavior)
            };

            boundaryBlock.Add("BoundType", boundaryType);
            boundaryBlock.Add("IsComponent", false);
            // The parent id is -1 here, while the reference and terminal blocks point their
            // ParentBndID at this block's ID.
            boundaryBlock.Add("ParentBndID", -1);
            if (isCircuitPort)
            {
                boundaryBlock.Add("Reference", _idManager.GetHfssId(_portReference));
                // The unit string starts empty and is filled by reference; if the manager leaves
                // it untouched, the value is written with no unit.
                var imaginaryImpedanceUnitString = string.Empty;
                if (_portDto.ImaginaryImpedance != null)
                {
                    Export.Utility.HfssUnitStringManager.GetHfssUnitString(_portDto.ImaginaryImpedance.Unit, ref imaginaryImpedanceUnitString);
                    // The value and unit are joined with no separator, so a value of 0 with unit
                    // string "ohm" gives "0ohm", the same text as the default below.
                    boundaryBlock.Add("RenormImp", GlobalizationUtil.ToStringIC(_portDto.ImaginaryImpedance.Value) + imaginaryImpedanceUnitString);
                }
                else
                {
                    // Without an imaginary impedance, the renormalization impedance falls back to
                    // zero ohms.
                    boundaryBlock.Add("RenormImp", "0ohm");
                }
            }

            if (isModePort)
            {
                boundaryBlock.Add("LumpedPortSheetID", -1);
            }

            // The list holds exactly one entry, the id mapped from the terminal guid, which is the
            // same mapping TerminalToHfss uses for its block ID.
            var terminal = new List<object>() { _idManager.GetHfssId(_terminal) };
            boundaryBlock.AddObjectList("TerminalIDList", terminal);
            boundaryBlock.Add("DoDeembed", false);
            boundaryBlock.Add("RenormalizeAllTerminals", true);

            var impedanceUnitString = string.Empty;
            Export.Utility.HfssUnitStringManager.GetHfssUnitString(_portDto.RealImpedance.Unit, ref impedanceUnitString);
            // Impedance is written for both port kinds; for example, 50 with unit string "ohm"
            // gives "50ohm".
            boundaryBlock.Add("Impedance", GlobalizationUtil.ToStringIC(_portDto.RealImpedance.Value) + impedanceUnitString);

            // Circuit ports are located at Location and lumped ports at Location2.
            var terminalLocation = this._portDto.PortBehavior switch
            {
                Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions.Port.PortType.Circuit => _portDto.Location,
                Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions.Port.PortType.Mode => _portDto.Location2,
                _ => throw new System.Runtime.CompilerServices.SwitchExpressionException(this._portDto.PortBehavior)
            };
            new LocationBlock(terminalLocation, _geometryView).InjectFieldsInto(boundaryBlock);

            block.Add(boundaryBlock);

            return true;
        }
    }
}
