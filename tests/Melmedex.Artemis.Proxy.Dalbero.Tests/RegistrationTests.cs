/*
 * Checks what the Dalbero proxy provider registers in a ModuleHost and how the solve handler's
 * rules judge simulations. Configuration under "Emag" must reach DalberoOptions, each operation
 * interface must resolve to its Dalbero handler, and each instance manager must be a single object
 * under both its own and its shared interface. The rule tests go through
 * SolveOperationHandler.Validate and start from the small model, which passes. They then remove a
 * permittivity, drop the port or add ports, one at a time, so that exactly one rule fails with a
 * known scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Artemis.Data.Contracts.State.Operations;
using Melmedex.Artemis.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Data.Contracts.Views;
using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
using Melmedex.Artemis.Module.Contracts.Instances;
using Melmedex.Artemis.Module.Contracts.Stores;
using Melmedex.Artemis.Proxy.Dalbero.Handlers.Initialization;
using Melmedex.Artemis.Proxy.Dalbero.Handlers.Operations;
using Melmedex.Artemis.Proxy.Dalbero.Instance;
using Melmedex.Artemis.Proxy.Dalbero.Instance.Mesh;
using Melmedex.Artemis.Proxy.Dalbero.Post;
using Melmedex.Artemis.Proxy.Dalbero.Rules;
using Melmedex.Artemis.Proxy.Dalbero.Stores;
using Melmedex.Artemis.Proxy.Module.Contracts.Handlers.Initialization;
using Melmedex.Artemis.Rules.Contracts;
using Melmedex.Artemis.Rules.Contracts.RuleResults;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Units;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Materials.Properties.Definition;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions;
using Melmedex.Artemis.Simulation.Contracts.Data.Operations;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings.Electromagnetic;
using Melmedex.Artemis.Simulation.Contracts.Data.Simulation;
using Microsoft.Extensions.Options;
using Xunit;

namespace Melmedex.Artemis.Proxy.Dalbero.Tests
{
    public class RegistrationTests
    {
        [Fact]
        public void RegisterBindsTheEmagSectionAndRegistersEveryJob()
        {
            // The values are strings, as configuration holds them, and must arrive as two bools
            // and an int.
            using var test = new TestHost(new Dictionary<string, string>
            {
                ["Emag:InstancePerSolve"] = "true",
                ["Emag:ShowUi"] = "true",
                ["Emag:MinimumGridCoordinates"] = "7",
            });
            var host = test.Host;

            var options = host.Get<IOptions<DalberoOptions>>().Value;
            Assert.True(options.InstancePerSolve);
            Assert.True(options.ShowUi);
            Assert.Equal(7, options.MinimumGridCoordinates);

            Assert.IsType<SolveOperationHandler>(host.Get<IOperationHandler<SolveOperation>>());
            Assert.IsType<GenerateMeshOperationHandler>(host.Get<IOperationHandler<MeshOperation>>());
            Assert.IsType<ExportProjectOperationHandler>(host.Get<IOperationHandler<SaveSolveInputFileOperation>>());
            Assert.IsType<EvaluateResultsOperationFactory>(host.Get<IOperationHandler<EvaluateResultsOperation>>());
            Assert.IsType<StaticSettingsInitializationHandler>(host.Get<ISettingInitializationHandler>());
            // Checked by reference: the concrete and the shared manager interfaces must resolve to
            // the same object, so both see the same instances.
            Assert.Same(host.Get<IDalberoInstanceManager>(), host.Get<ISharedInstanceManager<IDalberoInstance>>());
            Assert.Same(host.Get<IDalberoMeshInstanceManager>(), host.Get<ISharedInstanceManager<IDalberoMeshInstance>>());
            Assert.IsType<DalberoMeshStore>(host.Get<IStore<IMeshView>>());
            // Rules are compared by type name after sorting, so the handler must hold exactly
            // these three, in any order.
            Assert.Equal(
                new[] { nameof(HasRequiredMaterialProperties), nameof(MissingPort), nameof(MustBeLessThan100Ports) },
                ((SolveOperationHandler)host.Get<IOperationHandler<SolveOperation>>()).Rules.Select(r => r.GetType().Name).OrderBy(n => n));
        }

        [Fact]
        public void StaticElectromagneticSimulationGetsDefaultSettings()
        {
            using var test = new TestHost();
            // Defaults for a static electromagnetic simulation; the solve tests see the same
            // values in the saved project.
            var settings = test.Host.Get<ISettingInitializationHandler>().GenerateDefaultSettings(new ElectromagneticSimulationOptions.Static()).ToList();

            Assert.IsType<AimGlobalFidelitySettingDto.SizeFunction.ProgramControlled>(settings.OfType<AimGlobalFidelitySettingDto>().Single().SizeFunctionMethod);
            Assert.Equal(MidsideNodeSettings.IncludeMidsideNodes, settings.OfType<GlobalModelingOptions>().Single().MidsideNodes);
            var solver = settings.OfType<ElectromagneticSolverSettings>().Single();
            // 500 MHz to 2 GHz.
            Assert.Equal((500e6, 2e9), (solver.StartFrequency.Value, solver.EndFrequency.Value));
            Assert.Equal((50, 12, 50), (solver.SParameterFrequencyPoints, solver.FarFieldFrequencyPoints, solver.NearFieldFrequencyPoints));
            // An extent of ±0.15 on the checked axes; the solve test sees this as an x span of
            // 0.3.
            Assert.Equal((-0.15, 0.15), (solver.Extent.MinX, solver.Extent.MaxZ));
            Assert.Equal((0.001, 1e-9, 1e-4), (solver.MinimumFeatureSize.Value, solver.MaximumSimulationTime, solver.ElectromagneticConvergenceTarget));
        }

        [Fact]
        public void RulesAcceptTheSmallModel()
        {
            using var test = new TestHost();
            var model = test.Model();

            // Each rule must return the shared RuleResult.Ok instance, compared by reference.
            Assert.All(Validate(test, model.Simulation), r => Assert.Same(RuleResult.Ok, r));
        }

        [Fact]
        public void MaterialWithoutPermittivityIsRejectedUnlessItIsAPerfectConductor()
        {
            using var test = new TestHost();
            var model = test.Model();
            // Taking permittivity from the conductor keeps the model valid; the solve test shows
            // this material saved as a perfect conductor.
            model.Conductor.SolidProperties.RemoveAll(p => p is MaterialElectricalPermittivity);
            Assert.All(Validate(test, model.Simulation), r => Assert.Same(RuleResult.Ok, r));

            model.Dielectric.SolidProperties.RemoveAll(p => p is MaterialElectricalPermittivity);
            // Only the dielectric's removal yields a result other than Ok, and there must be
            // exactly one, of type Incompatible.
            var rejected = Assert.IsType<Incompatible>(Validate(test, model.Simulation).Single(r => r != RuleResult.Ok));
            Assert.Equal(nameof(HasRequiredMaterialProperties), rejected.RuleName);
            var target = Assert.IsType<RuleResultScope.Entity>(rejected.Target);
            Assert.Same(model.Dielectric, target.Definition);
            // The scope points at the material definition and at the property list that lacks the
            // permittivity.
            Assert.Equal(nameof(model.Dielectric.SolidProperties), target.Path);
        }

        [Fact]
        public void SimulationWithoutPortIsRejected()
        {
            using var test = new TestHost();
            // No conditions at all, so the one region has no port.
            var simulation = WithConditions(test.Model());

            var rejected = Assert.IsType<Incompatible>(Validate(test, simulation).Single(r => r != RuleResult.Ok));
            Assert.Equal(nameof(MissingPort), rejected.RuleName);
            Assert.IsType<RuleResultScope.Missing<Port>>(rejected.Target);
        }

        [Fact]
        public void OneHundredPortsAreRejected()
        {
            using var test = new TestHost();
            var model = test.Model();
            // Bare Port objects; with 99 of them every rule still passes, so only the count
            // decides.
            Port[] Ports(int count) => Enumerable.Range(0, count).Select(_ => new Port()).ToArray();
            Assert.All(Validate(test, WithConditions(model, Ports(99))), r => Assert.Same(RuleResult.Ok, r));

            // 100 ports give exactly one failing result, from MustBeLessThan100Ports, and its
            // group scope holds all 100 ports.
            var rejected = Assert.IsType<Incompatible>(Validate(test, WithConditions(model, Ports(100))).Single(r => r != RuleResult.Ok));
            Assert.Equal(nameof(MustBeLessThan100Ports), rejected.RuleName);
            Assert.Equal(100, Assert.IsType<RuleResultScope.EntityGroup>(rejected.Target).Entities.Count);
        }

        /// <summary>
        /// Casts to the concrete handler because Validate and Rules are reached on
        /// SolveOperationHandler, not on the operation interface.
        /// </summary>
        private static IEnumerable<RuleResult> Validate(TestHost test, ISimulationView simulation) =>
            ((SolveOperationHandler)test.Host.Get<IOperationHandler<SolveOperation>>()).Validate(new SimulationRuleContext { SimulationView = simulation });

        /// <summary>
        /// Builds a simulation with the model's options and settings but only the dielectric
        /// definition, plus one region that carries just the given conditions in place of the
        /// model's own, so a test controls exactly how many ports exist.
        /// </summary>
        private static SimulationView WithConditions(DalberoHost.SmallModel model, params PhysicsConditionDto[] conditions)
        {
            var simulation = new SimulationView(model.Simulation.Options);
            simulation.Settings.AddRange(model.Simulation.Settings);
            simulation.AddDefinition(model.Dielectric);
            simulation.AddRegion(new PhysicsRegionDto(), conditions);
            return simulation;
        }
    }
}
