/*
 * Turns a port description into a create-port request for the FDTD service, after checking that
 * its impedance is an SI resistance. The request is parented under the project's simulation ports
 * path. The port behavior picks which option block carries the resistance value.
 */
using Melmedex.Api.Fdtd.V0;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Units;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions;
using System;
using static Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions.Port;

namespace Melmedex.Artemis.Proxy.Dalbero.Mapping.Ports
{
    internal class PortDataMapper
    {
        public static CreateFdtdPortRequest Map(Port dto, Project project)
        {
            // Both the unit kind and its type are checked. A non-SI unit, or an SI unit other than
            // resistance, raises ArgumentException before any request is built.
            if (dto.RealImpedance.Unit is not SIUnit siUnit)
                throw new ArgumentException("Impedance must be in SI units.", nameof(dto));
            if (siUnit.Type != SIUnitType.Resistance)
                throw new ArgumentException($"Impedance must be in units '{SIUnitType.Resistance}'", nameof(dto));

            var request = new CreateFdtdPortRequest
            {
                Passive = dto.Passive,
                Parent = $"{project.Name}/simulation/ports"
            };
            // Circuit and mode ports carry the same resistance value, only in different option
            // fields. Any other behavior leaves Type and both option blocks unset.
            switch (dto.PortBehavior)
            {
                case PortType.Circuit:
                    request.Type = FdtdPort.Types.FdtdPortType.Circuit;
                    request.AsCircuitPort = new FdtdPort.Types.FdtdCircuitPortOptions()
                    {
                        CircuitOptions = new()
                        {
                            R = dto.RealImpedance.Value
                        }
                    };
                    break;
                case PortType.Mode:
                    request.Type = FdtdPort.Types.FdtdPortType.Mode;
                    request.AsModePort = new FdtdPort.Types.FdtdModePortOptions()
                    {
                        CircuitOptions = new()
                        {
                            R = dto.RealImpedance.Value
                        }
                    };
                    break;
            }
            
            return request;
        }
    }
}
