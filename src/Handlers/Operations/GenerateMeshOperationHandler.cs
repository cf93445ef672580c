namespace Melmedex.Artemis.Proxy.Dalbero.Handlers.Operations;

#region Using Directives

using System.Threading.Tasks;
using Melmedex.Artemis.Data.Contracts.State.Operations.Outputs;
using Melmedex.Artemis.Mesh.Module.Contracts.Contexts;
using Melmedex.Artemis.Mesh.Module.Contracts.Handlers.Operations;
using Melmedex.Artemis.Module.Contracts.Attributes;
using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
using Melmedex.Artemis.Proxy.Dalbero.Instance.Mesh;
using Melmedex.Artemis.Proxy.Dalbero.Providers;
using Melmedex.Artemis.Simulation.Contracts.Data.Operations;

#endregion

/// <summary>
/// Handler for generating a mesh using Dalbero.
/// </summary>
[Melmedex.Artemis.Module.Contracts.Attributes.OperationScope.RequireModule(DalberoProxyProvider.ModuleIdentifier)]
// ReSharper disable once ClassNeverInstantiated.Global
public class GenerateMeshOperationHandler : Melmedex.Artemis.Mesh.Module.Contracts.Handlers.Operations.MeshOperationHandlers.Generate
{
    /// <summary>
    /// Initializes a new instance of the <see cref="GenerateMeshOperationHandler"/> class.
    /// </summary>
    /// <param name="dalberoMeshInstanceManager">The manager of mesh instances for dalbero. This allows to create basically empty dalbero mesh instances.</param>
    public GenerateMeshOperationHandler(
        IDalberoMeshInstanceManager dalberoMeshInstanceManager)
        : base(null)
    {
        // The base receives null, so this handler relies only on the Dalbero mesh instance
        // manager.
        DalberoMeshInstanceManager = dalberoMeshInstanceManager;
    }

    /// <summary>
    /// Gets the manager of mesh instances for dalbero. This allows to create basically empty dalbero mesh instances.
    /// </summary>
    protected IDalberoMeshInstanceManager DalberoMeshInstanceManager { get; }

    /// <inheritdoc />
    public override Melmedex.Artemis.Mesh.Module.Contracts.Handlers.Operations.ArtemisMeshOperations.Generate Execute(MeshOperation operation, GenerateMeshContext context) =>
        new DalberoGenerateMeshOperation(operation, context, this);

    /// <summary>
    /// Generates a mesh using Dalbero.
    /// </summary>
    public class DalberoGenerateMeshOperation : Melmedex.Artemis.Mesh.Module.Contracts.Handlers.Operations.ArtemisMeshOperations.Generate
    {
        private readonly GenerateMeshOperationHandler _handler;

        /// <summary>
        /// Initializes a new instance of the <see cref="DalberoGenerateMeshOperation"/> class.
        /// </summary>
        /// <param name="operation">The mesh operation.</param>
        /// <param name="context">The context in which the operation should run.</param>
        /// <param name="handler">The mesh operation handler that is invoking this operation class.</param>
        public DalberoGenerateMeshOperation(
            MeshOperation operation,
            GenerateMeshContext context,
            GenerateMeshOperationHandler handler)
            : base(operation, context)
        {
            _handler = handler;
        }

        /// <inheritdoc />
        public override Task<GenerateMeshOperationOutput> StartOperation(IOperationRuntime runtime)
        {
            // Only an empty Dalbero mesh instance is created in the output directory; no mesh is
            // generated here.
            _handler.DalberoMeshInstanceManager.CreateEmptyInstance(Context.OutputDirectory);

            // Completes synchronously and always reports Converged, whatever the operation or
            // context holds.
            return Task.FromResult(new GenerateMeshOperationOutput() { MeshStatus = MeshGenerationStatus.Converged });
        }
    }
}
