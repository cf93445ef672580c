// Stand-in for the Melmedex Artemis platform: operations, their contexts and outputs, and the handler base classes
// that a plug-in derives from.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.Artemis.Contracts.Data.Settings;
using Melmedex.Artemis.Data.Contracts.State.Operations;
using Melmedex.Artemis.Data.Contracts.State.Operations.Outputs;
using Melmedex.Artemis.Data.Contracts.Views;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Data.Contracts.Views;
using Melmedex.Artemis.Module.Contracts;
using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
using Melmedex.Artemis.Module.Contracts.Persistence;
using Melmedex.Artemis.Rules.Contracts;
using Melmedex.Artemis.Rules.Contracts.RuleResults;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Numeric.Values;
using Melmedex.Artemis.Simulation.Contracts.Data.Operations;
using Melmedex.Artemis.Simulation.Contracts.Data.Queries.Data.Results;
using Melmedex.Artemis.Simulation.Contracts.Data.Simulation;
using Microsoft.Extensions.Logging;

namespace Melmedex.Artemis.Module.Contracts
{
    public abstract class OperationContext
    {
        public ILogger Logger { get; init; }

        public virtual Guid OperationId { get; } = Guid.NewGuid();
    }
}

namespace Melmedex.Artemis.Simulation.Contracts.Data.Operations
{
    public class SolveOperation
    {
    }

    public class MeshOperation
    {
    }
}

namespace Melmedex.Artemis.Data.Contracts.State.Operations
{
    public class SaveSolveInputFileOperation
    {
        public string Path { get; set; }
    }

    public class EvaluateResultsOperation
    {
    }
}

namespace Melmedex.Artemis.Contracts.Data.Operations.Actions
{
    public class AbortOperationAction
    {
        public Guid TransactionId { get; set; } = Guid.NewGuid();

        public Guid TargetOperationId { get; set; }
    }
}

namespace Melmedex.Artemis.Data.Contracts.State.Operations.Outputs
{
    public abstract class OperationOutput
    {
    }

    public class SolveOperationOutput : OperationOutput
    {
        public Guid SimulationSnapshotId { get; set; }
    }

    public class SaveSolverInputFileOperationOutput : OperationOutput
    {
        public Guid SimulationSnapshotId { get; set; }
    }

    public enum MeshGenerationStatus
    {
        Failed,
        Converged,
    }

    public class GenerateMeshOperationOutput : OperationOutput
    {
        public MeshGenerationStatus MeshStatus { get; set; }
    }

    public class EvaluateResultsOperationOutput : OperationOutput
    {
        public List<StandardResultDefinitionOutput> EvaluationOutputs { get; } = new();

        public class StandardResultDefinitionOutput
        {
            public Guid ResultId { get; set; }

            public ResultsSummaryData SummaryData { get; set; }
        }
    }

    public class OperationActionOutput
    {
        public Guid ActionId { get; set; }

        public Guid TargetOperationId { get; set; }
    }
}

namespace Melmedex.Artemis.Module.Contracts.Handlers.Errors
{
    /// <summary>Holds the platform's handler errors; the Dalbero proxy raises none of them.</summary>
    internal static class HandlerErrors
    {
    }
}

namespace Melmedex.Artemis.Module.Contracts.Handlers.Operations
{
    /// <summary>What a running operation tells the host.</summary>
    public interface IOperationRuntime
    {
        /// <summary>Reports the fraction of the operation that is done, from 0 to 1.</summary>
        void ReportProgress(double fraction);
    }

    /// <summary>The host's runtime: it keeps the progress that an operation reports.</summary>
    public class OperationRuntime : IOperationRuntime
    {
        private readonly List<double> _progress = new();

        public IReadOnlyList<double> Progress
        {
            get
            {
                lock (_progress)
                {
                    return _progress.ToList();
                }
            }
        }

        public void ReportProgress(double fraction)
        {
            lock (_progress)
            {
                _progress.Add(fraction);
            }
        }
    }

    public interface IOperation
    {
        Task<OperationOutput> Start(IOperationRuntime runtime);
    }

    public interface IOperationHandler<in TOperation>
    {
        IOperation Execute(TOperation operation, OperationContext context);
    }

    public interface ISupportOperationAction<in TAction>
    {
        Task<OperationActionOutput> ExecuteAction(TAction action);
    }

    public abstract class ArtemisOperation<TOperation, TContext, TOutput> : IOperation
        where TContext : OperationContext
        where TOutput : OperationOutput
    {
        protected ArtemisOperation(TOperation operation, TContext context)
        {
            Operation = operation;
            Context = context;
        }

        public TOperation Operation { get; }

        public TContext Context { get; }

        public Guid OperationId => Context.OperationId;

        public abstract Task<TOutput> StartOperation(IOperationRuntime runtime);

        async Task<OperationOutput> IOperation.Start(IOperationRuntime runtime) => await StartOperation(runtime);
    }

    /// <summary>A handler: it makes the operation that runs in a context. It keeps the validator rules for the host to run.</summary>
    public abstract class OperationHandler<TOperation, TContext, TExecution, TRuleContext> : IOperationHandler<TOperation>
        where TContext : OperationContext
        where TExecution : IOperation
    {
        protected OperationHandler(IEnumerable<IValidatorRule<TRuleContext>> rules) => Rules = rules ?? Enumerable.Empty<IValidatorRule<TRuleContext>>();

        public IEnumerable<IValidatorRule<TRuleContext>> Rules { get; }

        public IEnumerable<RuleResult> Validate(TRuleContext context) => Rules.Select(rule => rule.Run(context)).ToList();

        public abstract TExecution Execute(TOperation operation, TContext context);

        IOperation IOperationHandler<TOperation>.Execute(TOperation operation, OperationContext context) => Execute(operation, (TContext)context);
    }
}

namespace Melmedex.Artemis.Proxy.Module.Contracts.Contexts
{
    public class SolveContext : OperationContext
    {
        public ISimulationView Simulation { get; init; }

        public IGeometryView Geometry { get; init; }

        public IPersistedDirectoryRoot OutputDirectory { get; init; }

        public IMeshWorkspaceView MeshWorkspace { get; init; }

        public IMeshView Mesh { get; init; }

        public override Guid OperationId => OutputDirectory.Id;
    }
}

namespace Melmedex.Artemis.Mesh.Module.Contracts.Contexts
{
    public class GenerateMeshContext : OperationContext
    {
        public IPersistedDirectoryRoot OutputDirectory { get; init; }

        public override Guid OperationId => OutputDirectory.Id;
    }
}

namespace Melmedex.Artemis.Post.Module.Contracts.Contexts
{
    using Melmedex.Artemis.Data.Contracts.Objects.Results.Definitions;

    public interface IPostWorkspaceView
    {
        IReadOnlyDictionary<Guid, IDtoObjectView<ResultDefinitionDto>> Definitions { get; }
    }

    public class PostWorkspaceView : IPostWorkspaceView
    {
        public PostWorkspaceView(params ResultDefinitionDto[] definitions) =>
            Definitions = definitions.ToDictionary(d => d.ObjectId, d => (IDtoObjectView<ResultDefinitionDto>)new DtoObjectView<ResultDefinitionDto>(d));

        public IReadOnlyDictionary<Guid, IDtoObjectView<ResultDefinitionDto>> Definitions { get; }
    }

    public class EvaluateResultsContext : OperationContext
    {
        public ISimulationView Simulation { get; init; }

        public IPostWorkspaceView PostWorkspace { get; init; }

        /// <summary>The output folder of the solve whose results are evaluated.</summary>
        public IPersistedDirectoryRoot PhysicsDirectory { get; init; }
    }
}

namespace Melmedex.Artemis.Proxy.Contracts.Handlers.Operations
{
    using Melmedex.Artemis.Proxy.Module.Contracts.Contexts;

    public static class ArtemisPhysicsOperations
    {
        public abstract class Solve : ArtemisOperation<SolveOperation, SolveContext, SolveOperationOutput>
        {
            protected Solve(SolveOperation operation, SolveContext context) : base(operation, context)
            {
            }
        }

        public abstract class SaveSolverInputFiles : ArtemisOperation<SaveSolveInputFileOperation, SolveContext, SaveSolverInputFileOperationOutput>
        {
            protected SaveSolverInputFiles(SaveSolveInputFileOperation operation, SolveContext context) : base(operation, context)
            {
            }
        }
    }
}

namespace Melmedex.Artemis.Proxy.Contracts.Handlers.Operations.PhysicsOperationHandlers
{
    using Melmedex.Artemis.Proxy.Module.Contracts.Contexts;

    public abstract class Solve : OperationHandler<SolveOperation, SolveContext, ArtemisPhysicsOperations.Solve, SimulationRuleContext>
    {
        protected Solve(IEnumerable<IValidatorRule<SimulationRuleContext>> rules) : base(rules)
        {
        }
    }

    public abstract class SaveSolverInputFiles : OperationHandler<SaveSolveInputFileOperation, SolveContext, ArtemisPhysicsOperations.SaveSolverInputFiles, SimulationRuleContext>
    {
        protected SaveSolverInputFiles() : base(null)
        {
        }
    }
}

namespace Melmedex.Artemis.Mesh.Module.Contracts.Handlers.Operations
{
    using Melmedex.Artemis.Mesh.Module.Contracts.Contexts;

    public static class ArtemisMeshOperations
    {
        public abstract class Generate : ArtemisOperation<MeshOperation, GenerateMeshContext, GenerateMeshOperationOutput>
        {
            protected Generate(MeshOperation operation, GenerateMeshContext context) : base(operation, context)
            {
            }
        }
    }
}

namespace Melmedex.Artemis.Mesh.Module.Contracts.Handlers.Operations.MeshOperationHandlers
{
    using Melmedex.Artemis.Mesh.Module.Contracts.Contexts;

    public abstract class Generate : OperationHandler<MeshOperation, GenerateMeshContext, ArtemisMeshOperations.Generate, SimulationRuleContext>
    {
        protected Generate(IEnumerable<IValidatorRule<SimulationRuleContext>> rules) : base(rules)
        {
        }
    }
}

namespace Melmedex.Artemis.Post.Module.Contracts.Handlers.Operations
{
    using Melmedex.Artemis.Post.Module.Contracts.Contexts;

    public static class ArtemisPostOperations
    {
        public abstract class EvaluateResults : ArtemisOperation<EvaluateResultsOperation, EvaluateResultsContext, EvaluateResultsOperationOutput>
        {
            protected EvaluateResults(EvaluateResultsOperation operation, EvaluateResultsContext context) : base(operation, context)
            {
            }
        }
    }
}

namespace Melmedex.Artemis.Post.Module.Contracts.Handlers.Operations.PostOperationHandlers
{
    using Melmedex.Artemis.Post.Module.Contracts.Contexts;

    public abstract class EvaluateResults : OperationHandler<EvaluateResultsOperation, EvaluateResultsContext, ArtemisPostOperations.EvaluateResults, PostRuleContext>
    {
        protected EvaluateResults(IEnumerable<IValidatorRule<PostRuleContext>> rules) : base(rules)
        {
        }
    }
}

namespace Melmedex.Artemis.Proxy.Module.Contracts.Handlers.Initialization
{
    /// <summary>Gives the default settings of a new simulation.</summary>
    public interface ISettingInitializationHandler
    {
        IEnumerable<ArtemisSettingDto> GenerateDefaultSettings(SimulationOptions options);
    }

    /// <summary>Gives defaults for simulations whose options are of type <typeparamref name="T"/>, and none for others.</summary>
    public abstract class SettingInitializationHandler<T> : ISettingInitializationHandler where T : SimulationOptions
    {
        public abstract IEnumerable<ArtemisSettingDto> GenerateDefaultSettings(T options);

        IEnumerable<ArtemisSettingDto> ISettingInitializationHandler.GenerateDefaultSettings(SimulationOptions options) =>
            options is T typed ? GenerateDefaultSettings(typed) : Enumerable.Empty<ArtemisSettingDto>();
    }
}
