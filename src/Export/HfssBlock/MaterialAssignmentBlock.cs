/*
 * Builds the MaterialAssignment section from a simulation. Each material assignment found among
 * the physics conditions of all regions becomes a OneMaterial sub-block that names the material
 * and lists the body IDs it covers. The constructor injects the content itself, so the block is
 * complete as soon as it exists. Material and reference-frame IDs come from the shared id manager,
 * so their numbering depends on the order of calls made against it.
 */
using Melmedex.Artemis.Data.Contracts.Views;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Proxy.Dalbero.Export.Utility;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Materials;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics;
using System.Linq;

namespace Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock
{
    public class MaterialAssignmentBlock : DesktopBlock
    {
        private ISimulationView _simulationView;
        private IGeometryView _geometryView;
        private HfssDtoIdManager _idManager;

        public MaterialAssignmentBlock(ISimulationView simulationView,
            IGeometryView geometryView, HfssDtoIdManager idManager) :base("MaterialAssignment")
        {
            _simulationView = simulationView;
            _geometryView = geometryView;
            _idManager = idManager;
            // Runs last so the fields it reads are already set.
            InjectFieldsInto(this);
        }


        public override void InjectFieldsInto(Block block)
        {
            var physicsConditions = _simulationView.PhysicsRegions.SelectMany(r => r.Value.PhysicsConditions).Select(o => o.Value.BaseDefinition).ToList();

            foreach (MaterialAssignment materialAssignment in physicsConditions.OfType<MaterialAssignment>())
            {
                // A null entry, or a definition that is not a MaterialDefinition, skips the
                // assignment.
                var associatedMaterial = _simulationView.AuxiliaryDefinitions[materialAssignment.MaterialId]?.BaseDefinition as MaterialDefinition;

                // check associated material exists, otherwise skip.
                if (associatedMaterial == null)
                    continue;

                //Check location and get all bodies... otherwise skip.
                if (!_geometryView.TryGetLocationView(materialAssignment.Location, out var selectedTop))
                    continue;

                // Only bodies count; faces, edges and vertices in the selection are ignored.
                var bodyIds = selectedTop.OfType<IBodyView>().Select(x => (object)x.Reference.Id);
                // No qualifing items...  skip
                if (!bodyIds.Any())
                    continue;

                //--Start Injecting
                var oneMaterialBlock = new DesktopBlock("OneMaterial");
                // E.g. a material whose id manager number is 3 is named Material3, and the same
                // material assigned twice gets the same name.
                var materialAssignmentId = $"Material{_idManager.GetHfssId(associatedMaterial.ObjectId)}";
                oneMaterialBlock.Add("Name", materialAssignmentId);
                oneMaterialBlock.Add("PartCSID", _idManager.GetHfssId(materialAssignment.ReferenceFrame));
                oneMaterialBlock.AddObjectList("IDs", bodyIds);
                block.Add(oneMaterialBlock);
            }
        }
    }
}
