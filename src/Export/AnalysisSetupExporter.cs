/*
 * Builds the analysis-setup section of the data model. A SolveSetups block is filled from the
 * electromagnetic solver settings held by the simulation view. That block is nested in an
 * AnalysisSetup block, which is returned as the only element of the list.
 */
using Melmedex.Artemis.Data.Contracts.Views;
using Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings.Electromagnetic;
using System.Collections.Generic;

namespace Melmedex.Artemis.Proxy.Dalbero.Export
{
    public class AnalysisSetupExporter: IHfssExporter
    {
        private readonly ISimulationView _simulationView;

        public AnalysisSetupExporter(ISimulationView simulationView)
        {
            _simulationView = simulationView;
        }

        public IEnumerable<Block> Export()
        {
            var desktopAb = new DesktopBlock("AnalysisSetup");
            var desktopSs = new DesktopBlock("SolveSetups");
            var solverSettingConverter = new SolverSettingsToHfss(_simulationView.GetSetting<ElectromagneticSolverSettings>().Definition);

            solverSettingConverter.GetDesktopDataModelBlock(desktopSs);
            desktopAb.Add(desktopSs);

            // The caller takes FirstOrDefault of this list, so the single-element shape is what it
            // relies on.
            return new List<Block>{desktopAb};
        }
    }
}
