// The platform's part, and no more: it loads the Dalbero proxy into a host and runs its jobs in the platform's
// order on a small model. Usage: DalberoHost <folder to work in>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DalberoHost;
using Melmedex.Artemis.Data.Contracts.State.Operations;
using Melmedex.Artemis.Data.Contracts.State.Operations.Outputs;
using Melmedex.Artemis.Hosting;
using Melmedex.Artemis.Mesh.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Module.Contracts.Contexts;
using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
using Melmedex.Artemis.Module.Contracts.Stores;
using Melmedex.Artemis.Post.Module.Contracts.Contexts;
using Melmedex.Artemis.Proxy.Contracts.Handlers.Operations.PhysicsOperationHandlers;
using Melmedex.Artemis.Proxy.Dalbero.Grpc;
using Melmedex.Artemis.Proxy.Dalbero.Providers;
using Melmedex.Artemis.Proxy.Module.Contracts.Handlers.Initialization;
using Melmedex.Artemis.Rules.Contracts;
using Melmedex.Artemis.Rules.Contracts.RuleResults;
using Melmedex.Artemis.Simulation.Contracts.Data.Objects.Results.Electromagnetics;
using Melmedex.Artemis.Simulation.Contracts.Data.Operations;
using Melmedex.Artemis.Simulation.Contracts.Data.Queries.Data.Results;
using Melmedex.Artemis.Simulation.Contracts.Data.Simulation;

// Runs one full pass of the Dalbero proxy inside a module host on the small model: it creates the
// host, takes its default static settings, checks the solve rules, then meshes, solves, evaluates
// results and exports, printing each step's outcome. The steps depend on each other in this order:
// the mesh folder's id is the key for reading the mesh from the store, that mesh goes into the
// solve context, and the solve's output folder is where evaluation reads from. The export uses a
// fresh context with no mesh.
if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: DalberoHost <folder to work in>");
    // Exit code 2 marks wrong usage; a finished run returns 0.
    return 2;
}

var work = Path.GetFullPath(args[0]);
// The server path is set only when the variable is unset or empty, so a caller's own value is
// kept; the default is a Dalbero.Server entry beside the program's base directory.
if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(FdtdServer.ServerPathVariable)))
{
    Environment.SetEnvironmentVariable(FdtdServer.ServerPathVariable, Path.Combine(AppContext.BaseDirectory, "Dalbero.Server"));
}

// With using var, the host is disposed when the program ends, after every step below has run.
using var host = new ModuleHost(work, new DalberoProxyProvider(), new Dictionary<string, string> { ["Emag:ShowUi"] = "false", ["Emag:MinimumGridCoordinates"] = "3" });

// The settings come from the same static options that SmallModel gives its simulation. ToList
// enumerates them once, so printing and building the model see the same objects.
var settings = host.Get<ISettingInitializationHandler>().GenerateDefaultSettings(new ElectromagneticSimulationOptions.Static()).ToList();
Console.WriteLine($"Default settings: {string.Join(", ", settings.Select(s => s.GetType().Name))}");
var model = new SmallModel(settings);

// The cast to the concrete Solve type gives access to Validate and Rules, and it throws if the
// host returns another handler type.
var solveHandler = (Solve)host.Get<IOperationHandler<SolveOperation>>();
var ruleResults = solveHandler.Validate(new SimulationRuleContext { SimulationView = model.Simulation });
// Zip pairs each rule with the result at the same position and stops at the shorter sequence. Any
// result other than Incompatible prints as ok.
foreach (var (rule, result) in solveHandler.Rules.Zip(ruleResults))
{
    Console.WriteLine($"Rule {rule.GetType().Name}: {(result is Incompatible ? "incompatible" : "ok")}");
}

// The new root folder's Id is the key used later to read the generated mesh back from the mesh
// store.
var meshDirectory = host.Files.CreateRoot();
var meshOutput = (GenerateMeshOperationOutput)await host.Execute(new MeshOperation(), new GenerateMeshContext { Logger = host.Logger, OutputDirectory = meshDirectory }).Start(new OperationRuntime());
Console.WriteLine($"Mesh: {meshOutput.MeshStatus}");
var mesh = host.Get<IStore<IMeshView>>().Get(meshDirectory.Id);

// The solve gets its own new output folder from SolveContext, together with the mesh just read.
var solve = model.SolveContext(host, mesh);
// The runtime is kept in a variable so that the progress values it collected can be printed after
// the solve.
var runtime = new OperationRuntime();
await host.Execute(new SolveOperation(), solve).Start(runtime);
// The folder persisted under the provider's key for this solve's operation id is looked up so its
// files can be listed.
host.Files.TryGetPersistedDirectory(solve.OperationId, DalberoProxyProvider.PersistenceKey, out var solved);
Console.WriteLine($"Solve: progress {string.Join(" ", runtime.Progress.Select(p => p.ToString("P0")))}; persisted {string.Join(", ", Directory.GetFiles(solved.Path))}");

// The same port is both active and passive, which asks for that port's own reflection.
var sParameter = new SParamResult { ActivePortId = model.Port.ObjectId, PassivePortId = model.Port.ObjectId };
var farfield = new Farfield2dPlot { Normal = NormalAxis.Z, Quantity = AttributeQuantity.Directivity, Polarization = AttributePolarization.Theta, Modifier = AttributeModifier.Linear };
// PhysicsDirectory points at the solve's output folder, so evaluation works on what the solve
// wrote.
var evaluation = (EvaluateResultsOperationOutput)await host.Execute(new EvaluateResultsOperation(), new EvaluateResultsContext
{
    Logger = host.Logger,
    Simulation = model.Simulation,
    PostWorkspace = new PostWorkspaceView(sParameter, farfield),
    PhysicsDirectory = solve.OutputDirectory,
}).Start(new OperationRuntime());
foreach (var output in evaluation.EvaluationOutputs)
{
    // A single chart yields its series with an empty label. A chart set yields only its first
    // entry, labelled with its key in Hz to four significant digits. Any other summary yields
    // nothing.
    var charts = output.SummaryData switch
    {
        ChartResultsSummaryData chart => chart.DataSeries.Select(s => ("", s)),
        ChartSetResultsSummaryData set => set.DataSeries.Take(1).Select(f => ($" at {f.Key.Value:G4} Hz", f.Data)),
        _ => Enumerable.Empty<(string, ChartResultsDataSeries)>(),
    };
    foreach (var (key, series) in charts)
    {
        // Only the first three points of each series are printed.
        Console.WriteLine($"Result {series.Variable}{key}: {string.Join(" ", series.DataPoints.Take(3).Select(p => $"({p.XValue:G4}, {p.YValue:G4})"))} ...");
    }
}

// The export goes under the work folder; its folder is created first, because nothing else creates
// it.
var aedt = Path.Combine(work, "export", "model.aedt");
Directory.CreateDirectory(Path.GetDirectoryName(aedt));
// This context has no mesh and gets another new output folder; only the model and the file path
// are shared with the solve.
await host.Execute(new SaveSolveInputFileOperation { Path = aedt }, model.SolveContext(host)).Start(new OperationRuntime());
Console.WriteLine($"Export: {aedt}, {Path.ChangeExtension(aedt, ".sat")}");
return 0;
