/*
 * Produces a one-element list holding the driven-options block, whose operating frequency is the
 * midpoint of the solver settings' frequency range. The fixed flags are written first, and then
 * the settings are read from the simulation view.
 */
using Melmedex.Artemis.Data.Contracts.Views;
using Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock;
using Melmedex.Artemis.Proxy.Dalbero.Export.Utility;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings.Electromagnetic;
using Melmedex.Artemis.Simulation.Contracts.Data.Util;
using System.Collections.Generic;

namespace Melmedex.Artemis.Proxy.Dalbero.Export
{
    public class RegionExporter : IHfssExporter
    {
        private readonly ISimulationView _simulationView;

        public RegionExporter(ISimulationView simulationView)
        {
            _simulationView = simulationView;
        }

        public IEnumerable<Block> Export()
        {
            var drivenOptions = new DesktopBlock("DrivenOptions");
            drivenOptions.Add("WithHybridAndArrays", false);
            drivenOptions.Add("AutoOpen", true);
            drivenOptions.Add("BoundaryType", 2);
            var settings = _simulationView.GetSetting<ElectromagneticSolverSettings>().Definition;
            var frequencyStart = settings.StartFrequency;
            var frequencyEnd = settings.EndFrequency;
            // The end frequency is converted into the start's unit before averaging, so 1 GHz and
            // 3000 MHz give (1 + 3) / 2 = 2 GHz. SolverSettingsToHfss computes the same value for
            // its setup frequency.
            var frequency = new ValueAndUnit { Value = (frequencyStart.Value + frequencyEnd.ConvertToUnit(frequencyStart.Unit).Value) / 2, Unit = frequencyStart.Unit };
            drivenOptions.Add("OpFreq", HfssExportUtilities.ConvertFrequencyUnit(frequency));

            return new List<Block>() { drivenOptions };
        }
    }
}
