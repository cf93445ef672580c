/*
 * Writes the complete project file. First the geometry is exported to a .sat file beside the
 * target path. Then a DataModel block is assembled from the geometry, region, material, boundary,
 * analysis-setup and solution exporters, and its text is written to the target path. One id
 * manager is created per instance and shared by the material, boundary and solution exporters, so
 * the ids they assign come from the same state. The order of the Add calls sets the order of
 * sections in the output.
 */
using System.IO;
using System.Linq;
using Melmedex.Artemis.Data.Contracts.Views;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock;
using Melmedex.Artemis.Proxy.Dalbero.Export.Utility;
using Melmedex.Artemis.Simulation.Contracts.Data.Simulation;

namespace Melmedex.Artemis.Proxy.Dalbero.Export
{
    public class DalberoExportToHfss
    {
        private readonly ISimulationView _simulationView;
        private readonly IGeometryView _geometryView;
        /// <summary>
        /// Created once in the constructor, so repeated ExportToHfss calls on the same object share
        /// its state.
        /// </summary>
        private HfssDtoIdManager _idManager;

        public DalberoExportToHfss(ISimulationView simView, IGeometryView geomView)
        {
            _simulationView = simView;
            _geometryView = geomView;
            _idManager = new HfssDtoIdManager();
        }

        public void ExportToHfss(string aedtFilePath)
        {
            DesktopBlock desktopDm = new DesktopBlock("DataModel");

            // For example, work/model.aedt gives work/model.sat as the write path and model.sat as
            // the name stored in the geometry block.
            var satNameFull = Path.ChangeExtension(aedtFilePath, ".sat");
            var satFileName = Path.GetFileName(satNameFull);

            var gs = new GeometryExporter(_geometryView, satFileName);

            uint acisVersion = 27;
            GeometryExporter.eExportType exportFormat = GeometryExporter.eExportType.AcisEbom;
            int outputUnit = 0;
            int nExportStructureMode = 0;

            // outputUnit is an int that widens to the double parameter. For AcisEbom, WriteSat
            // replaces it with 1.0 anyway.
            gs.WriteSat(satNameFull, acisVersion, exportFormat, outputUnit, nExportStructureMode);
            // If WriteSat throws, aedtFilePath is never touched, because the project text is only
            // written at the end.
            desktopDm.Add(gs.Export().FirstOrDefault());

            desktopDm.Add("SolutionType", "DrivenTerminal");

            var regionExporter = new RegionExporter(_simulationView);
            desktopDm.Add(regionExporter.Export().FirstOrDefault());

            MaterialExporter materialExporter = new MaterialExporter(_simulationView, _geometryView, _idManager);
            foreach (var block in materialExporter.Export())
            {
                desktopDm.Add(block);
            }
           
            // Boundary Export
            BoundaryExporter boundaryExporter = new BoundaryExporter(
                _simulationView,
                _geometryView,
                _idManager);
            // Each of these exporters returns one top-level block, taken here with FirstOrDefault.
            // MaterialExporter returns three, which is why it is added in a loop above.
            desktopDm.Add(boundaryExporter.Export().FirstOrDefault());

            // Analysis Setup Export
            AnalysisSetupExporter analysisSetupExporter = new AnalysisSetupExporter(_simulationView);
            desktopDm.Add(analysisSetupExporter.Export().FirstOrDefault());

            // Solution Export
            SolutionExporter solutionExporter = new SolutionExporter(_simulationView, _idManager);
            desktopDm.Add(solutionExporter.Export().FirstOrDefault());

            // The whole text is built in memory and written in one call, replacing any existing
            // file.
            File.WriteAllText(aedtFilePath, desktopDm.ToString());
        }
    }
}
