/*
 * Produces the three material-related blocks for the data model, in this order: project datasets,
 * material data and material assignments. The datasets block is created first and handed to the
 * material data block's constructor. The shared id manager goes to both material blocks, so their
 * ids come from the same state the boundary and solution exporters use.
 */
using System.Collections.Generic;
using Melmedex.Artemis.Data.Contracts.Views;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock;
using Melmedex.Artemis.Proxy.Dalbero.Export.Utility;

namespace Melmedex.Artemis.Proxy.Dalbero.Export
{
    public class MaterialExporter : IHfssExporter
    {
        private ISimulationView _simulationView;
        private IGeometryView _geometryView;
        private HfssDtoIdManager _idManager;

        public MaterialExporter(ISimulationView simulationView, IGeometryView geometryView, HfssDtoIdManager idManager)
        {
            _simulationView = simulationView;
            _geometryView = geometryView;
            _idManager = idManager;
        }

        public IEnumerable<Block> Export()
        {
            var blockList = new List<Block>();

            var projectDataBlock = new ProjectDatasetsBlock();
            var matDataBlock = new MaterialDataBlock(_simulationView, _idManager, projectDataBlock);

            blockList.Add(projectDataBlock);
            blockList.Add(matDataBlock);

            var matAssignBlock = new MaterialAssignmentBlock(_simulationView, _geometryView, _idManager);
            blockList.Add(matAssignBlock);
            return blockList;
        }
    }
}
