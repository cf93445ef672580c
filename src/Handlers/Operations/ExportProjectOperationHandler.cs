namespace Melmedex.Artemis.Proxy.Dalbero.Handlers.Operations;

#region Using Directives

using System.Threading.Tasks;
using Melmedex.Artemis.Data.Contracts.State.Operations;
using Melmedex.Artemis.Data.Contracts.State.Operations.Outputs;
using Melmedex.Artemis.Module.Contracts.Attributes;
using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
using Melmedex.Artemis.Proxy.Dalbero.Export;
using Melmedex.Artemis.Proxy.Module.Contracts.Contexts;
using Melmedex.Artemis.Simulation.Contracts.Data.Simulation;
using Microsoft.Extensions.Logging;

#endregion

/// <summary>
/// Handler for exporting a Dalbero project.
/// </summary>
[Melmedex.Artemis.Module.Contracts.Attributes.OperationScope.RequirePhysics(typeof(ElectromagneticSimulationOptions))]
// ReSharper disable once ClassNeverInstantiated.Global
public class ExportProjectOperationHandler : Melmedex.Artemis.Proxy.Contracts.Handlers.Operations.PhysicsOperationHandlers.SaveSolverInputFiles
{
    /// <inheritdoc />
    public override Melmedex.Artemis.Proxy.Contracts.Handlers.Operations.ArtemisPhysicsOperations.SaveSolverInputFiles Execute(SaveSolveInputFileOperation operation, SolveContext solveContext)
        => new DalberoExportProjectOperation(operation, solveContext);

    /// <summary>
    /// Dalbero specific export of a project to HFSS.
    /// </summary>
    public class DalberoExportProjectOperation : Melmedex.Artemis.Proxy.Contracts.Handlers.Operations.ArtemisPhysicsOperations.SaveSolverInputFiles
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DalberoExportProjectOperation"/> class.
        /// </summary>
        /// <param name="operation">The base save solver inputs operation.</param>
        /// <param name="context">The context in which the operation should run.</param>
        public DalberoExportProjectOperation(SaveSolveInputFileOperation operation, SolveContext context)
            : base(operation, context)
        {
        }

        /// <inheritdoc />
        public override Task<SaveSolverInputFileOperationOutput> StartOperation(IOperationRuntime runtime)
        {
            // Logged before the export so a failing export can still be traced to its simulation.
            Context.Logger.LogInformation($"Dalbero export project started for simulation {Context.Simulation.SimulationId}");

            var exporter = new DalberoExportToHfss(Context.Simulation, Context.Geometry);
            // The export runs synchronously before the task is created, so an exception from it is
            // thrown by StartOperation itself rather than returned as a faulted task.
            exporter.ExportToHfss(Operation.Path);

            // The reported snapshot id is the simulation's own id; no separate snapshot is created
            // by this export.
            return Task.FromResult(new SaveSolverInputFileOperationOutput { SimulationSnapshotId = Context.Simulation.SimulationId });
        }
    }
}
