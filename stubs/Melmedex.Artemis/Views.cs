// Stand-in for the Melmedex Artemis platform: the views through which a plug-in reads a simulation, its mesh
// workspace and its mesh, and the plain in-memory simulation view that the host builds.
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Artemis.Common.Collections;
using Melmedex.Artemis.Contracts.Data.Settings;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Data.Contracts.Components;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics;
using Melmedex.Artemis.Simulation.Contracts.Data.Simulation;

namespace Melmedex.Artemis.Common.Collections
{
    public interface ILargeReadOnlyCollection<out T> : IEnumerable<T>
    {
    }
}

namespace Melmedex.Artemis.Mesh.Data.Contracts.Components
{
    public readonly record struct MeshElement(long Id);

    public readonly record struct MeshNode(long Id);
}

namespace Melmedex.Artemis.Data.Contracts.Views
{
    public interface IDtoObjectView<out T>
    {
        T BaseDefinition { get; }
    }

    public interface ISettingView<out T>
    {
        T Definition { get; }
    }

    public interface IStoreItem
    {
        Guid Id { get; }

        string ModuleId { get; }
    }

    public interface IPhysicsRegionView : IDtoObjectView<PhysicsRegionDto>
    {
        IReadOnlyDictionary<Guid, IDtoObjectView<PhysicsConditionDto>> PhysicsConditions { get; }
    }

    public interface ISimulationView
    {
        Guid SimulationId { get; }

        SimulationOptions Options { get; }

        IReadOnlyDictionary<Guid, IDtoObjectView<AuxiliaryDefinitionDto>> AuxiliaryDefinitions { get; }

        IReadOnlyDictionary<Guid, IPhysicsRegionView> PhysicsRegions { get; }

        ISettingView<T> GetSetting<T>() where T : ArtemisSettingDto;
    }

    public record DtoObjectView<T>(T BaseDefinition) : IDtoObjectView<T>;

    public record SettingView<T>(T Definition) : ISettingView<T>;

    public class PhysicsRegionView : IPhysicsRegionView
    {
        private readonly Dictionary<Guid, IDtoObjectView<PhysicsConditionDto>> _conditions;

        public PhysicsRegionView(PhysicsRegionDto region, IEnumerable<PhysicsConditionDto> conditions)
        {
            BaseDefinition = region;
            _conditions = conditions.ToDictionary(c => c.ObjectId, c => (IDtoObjectView<PhysicsConditionDto>)new DtoObjectView<PhysicsConditionDto>(c));
        }

        public PhysicsRegionDto BaseDefinition { get; }

        public IReadOnlyDictionary<Guid, IDtoObjectView<PhysicsConditionDto>> PhysicsConditions => _conditions;
    }

    /// <summary>The host's in-memory simulation: options, settings, definitions and physics regions.</summary>
    public class SimulationView : ISimulationView
    {
        private readonly Dictionary<Guid, IDtoObjectView<AuxiliaryDefinitionDto>> _definitions = new();
        private readonly Dictionary<Guid, IPhysicsRegionView> _regions = new();

        public SimulationView(SimulationOptions options) => Options = options;

        public Guid SimulationId { get; } = Guid.NewGuid();

        public SimulationOptions Options { get; }

        public List<ArtemisSettingDto> Settings { get; } = new();

        public IReadOnlyDictionary<Guid, IDtoObjectView<AuxiliaryDefinitionDto>> AuxiliaryDefinitions => _definitions;

        public IReadOnlyDictionary<Guid, IPhysicsRegionView> PhysicsRegions => _regions;

        public ISettingView<T> GetSetting<T>() where T : ArtemisSettingDto => new SettingView<T>(Settings.OfType<T>().Single());

        public void AddDefinition(AuxiliaryDefinitionDto definition) => _definitions[definition.ObjectId] = new DtoObjectView<AuxiliaryDefinitionDto>(definition);

        public void AddRegion(PhysicsRegionDto region, params PhysicsConditionDto[] conditions) => _regions[region.ObjectId] = new PhysicsRegionView(region, conditions);
    }
}

namespace Melmedex.Artemis.Mesh.Data.Contracts.Views
{
    using Melmedex.Artemis.Data.Contracts.Views;

    public interface IMeshView : IStoreItem
    {
        double GetEdgeLength(IEdgeView edge);

        ILargeReadOnlyCollection<MeshElement> GetElements(IBodyView body, ITopologyView? topology = null);

        double GetFaceArea(IFaceView face);

        ILargeReadOnlyCollection<MeshNode> GetNodes(IBodyView body, ITopologyView? topology = null);
    }

    public interface IMeshWorkspaceView
    {
        SolutionFidelity Fidelity { get; }

        IReadOnlyDictionary<Guid, IDtoObjectView<AuxiliaryDefinitionDto>> Definitions { get; }
    }

    public class MeshWorkspaceView : IMeshWorkspaceView
    {
        public MeshWorkspaceView(SolutionFidelity fidelity, params AuxiliaryDefinitionDto[] definitions)
        {
            Fidelity = fidelity;
            Definitions = definitions.ToDictionary(d => d.ObjectId, d => (IDtoObjectView<AuxiliaryDefinitionDto>)new DtoObjectView<AuxiliaryDefinitionDto>(d));
        }

        public SolutionFidelity Fidelity { get; }

        public IReadOnlyDictionary<Guid, IDtoObjectView<AuxiliaryDefinitionDto>> Definitions { get; }
    }
}
