/*
 * Builds the excitation update for a port that the FDTD service has already created. The public
 * overloads differ only in where magnitude and phase come from: the port itself or a
 * reconfiguration. Impedance comes from the port in both cases. Both overloads funnel into one
 * private Map, which checks units, normalises phase to radians and fills the excitation block
 * matching the created port's type.
 */
using Melmedex.Api.Fdtd.V0;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Units;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Results.Electromagnetics;
using MathNet.Numerics;
using System;

namespace Melmedex.Artemis.Proxy.Dalbero.Mapping.Ports
{
    internal class PortExcitationDataMapper
    {
        public static FdtdPort Map(FdtdPort modelPort, Port dto)
        {
            return Map(modelPort, dto.Magnitude, dto.Phase, dto.RealImpedance);
        }
        public static FdtdPort Map(FdtdPort modelPort, Port dto, PortReconfiguration reconfiguration)
        {
            // The reconfiguration replaces only magnitude and phase; the port's own real impedance
            // is still used.
            return Map(modelPort, reconfiguration.Magnitude, reconfiguration.Phase, dto.RealImpedance);
        }

        private static FdtdPort Map(FdtdPort modelPort, ValueAndUnit magnitude, ValueAndUnit phase, ValueAndUnit realImpedance)
        {
            // Magnitude must be an SI voltage, and its value is passed on unchanged.
            if (magnitude.Unit is not SIUnit siUnit)
                throw new ArgumentException("Magnitude must be in SI units.", nameof(magnitude));
            if (siUnit.Type != SIUnitType.Voltage)
                throw new ArgumentException($"Magnitude must in units '{SIUnitType.Voltage}'", nameof(magnitude));

            if (phase.Unit is not SIUnit phaseUnit)
                throw new ArgumentException("Phase must be in SI units.", nameof(phase));

            // Angle values are taken as already in radians, while degrees are converted, so a
            // phase of 90 degrees becomes about 1.5708 radians. Any other SI type throws.
            var radians = phaseUnit.Type switch
            {
                SIUnitType.Angle => phase.Value,
                SIUnitType.Degree => Trig.DegreeToRadian(phase.Value),
                _ => throw new ArgumentException($"Phase must be in units '{SIUnitType.Angle}' or '${SIUnitType.Degree}'", nameof(phase)),
            };

            if (realImpedance.Unit is not SIUnit impedanceUnit)
                throw new ArgumentException("Impedance must be in SI units.", nameof(realImpedance));
            if (impedanceUnit.Type != SIUnitType.Resistance)
                throw new ArgumentException($"Impedance must be in units '{SIUnitType.Resistance}'", nameof(realImpedance));

            // Only the name is copied from the created port; every other field is set from the
            // validated inputs below.
            var excitedPort = new FdtdPort()
            {
                Name = modelPort.Name,
            };

            // The branch follows the created port's type rather than the input's behavior. A type
            // other than circuit or mode returns a port with only its name set.
            switch (modelPort.Type)
            {
                case FdtdPort.Types.FdtdPortType.Circuit:
                    excitedPort.Type = FdtdPort.Types.FdtdPortType.Circuit;
                    excitedPort.AsCircuitPortExcitation = new FdtdPort.Types.FdtdCircuitPortExcitation()
                    {
                        Magnitude = magnitude.Value,
                        Radians = radians,
                        Impedance = new()
                        {
                            R = realImpedance.Value
                        }
                    };
                    break;
                case FdtdPort.Types.FdtdPortType.Mode:
                    excitedPort.Type = FdtdPort.Types.FdtdPortType.Mode;
                    excitedPort.AsModePortExcitation = new FdtdPort.Types.FdtdModePortExcitation()
                    {
                        Magnitude = magnitude.Value,
                        Radians = radians,
                        Impedance = new()
                        {
                            R = realImpedance.Value
                        }
                    };
                    break;
            }

            return excitedPort;
        }
    }
}
