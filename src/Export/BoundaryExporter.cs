/*
 * Turns the physics conditions of every physics region into entries under a Boundaries block,
 * which is nested in BoundarySetup. Each Port yields three converter entries in a fixed order,
 * linked by freshly generated Guids. Each material assignment on a shell body yields either a
 * perfect-conductor entry or a layered-impedance entry. Which one depends on comparing the
 * material's electrical conductivity with the solver's perfect-conductivity threshold. The shared
 * id manager is passed to every converter, so ids stay consistent with the other exporters given
 * the same instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Melmedex.Artemis.Data.Contracts.Views;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock;
using Melmedex.Artemis.Proxy.Dalbero.Export.Utility;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Materials;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Materials.Properties.Definition;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings.Electromagnetic;

namespace Melmedex.Artemis.Proxy.Dalbero.Export
{
    public class BoundaryExporter: IHfssExporter
    {
        private readonly ISimulationView _simulationView;
        private readonly IGeometryView _geometryView;
        private readonly HfssDtoIdManager _idManager;

        public BoundaryExporter(
            ISimulationView simulationView,
            IGeometryView geometryView,
            HfssDtoIdManager idManager)
        {
            _simulationView = simulationView;
            _geometryView = geometryView;
            _idManager = idManager;
        }

        public IEnumerable<Block> Export()
        {
            var desktopAb = new DesktopBlock("BoundarySetup");
            var desktopBl = new DesktopBlock("Boundaries");

            // This is a deferred LINQ query, so it is enumerated twice, once for each OfType loop
            // below, and the regions are read again each time.
            var physicsConditions = from r in _simulationView.PhysicsRegions.Values
                    from e in r.PhysicsConditions.Values
                    select e.BaseDefinition;

            foreach (var e in physicsConditions.OfType<Port>())
            {
                // The same modeId and outputId passed to the terminal and reference converters are
                // passed on to PortToHfss. Terminal, reference and port entries are written to
                // desktopBl in that order.
                var modeId = Guid.NewGuid();
                var modeConverter = new TerminalToHfss(e, _geometryView, _idManager, modeId);
                modeConverter.GetDesktopDataModelBlock(desktopBl);

                var outputId = Guid.NewGuid();
                var outputConverter = new PortReferenceToHfss(e, _geometryView, _idManager, outputId);
                outputConverter.GetDesktopDataModelBlock(desktopBl);

                var portConverter = new PortToHfss(e, _geometryView, _idManager, modeId, outputId);
                portConverter.GetDesktopDataModelBlock(desktopBl);
            }

            ISet<ITopologyView> views = null;
            foreach (var e in physicsConditions.OfType<MaterialAssignment>())
            {
                // An assignment whose location cannot be resolved to topology views is skipped
                // without any entry or error.
                if (!_geometryView.TryGetLocationView(e.Location, _simulationView, out views))
                    continue;
                // Only shell body views are exported; other topology kinds found at the location
                // are ignored.
                foreach (var v in views.OfType<IShellBodyView>())
                {
                    // A body whose material id does not resolve to a MaterialDefinition produces
                    // no boundary entry.
                    if ((_simulationView.AuxiliaryDefinitions[e.MaterialId] as IDtoObjectView<AuxiliaryDefinitionDto>)?.BaseDefinition is MaterialDefinition materialDefinition)
                    {
                
                        // The property set is chosen by the assigned phase. Any other state gives
                        // an empty set, which makes the conductivity below null, so no entry is
                        // written.
                        var properties = e.State switch
                        {
                            MaterialState.Solid => materialDefinition.SolidProperties,
                            MaterialState.Liquid => materialDefinition.LiquidProperties,
                            MaterialState.Gas => materialDefinition.GasProperties,
                            _ => Enumerable.Empty<MaterialPropertySet>()
                        };

                        // If several conductivity properties exist, only the first one is used.
                        var conductivityExpression = properties.OfType<MaterialElectricalConductivity>()
                            .FirstOrDefault()?
                            .ElectricalConductivity;

                        // With no conductivity, this continue moves on to the next shell body, not
                        // the next assignment.
                        if (conductivityExpression is null)
                            continue;

                        switch (conductivityExpression)
                        {
                            // Only constant values are handled; every other expression kind
                            // reaches the default branch and aborts the whole export.
                            case ValueAndUnit valueAndUnit:
                                var settings = _simulationView.GetSetting<ElectromagneticSolverSettings>().Definition;

                                // Raw Value numbers are compared with no unit conversion. For
                                // example, with a threshold of 1e7, a conductivity of 5.8e7 gives
                                // a perfect conductor and 1e6 gives a layered impedance; a value
                                // exactly at the threshold counts as perfect.
                                if (valueAndUnit.Value >= settings.PerfectConductivityThreshold.Value)
                                {
                                    var perfectElectricConductorConverter = new PerfectElectricConductorToHfss(v, _idManager);
                                    perfectElectricConductorConverter.GetDesktopDataModelBlock(desktopBl);
                                }
                                else
                                {
                                    // The layer names its material through the id manager's
                                    // mapping of e.MaterialId, so the shared _idManager is what
                                    // ties this entry to the exported material.
                                    var layeredImpedanceConverter = new LayeredImpedanceToHfss(v, e.MaterialId, _idManager);
                                    layeredImpedanceConverter.GetDesktopDataModelBlock(desktopBl);
                                }
                                break;
                            default:
                                throw new InvalidExpressionException("Conductivity expression is not supported.");
                        }
                    }
                }
            }

            // The Boundaries block is added even when no condition produced an entry, so an empty
            // block is still emitted.
            desktopAb.Add(desktopBl);
            return new List<Block> { desktopAb };
        }
    }
}
