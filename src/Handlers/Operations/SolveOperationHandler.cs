/*
 * Turns an electromagnetic solve request into a run of the Dalbero FDTD engine. Execute only wraps
 * the context, options and instance manager in a DalberoSolveOperation, whose StartOperation works
 * in a fixed order. It creates an instance, then clears old geometry, ports and materials from its
 * project. It then writes solver settings, materials, geometry, grid constraints, ports and the
 * far- and near-field analyses. Finally it saves, runs the engine jobs, and runs and saves the
 * far-field analysis. The abort action finds the instance through the same instance manager by
 * operation id, cancels its engine operations, and kills it when cancelling fails or takes over 35
 * seconds.
 */
using Melmedex.Api.Fdtd.V0;
using Melmedex.Artemis.Contracts.Data.Locations;
using Melmedex.Artemis.Data.Contracts.State.Operations;
using Melmedex.Artemis.Data.Contracts.State.Operations.Outputs;
using Melmedex.Artemis.Data.Contracts.Views;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Module.Contracts.Attributes;
using Melmedex.Artemis.Module.Contracts.Handlers.Errors;
using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
using Melmedex.Artemis.Proxy.Contracts.Handlers.Operations.PhysicsOperationHandlers;
using Melmedex.Artemis.Proxy.Dalbero.Grpc;
using Melmedex.Artemis.Proxy.Dalbero.Instance;
using Melmedex.Artemis.Proxy.Dalbero.Mapping;
using Melmedex.Artemis.Proxy.Dalbero.Mapping.Primitive;
using Melmedex.Artemis.Proxy.Dalbero.Mapping.Ports;
using Melmedex.Artemis.Proxy.Dalbero.Util;
using Melmedex.Artemis.Proxy.Dalbero.Views;
using Melmedex.Artemis.Rules.Contracts;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Locations;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Units;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.AuxiliaryDefinitions.Mesh;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Materials;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Physics.Electromagnetic.BoundaryConditions;
using Melmedex.Artemis.Simulation.Contracts.Data.Operations;
using Melmedex.Artemis.Simulation.Contracts.Data.Settings.Electromagnetic;
using Melmedex.Artemis.Simulation.Contracts.Data.Simulation;
using Melmedex.Artemis.Simulation.Contracts.Data.Util;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Google.LongRunning;
using Melmedex.Artemis.Mesh.Data.Contracts.Views;
using SolutionFidelity = Melmedex.Artemis.Simulation.Contracts.Data.Enums.SolutionFidelity;
using Melmedex.Artemis.Module.Contracts;
using Melmedex.Artemis.Proxy.Dalbero.Handlers.Operations;
using Melmedex.Artemis.Proxy.Contracts.Handlers.Operations;
using Google.Protobuf.Collections;
using OperationScope = Melmedex.Artemis.Module.Contracts.Attributes.OperationScope;

namespace Melmedex.Artemis.Proxy.Dalbero.Handlers.Operations
{
    /// <summary>
    /// Provides the logic that performs the solve operation.
    /// </summary>
    [OperationScope.RequirePhysics(typeof(ElectromagneticSimulationOptions))]
    public class SolveOperationHandler : Solve
    {
        #region Member Variables

        /// <summary>
        /// Shared with each DalberoSolveOperation created by Execute, so solves and aborts see the
        /// same set of instances.
        /// </summary>
        private readonly IDalberoInstanceManager _dalberoInstanceManager;
        private readonly DalberoOptions _options;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="SolveOperationHandler"/> class.
        /// </summary>
        /// <param name="instanceManager">The instance manager.</param>
        /// <param name="options">The Dalbero options.</param>
        /// <param name="rules">The simulation validator rules.</param>
        public SolveOperationHandler(
            IDalberoInstanceManager instanceManager,
            IOptions<DalberoOptions> options,
            IEnumerable<IValidatorRule<SimulationRuleContext>> rules)
            : base(rules)
        {
            _dalberoInstanceManager = instanceManager;
            // Options are read once here; later option changes do not reach operations created
            // afterwards.
            _options = options.Value;
        }

        /// <inheritdoc />
        public override ArtemisPhysicsOperations.Solve Execute(SolveOperation operation, Module.Contracts.Contexts.SolveContext context)
        {
            // No work happens here; the returned operation does everything when StartOperation is
            // called with a runtime.
            return new DalberoSolveOperation(context, operation, _dalberoInstanceManager, _options);
        }

        /// <summary>
        /// Runs one solve and, through ISupportOperationAction, accepts an abort aimed at a solve
        /// by its operation id.
        /// </summary>
        public class DalberoSolveOperation : ArtemisPhysicsOperations.Solve, ISupportOperationAction<Melmedex.Artemis.Contracts.Data.Operations.Actions.AbortOperationAction>
        {

            private readonly IDalberoInstanceManager _manager;
            private readonly DalberoOptions _options;

            public DalberoSolveOperation(
                Module.Contracts.Contexts.SolveContext context,
                SolveOperation operation,
                IDalberoInstanceManager instanceManager,
                DalberoOptions options)
                : base(operation, context)
            {
                _manager = instanceManager;
                _options = options;
            }

            /// <summary>
            /// Steps must stay in this order: stale objects are deleted before new ones are
            /// written, materials must exist before geometry refers to them, and the analyses must
            /// exist before the project is saved and switched.
            /// </summary>
            public override async Task<SolveOperationOutput> StartOperation(IOperationRuntime runtime)
            {
                Context.Logger.LogInformation($"Dalbero solve started for simulation {Context.Simulation.SimulationId} (Op {Context.OperationId})");

                var simulationView = Context.Simulation.GetSetting<ElectromagneticSolverSettings>();
                var settings = simulationView.Definition;

                // The instance's project, client and engine client are used by every later step;
                // its files go under the operation's output directory.
                var instance = await _manager.CreateInstanceAsync(Context.OutputDirectory, settings.NumberOfLogicalCores);

                var bodiesInSimulation = GetBodiesInSimulation();
                // The tessellation view for the union of all physics-region locations is what the
                // geometry writer later sends; without it nothing can be meshed, so the solve
                // stops here.
                if (!Context.Geometry.TryGetLocationView(bodiesInSimulation, out var tessellation))
                {
                    throw new InvalidOperationException($"Could not get tessellation data from location, {bodiesInSimulation}");
                }

                // Delete all existing geometry from the Dalbero file.
                var listRequest = new ListGeometryPrimitivesRequest
                {
                    PageSize = 999,
                    Parent = instance.Project.Name + "/geometry",
                };

                // Only the first page of up to 999 primitives is listed, and each listed name
                // becomes one delete request on a single client stream.
                var allPrimitives = instance.Client.ListGeometryPrimitives(listRequest).Primitives.ToList();
                using (var stream = instance.Client.DeleteGeometryPrimitives())
                {
                    var requests = allPrimitives.Select(p => new DeleteGeometryPrimitiveRequest { Name = p.Name });

                    foreach (var r in requests)
                    {
                        await stream.RequestStream.WriteAsync(r);
                    }

                    // CompleteAsync tells the server no more deletes follow, and awaiting the call
                    // waits for its response, so new geometry is not written before the old is
                    // gone.
                    await stream.RequestStream.CompleteAsync();
                    await stream;
                }

                // Delete existing simulation objects (materials and ports) from the Dalbero file.
                DeleteSimulationObjects(instance);

                // Transfer conditions.
                var allConditions = Context.Simulation.PhysicsRegions.Values
                    .SelectMany(v => v.PhysicsConditions.Values)
                    .Select(e => e.BaseDefinition);

                // Transfer solver settings.
                var bandwidth = SolverSettingsMapper.MapBandwidth(settings);
                // The same extent is used for the solver enclosure and for the far-field
                // preconfiguration below.
                var extent = SolverSettingsMapper.MapExtent(settings);
                
                var req = new GetFdtdSolverRequest { Name = instance.Project.Name + "/simulation" };
                // The existing solver is fetched and edited in place, so fields not set here keep
                // their stored values when it is sent back.
                var solver = await instance.Client.GetFdtdSolverAsync(req);
                solver.NumberFrequencyPoints = settings.SParameterFrequencyPoints;
                solver.Bandwidth = bandwidth;
                solver.Enclosure = new FdtdSolver.Types.Enclosure
                {
                    Extent = extent,
                    Dimension = FdtdSolver.Types.Enclosure.Types.Dimension.ThreeDimensional,
                };

                // With no mesh workspace the fidelity falls back to Coarse, which is then mapped
                // to the Dalbero level through ToDalbero.
                var fidelity = Context.MeshWorkspace?.Fidelity ?? SolutionFidelity.Coarse;
                solver.Simplified = new FdtdSolver.Types.FidelityPreset
                {
                    Level = fidelity.ToDalbero(),
                    MinimumFeatureSize = settings.MinimumFeatureSize.AssumeCorrectUnits(),
                    SimulationTime = settings.MaximumSimulationTime,
                    AutoShutoffMin = settings.ElectromagneticConvergenceTarget,
                };

                // The updated solver object is also passed to each material creation and its
                // fidelity preset to the progress reporter, so it must be sent before those uses.
                await instance.Client.UpdateFdtdSolverAsync(solver);


                #region Mesh Control

                // Only auxiliary definitions that are MaterialDefinition instances are
                // transferred; other definition types are skipped.
                var materials = Context.Simulation.AuxiliaryDefinitions.Values
                    .Select(v => v.BaseDefinition)
                    .OfType<MaterialDefinition>()
                    .ToList();

                // Create new client side material definitions.
                var assignments = allConditions.OfType<MaterialAssignment>();
                // Keyed by the material's ObjectId so that material assignments can be resolved by
                // their MaterialId when geometry is written.
                var dalberoMaterials = new Dictionary<Guid, Material>();
                var materialWriter = new MaterialWriter();
                foreach (var m in materials)
                {
                    dalberoMaterials[m.ObjectId] = await materialWriter.CreateMaterialAsync(instance, solver, m, settings, Context.Logger);
                }

                var writer = new GeometryPrimitiveWriter(tessellation,
                    new MaterialTrackingUtils(Context.Geometry, assignments, ma =>
                    {
                        // Runs while the writer sends, after the dictionary is filled; an
                        // assignment whose MaterialId has no created material makes this indexer
                        // throw.
                        return dalberoMaterials[ma.MaterialId];
                    }), Context.Logger);

                // The dictionary returned from send contains the reference to the body
                // created inside the Dalbero file.
                var _ = (await writer.Send(instance.Client, instance.Project)).ToDictionary(k => k.View.Reference.Id, k => k.Primitive);

                // Transfer refinement control
                var allRefinement = Context.MeshWorkspace?.Definitions.Values
                        .Select(d => d.BaseDefinition)
                        .OfType<FidelityRefinement>()
                        .ToList() ?? new List<FidelityRefinement>();

                // An empty list, as when there is no mesh workspace, adds no grid constraints.
                foreach (var r in allRefinement)
                {
                    // The detail is converted to a length in SI units and the same value caps the
                    // cell size on all three axes, so refined cells are bounded equally in x, y
                    // and z.
                    var meshGrating = r.Detail.ConvertToUnit(new SIUnit { Type = SIUnitType.Length }).Value;
                    var constraintRequest = new CreateYeeGridConstraintRequest
                    {
                        Parent = instance.Project.Name + "/simulation/grid/constraints",
                        MaximumDx = meshGrating,
                        MaximumDy = meshGrating,
                        MaximumDz = meshGrating
                    };

                    // One refinement may map to several extents; each gets its own constraint with
                    // the same cell limits.
                    var extents = FidelityRefinementMapper.MapExtents(Context.Geometry, r);
                    foreach (var e in extents)
                    {
                        // Each extent opens its own client stream carrying exactly one request;
                        // for example, three extents make three streams of one constraint each.
                        using (var stream = instance.Client.CreateYeeGridConstraints())
                        {
                            // The request object is reused, so only the extent changes between
                            // writes.
                            constraintRequest.Extent = e;

                            await stream.RequestStream.WriteAsync(constraintRequest);
                            await stream.RequestStream.CompleteAsync();
                            // Awaiting the response before the next extent keeps constraint
                            // creation one at a time.
                            await stream;
                        }
                    }
                }

                #endregion

                #region Ports

                Context.Logger.LogDebug("Transferring circuit ports.");

                // Ports are materialised once so each gets exactly one writer.
                var ports = allConditions
                    .OfType<Port>()
                    .ToList();

                var portWriters = ports.Select(p => new PortWriter(Context, p, Context.Logger));
                // Select is lazy; the Send calls start when Task.WhenAll enumerates this sequence,
                // so all ports are written concurrently.
                var portRequests = portWriters.Select(w => w.Send(instance.Project, instance.Client, instance.EntityMap));

                await Task.WhenAll(portRequests);

                #endregion

                #region Configure Analysis Requests

                // Both analyses are created under the project's analysis collection and their
                // results are kept for the project switch and the final save.
                var farAnalysisRequest = new CreateFdtdAnalysisRequest { Parent = instance.Project.Name + "/analysis" };
                
                // The solver bandwidth is copied field by field because the far-field analysis
                // uses its own bandwidth message type.
                var farBw = new FdtdAnalysisFarfieldPreconfigure.Types.Bandwidth 
                { 
                    StartFrequency = bandwidth.StartFrequency, 
                    EndFrequency = bandwidth.EndFrequency 
                };
                var farField = new FdtdAnalysisFarfieldPreconfigure
                {
                    Bandwidth = farBw,
                    Extent = extent,
                    NumberFrequencyPoints = settings.FarFieldFrequencyPoints,
                };

                farAnalysisRequest.Farfield = farField;
                var farFdtdAnalysis = await instance.Client.CreateFdtdAnalysisAsync(farAnalysisRequest);

                var nearAnalysisRequest = new CreateFdtdAnalysisRequest { Parent = instance.Project.Name + "/analysis" };

                // The near-field analysis likewise needs its own bandwidth type, filled from the
                // same solver bandwidth.
                var nearBw = new FdtdAnalysisNearfieldPreconfigure.Types.Bandwidth
                { 
                    StartFrequency = bandwidth.StartFrequency, 
                    EndFrequency = bandwidth.EndFrequency, 
                };
                // 250 × 1024 gives 256,000 kilobytes for near-field data; unlike the far field, no
                // extent is set here.
                var nf = new FdtdAnalysisNearfieldPreconfigure 
                { 
                    Bandwidth = nearBw,
                    MaximumDataKilobytes = 250 * 1024, // 250 MB limit
                    NumberFrequencyPoints = settings.NearFieldFrequencyPoints,
                };

                nearAnalysisRequest.Nearfield = nf;
                var nearFdtdAnalysis = await instance.Client.CreateFdtdAnalysisAsync(nearAnalysisRequest);

                #endregion

                // Each returned location is one input file for an engine job.
                var fileLocations = await instance.SaveForAnalysisAsync();

                Context.Logger.LogDebug("Starting engine solve job");

                var queue = new Queue<Operation>();
                var uris = new EngineTaskUriList();
                // For every saved file one engine job is queued and its URI recorded, so the
                // import list matches the jobs in order and count.
                foreach (var u in fileLocations)
                {
                    queue.Enqueue(instance.EngineClient.CreateEngineJob(new EngineJobOptions { InputUri = u.ToString() }));
                    uris.ImportUriList.Add(u.ToString());
                }

                // Waits on the queued long-running operations, reporting progress against the
                // solver's fidelity preset through the runtime.
                await instance.EngineOperations.WaitForOperation(queue, runtime: runtime, progress: new DalberoProgress(runtime, solver.Simplified));
                
                // Store the state so the instance can be kept alive for the simulation object lifetime
                if (Context.Mesh is DalberoMeshView meshView)
                {
                    meshView.Instance.LinkDalberoInstance(OperationId);
                }
                
                // Switch the project to the analysis props
                await instance.SwitchToAnalysisProjectAsync(farFdtdAnalysis, nearFdtdAnalysis, uris);

                Context.Logger.LogInformation("Dalbero running fdtd analysis.");
                // A blocking call that runs the far-field analysis, projected with the configured
                // minimum grid coordinates.
                var fdtdResponse = instance.Client.RunFdtdAnalysis(new RunFdtdAnalysisRequest
                {
                    Name = instance.ProjectFarfieldAnalysisName,
                    Projection = new FdtdAnalysisFarfieldProjection
                    {
                        MinimumGridCoordinates = _options.MinimumGridCoordinates,
                    },
                });

                Context.Logger.LogInformation("Dalbero fdtd analysis complete.");

                // Saves after the analysis using the same two analyses and URIs as the switch.
                await instance.SaveAfterAnalysisAsync(farFdtdAnalysis, nearFdtdAnalysis, uris);

                Context.Logger.LogInformation($"Dalbero solve ended for simulation {Context.Simulation.SimulationId}.");

                // The simulation id is returned as the snapshot id; no results are carried in the
                // output.
                return new SolveOperationOutput
                {
                    SimulationSnapshotId = Context.Simulation.SimulationId,
                };
            }

            /// <summary>
            /// Runs independently of StartOperation, locating the solve's instance by the target
            /// operation id rather than using state on this object.
            /// </summary>
            public Task<OperationActionOutput> ExecuteAction(Melmedex.Artemis.Contracts.Data.Operations.Actions.AbortOperationAction action)
            {
                Context.Logger.LogInformation("Executing dalbero abort.");

                var instanceReference = _manager.BorrowInstanceOrDefault(action.TargetOperationId);
                var instance = instanceReference.Instance;

                var request = new ListOperationsRequest
                {
                    Name = "jobs/*/operations",
                    PageSize = 50,
                };

                // One page of up to 50 engine operations matching every job is listed, and each is
                // cancelled.
                var operations = instance.EngineOperations.ListOperations(request);

                var operationTasks = new List<Task>();
                foreach (var o in operations.Operations)
                {
                    // All cancel calls are started before any is awaited, so they run in parallel.
                    operationTasks.Add(instance.EngineOperations.CancelOperationAsync(new CancelOperationRequest { Name = o.Name }).ResponseAsync);
                }

                Context.Logger.LogInformation("Cancelling dalbero operations.");

                var cancelled = Task.WhenAll(operationTasks);
                // WaitAny returns 0 when the cancels finish first; for example, all succeeding
                // within 10 seconds avoids the kill, while a delay win at 35 seconds, or any
                // faulted or cancelled request, leads to killing the processes.
                if (Task.WaitAny(cancelled, Task.Delay(TimeSpan.FromSeconds(35))) != 0 || !cancelled.IsCompletedSuccessfully)
                {
                    Context.Logger.LogInformation("Dalbero operations did not cancel in time. Killing process(s).");
                    // Killing is the fallback that stops the engine when cancellation does not
                    // complete.
                    instance.Kill();
                }
                    
                // The wait above is synchronous, so a completed task is returned carrying the
                // action and target ids.
                return Task.FromResult(new OperationActionOutput
                {
                    ActionId = action.TransactionId,
                    TargetOperationId = action.TargetOperationId,
                });
            }

            /// <summary>
            /// Called before new materials and ports are written, so objects left in a reused
            /// project do not clash with the new ones.
            /// </summary>
            private static void DeleteSimulationObjects(IDalberoInstance instance)
            {
                // Delete all existing ports
                var portsRequest = new ListFdtdPortsRequest { PageSize = 999, Parent = instance.Project.Name + "/simulation/ports" };
                var ports = instance.Client.ListFdtdPorts(portsRequest).Ports;
                // Ports are deleted one at a time with blocking calls, limited to the first page
                // of 999.
                for (var i = 0; i < ports.Count; i++)
                {
                    var p = ports[i];
                    var req = new DeleteFdtdPortRequest { Name = p.Name };
                    instance.Client.DeleteFdtdPort(req);
                }

                // Clear any missed materials.
                // When there's a material with attribute "no" in a simulation region file it won't be apart of the mesh binary.
                // This means it won't have the reference to the object's material in dalbero, but it stays in the submitted project.
                // If the option is changed to "yes" and solved, you get two exact same named materials in the file, which doesn't pass.
                var matrRequest = new ListMaterialsRequest { PageSize = 999, Parent = instance.Project.Name + "/materials" };
                var materials = instance.Client.ListMaterials(matrRequest).Materials;
                for (var i = 0; i < materials.Count; i++)
                {
                    var m = materials[i];
                    // The "grpc__" text is removed from the listed name before it is used as the
                    // delete request's name.
                    var req = new DeleteMaterialRequest { Name = m.Name.Replace("grpc__", "") };
                    instance.Client.DeleteMaterial(req);
                }
            }

            /// <summary>
            /// Find all of the physics regions and create a location set containing all of the bodies in the simulation.
            /// </summary>
            /// <returns><see cref="LocationSet"/></returns>
            private Location GetBodiesInSimulation()
            {
                // Every physics region contributes its location, so the set covers all bodies any
                // region includes.
                var allLocations = Context.Simulation.PhysicsRegions.Values
                    .Select(e => e.BaseDefinition.Location);

                // The set wraps the collected locations and is handed to TryGetLocationView in
                // StartOperation.
                return new LocationSet { Locations = allLocations.ToList() };
            }
        }
    }
}
