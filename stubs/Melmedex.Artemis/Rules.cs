// Stand-in for the Melmedex Artemis platform: validator rules, their results and their registration.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Melmedex.Artemis.Contracts.Data.Settings;
using Melmedex.Artemis.Data.Contracts.Views;
using Melmedex.Artemis.Rules.Contracts.RuleResults;
using Melmedex.Artemis.Simulation.Contracts.Data.Core;
using Melmedex.Artemis.Simulation.Contracts.Data.Simulation;
using Microsoft.Extensions.DependencyInjection;

namespace Melmedex.Artemis.Rules.Contracts
{
    public interface IValidatorRule<in TContext>
    {
        RuleResult Run(TContext data);
    }

    public class SimulationRuleContext
    {
        public ISimulationView SimulationView { get; init; }
    }

    public class PostRuleContext
    {
    }

    public static class RuleRegistryUtils
    {
        /// <summary>Registers every simulation rule that the assembly defines.</summary>
        public static void AddSimulationRulesAsServices(IServiceCollection services, Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && typeof(IValidatorRule<SimulationRuleContext>).IsAssignableFrom(t)))
            {
                services.AddTransient(typeof(IValidatorRule<SimulationRuleContext>), type);
            }
        }
    }
}

namespace Melmedex.Artemis.Rules.Contracts.RuleResults
{
    public class RuleResult
    {
        public static RuleResult Ok { get; } = new();
    }

    /// <summary>The simulation cannot be solved as it is: the rule, what it concerns and what it points at.</summary>
    public class Incompatible : RuleResult
    {
        public Incompatible(string ruleName, RuleResultScope scope, RuleResultScope target)
        {
            RuleName = ruleName;
            Scope = scope;
            Target = target;
        }

        public string RuleName { get; }

        public RuleResultScope Scope { get; }

        public RuleResultScope Target { get; }
    }

    public abstract class RuleResultScope
    {
        public class Setting : RuleResultScope
        {
            public Setting(ArtemisSettingDto setting, string path) => (Definition, Path) = (setting, path);

            public ArtemisSettingDto Definition { get; }

            public string Path { get; }
        }

        public class Entity : RuleResultScope
        {
            public Entity(ArtemisDto entity, string path = null) => (Definition, Path) = (entity, path);

            public ArtemisDto Definition { get; }

            public string Path { get; }
        }

        public class EntityGroup : RuleResultScope
        {
            public EntityGroup(IEnumerable<Entity> entities) => Entities = entities.ToList();

            public IReadOnlyList<Entity> Entities { get; }
        }

        public class SimulationOption : RuleResultScope
        {
            public SimulationOption(SimulationOptions options) => Options = options;

            public SimulationOptions Options { get; }
        }

        public class Missing<T> : RuleResultScope
        {
        }
    }
}

namespace Melmedex.Artemis.Rules.Contracts.Util
{
    /// <summary>Builds the path of a member inside a simulation object, for a rule result to point at.</summary>
    public static class PathBuilder
    {
        public static Builder StartPath<T, TMember>(T root, System.Linq.Expressions.Expression<Func<T, TMember>> member) =>
            new(((System.Linq.Expressions.MemberExpression)member.Body).Member.Name);

        public record Builder(string Path)
        {
            public Builder Build() => this;
        }
    }
}
