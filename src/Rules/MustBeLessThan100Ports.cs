/*
 * Rejects a simulation that defines 100 or more Port boundary conditions across its physics
 * regions, naming every port in the result; otherwise it returns Ok.
 */
using Melmedex.Artemis.Rules.Contracts;
using Melmedex.Artemis.Rules.Contracts.RuleResults;
using Melmedex.Artemis.Rules.Contracts.Util;
using System.Linq;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions;

namespace Melmedex.Artemis.Proxy.Dalbero.Rules
{
    internal class MustBeLessThan100Ports : IValidatorRule<SimulationRuleContext>
    {
        public RuleResult Run(SimulationRuleContext data)
        {
            var portBoundaryConditions = data.SimulationView.PhysicsRegions.SelectMany(r => r.Value.PhysicsConditions.Values)
                .Select(v => v.BaseDefinition).OfType<Port>().ToList();
            var ruleInScope = new RuleResultScope.SimulationOption(data.SimulationView.Options);

            // The limit is exclusive: 99 ports pass and 100 fail. The Incompatible result groups
            // one entity scope for each port found.
            if (portBoundaryConditions.Count >= 100)
            {
                return new Incompatible(nameof(MustBeLessThan100Ports), ruleInScope, 
                    new RuleResultScope.EntityGroup(portBoundaryConditions.Select(p => new RuleResultScope.Entity(p))) );
            }

            return RuleResult.Ok;
        }
    }
}
