/*
 * Checks that every material below the PEC conductivity threshold has exactly one permittivity,
 * one permeability and one conductivity property. Run collects material definitions from the
 * simulation's auxiliary definitions and filters them using the electromagnetic solver settings.
 * It then asks the helper about each material in turn. The first failing material produces an
 * Incompatible result scoped to the solver setting and to that material's solid-property path; if
 * none fail, Run returns Ok.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Melmedex.Artemis.Data.Contracts.Views;
using Melmedex.Artemis.Rules.Contracts;
using Melmedex.Artemis.Rules.Contracts.RuleResults;
using Melmedex.Artemis.Rules.Contracts.Util;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings.Electromagnetic;
using System.Linq;
using Melmedex.Artemis.Proxy.Dalbero.Mapping;
using Melmedex.Artemis.Simulation.Contracts.Data.Core;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Materials;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Materials.Properties.Definition;

namespace Melmedex.Artemis.Proxy.Dalbero.Rules
{
    internal class HasRequiredMaterialProperties : IValidatorRule<SimulationRuleContext>
    {
        public RuleResult Run(SimulationRuleContext data)
        {
            var settingView = data.SimulationView.GetSetting<ElectromagneticSolverSettings>();
            var settings = settingView.Definition;

            // Materials whose conductivity exceeds the PEC threshold for these settings are
            // dropped here, so they need none of the three properties.
            var material = data.SimulationView.AuxiliaryDefinitions.Values
                .Select(v => v.BaseDefinition)
                .OfType<MaterialDefinition>()
                .Where(md => !MaterialUtils.ConductivityExceedsPecThreshold(md, settings ) );

            foreach (var md in material.ToList())
            {
                // Returns on the first failing material, so later materials are not examined.
                if (TryGetMissingOrDuplicateMaterialProperty(md, out Type? materialProperty))
                {
                    var singleton = new RuleResultScope.Setting(settings, null);
                    var nested = PathBuilder.StartPath(md, (m) => m.SolidProperties).Build();

                    return new Incompatible(nameof(HasRequiredMaterialProperties), singleton, new RuleResultScope.Entity(md, nested.Path));
                }
            }

            return RuleResult.Ok;
        }

        private static bool TryGetMissingOrDuplicateMaterialProperty(MaterialDefinition materialDef,
            [NotNullWhen(true)] out Type? materialProperty)
        {
            // Count != 1 catches both a missing property (0) and a duplicate (2 or more). The
            // checks run in this order, so a material lacking all three reports permittivity.
            if (materialDef.SolidProperties.OfType<MaterialElectricalPermittivity>().Count() != 1)
            {
                materialProperty = typeof(MaterialElectricalPermittivity);
                return true;
            }
            else if (materialDef.SolidProperties.OfType<MaterialElectricalPermeability>().Count() != 1)
            {
                materialProperty = typeof(MaterialElectricalPermeability);
                return true;
            }
            else if (materialDef.SolidProperties.OfType<MaterialElectricalConductivity>().Count() != 1)
            {
                materialProperty = typeof(MaterialElectricalConductivity);
                return true;
            }

            materialProperty = null;
            return false;
        }
    }
}
