/*
 * Rejects a simulation that has no Port boundary condition in any physics region. It returns
 * Incompatible, scoped to the simulation options and a missing-Port marker, and Ok when at least
 * one port exists.
 */
using System;
using System.Linq;
using Melmedex.Artemis.Rules.Contracts;
using Melmedex.Artemis.Rules.Contracts.RuleResults;
using Melmedex.Artemis.Rules.Contracts.Util;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions;

namespace Melmedex.Artemis.Proxy.Dalbero.Rules
{
    internal class MissingPort : IValidatorRule<SimulationRuleContext>
    {
        public RuleResult Run(SimulationRuleContext data)
        {
            // Flattens the physics conditions of all regions and keeps only those whose base
            // definition is a Port.
            var portBoundaryConditions = data.SimulationView.PhysicsRegions.SelectMany(r => r.Value.PhysicsConditions.Values)
                .Select(v => v.BaseDefinition).OfType<Port>().ToList();
            var ruleInScope = new RuleResultScope.SimulationOption(data.SimulationView.Options);

            if (portBoundaryConditions.Count <= 0)
            {
                return new Incompatible(nameof(MissingPort), ruleInScope,
                    new RuleResultScope.Missing<Port>());
            }

            return RuleResult.Ok;
        }
    }
}
