/*
 * Builds the Solutions block with two excitation dictionaries for each port found in any physics
 * region of the simulation. Each port first gets a source entry with magnitude and phase, then a
 * terminal entry with resistance and a fixed zero reactance. Both entries use the key
 * "SourceEntry" and carry the port's mapped ObjectId. With no ports, the block is still returned,
 * just empty.
 */
using Melmedex.Artemis.Data.Contracts.Views;
using Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock;
using Melmedex.Artemis.Proxy.Dalbero.Export.Utility;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions;
using System.Collections.Generic;
using System.Linq;

namespace Melmedex.Artemis.Proxy.Dalbero.Export
{
    public class SolutionExporter : IHfssExporter
    {
        private readonly ISimulationView _simulationView;
        private readonly HfssDtoIdManager _idManager;

        public SolutionExporter(ISimulationView simulationView, HfssDtoIdManager idManager)
        {
            _simulationView = simulationView;
            _idManager = idManager;
        }

        public IEnumerable<Block> Export()
        {
            var solutions = new DesktopBlock("Solutions");
            // Conditions from every region are flattened and reduced to their base definitions, so
            // ports can be picked out by type whichever region holds them.
            var allObjects = _simulationView.PhysicsRegions.Values.SelectMany(v => v.PhysicsConditions.Values).Select(e => e.BaseDefinition);
            var ports = allObjects.OfType<Port>();
            foreach (var port in ports)
            {
                var sourceEntry = new Dictionary<string, object>();
                sourceEntry["ID"] = _idManager.GetHfssId(port.ObjectId);
                sourceEntry["Index"] = 0;
                sourceEntry["Terminal"] = false;
                sourceEntry["Terminated"] = false;

                var voltageUnitString = string.Empty;
                HfssUnitStringManager.GetHfssUnitString(port.Magnitude.Unit, ref voltageUnitString);
                // Each value is wrapped in single quotes around the number and unit string; for
                // example, magnitude 1 with unit string "V" gives "'1V'".
                sourceEntry["Magnitude"] = "'" + GlobalizationUtil.ToStringIC(port.Magnitude.Value) + voltageUnitString + "'";

                var phaseUnitString = string.Empty;
                HfssUnitStringManager.GetHfssUnitString(port.Phase.Unit, ref phaseUnitString);
                sourceEntry["Phase"] = "'" + GlobalizationUtil.ToStringIC(port.Phase.Value) + phaseUnitString + "'";

                solutions.AddDictionary("SourceEntry", sourceEntry);

                var terminalEntry = new Dictionary<string, object>();
                terminalEntry["ID"] = _idManager.GetHfssId(port.ObjectId);
                terminalEntry["Index"] = 0;
                // This entry has the same ID and Index as the source entry; it differs by its
                // Terminal flag and by carrying resistance and reactance instead of magnitude and
                // phase.
                terminalEntry["Terminal"] = true;
                terminalEntry["Terminated"] = false;

                var resistanceUnitString = string.Empty;
                HfssUnitStringManager.GetHfssUnitString(port.RealImpedance.Unit, ref resistanceUnitString);
                terminalEntry["Resistance"] = "'" + GlobalizationUtil.ToStringIC(port.RealImpedance.Value) + resistanceUnitString + "'";

                // Reactance is always written as zero, and the port's imaginary impedance is not
                // used here.
                terminalEntry["Reactance"] = "'0ohm'";

                solutions.AddDictionary("SourceEntry", terminalEntry);
            }

            return new List<Block>() { solutions };
        }
    }
}
