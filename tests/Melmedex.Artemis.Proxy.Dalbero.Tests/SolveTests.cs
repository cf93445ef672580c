/*
 * Runs the mesh and solve operations end to end through a TestHost and inspects what they persist.
 * Each test builds the small model and a solve context and awaits the operation. The saved project
 * is then read back from the operation's persisted folder via project_artemis.ini, whose "save"
 * key names the project file. The mesh test shows a mesh staying a placeholder with no instance
 * until a solve links it to that solve's instance. The abort test shows an abort during a running
 * solve cancelling the engine jobs and failing the solve.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dalbero.Server;
using Google.LongRunning;
using Melmedex.Api.Fdtd.V0;
using Melmedex.Artemis.Common.Util;
using Melmedex.Artemis.Contracts.Data.Operations.Actions;
using Melmedex.Artemis.Data.Contracts.State.Operations.Outputs;
using Melmedex.Artemis.Mesh.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Module.Contracts.Contexts;
using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
using Melmedex.Artemis.Module.Contracts.Stores;
using Melmedex.Artemis.Proxy.Dalbero.Instance;
using Melmedex.Artemis.Proxy.Dalbero.Views;
using Melmedex.Artemis.Simulation.Contracts.Data.Operations;
using Xunit;

namespace Melmedex.Artemis.Proxy.Dalbero.Tests
{
    public class SolveTests
    {
        [Fact]
        public async Task MeshIsAnEmptyInstanceThatTheSolveLinks()
        {
            using var test = new TestHost();
            var meshDirectory = test.Host.Files.CreateRoot();

            // The mesh writes into a folder created in the host's file store, and that folder's id
            // then names the mesh in the mesh store.
            var output = await TestHost.Run<GenerateMeshOperationOutput>(
                test.Host.Execute(new MeshOperation(), new GenerateMeshContext { Logger = test.Host.Logger, OutputDirectory = meshDirectory }));

            Assert.Equal(MeshGenerationStatus.Converged, output.MeshStatus);
            using var mesh = Assert.IsAssignableFrom<IDalberoMeshView>(test.Host.Get<IStore<IMeshView>>().Get(meshDirectory.Id));
            // Before any solve the mesh points at no instance: Guid.Empty.
            Assert.Equal((meshDirectory.Id, "Dalbero", Guid.Empty), (mesh.Id, mesh.ModuleId, mesh.Instance.DalberoInstanceId));
            var meshFolder = test.PersistedFolder(meshDirectory.Id);
            // Meshing leaves its persisted folder empty.
            Assert.Empty(Directory.GetFiles(meshFolder));

            var context = test.SolveContext(test.Model(), mesh);
            await test.Solve(context);

            // Solving with this mesh links it to the solve operation's id, both in memory and in
            // mesh.ini, where the id is written in "N" format: 32 hex digits with no hyphens.
            Assert.Equal(context.OperationId, mesh.Instance.DalberoInstanceId);
            Assert.Equal(context.OperationId.ToString("N"), IniUtil.ReadFile(Path.Combine(meshFolder, "mesh.ini"))["instance"]);
        }

        [Fact]
        public async Task SolveSendsTheModelToDalberoAndPersistsIt()
        {
            using var test = new TestHost();
            var model = test.Model();
            var context = test.SolveContext(model);

            var output = await test.Solve(context);

            Assert.Equal(model.Simulation.SimulationId, output.SimulationSnapshotId);
            var folder = test.PersistedFolder(context.OperationId);
            var saved = IniUtil.ReadFile(Path.Combine(folder, "project_artemis.ini"));
            var project = ProjectFile.Parser.ParseFrom(File.ReadAllBytes(Path.Combine(folder, saved["save"])));

            var solver = project.Solver;
            // From the default settings: 500 MHz to 2 GHz with 50 S-parameter points.
            Assert.Equal((500e6, 2e9, 50), (solver.Bandwidth.StartFrequency, solver.Bandwidth.EndFrequency, solver.NumberFrequencyPoints));
            // The x span of 0.3 is the ±0.15 extent from the default settings.
            Assert.Equal((0.3, FdtdSolver.Types.Enclosure.Types.Dimension.ThreeDimensional), (solver.Enclosure.Extent.XSpan, solver.Enclosure.Dimension));
            Assert.Equal((FdtdSolver.Types.FidelityPreset.Types.FidelityLevel.Medium, 0.001, 1e-9), (solver.Simplified.Level, solver.Simplified.MinimumFeatureSize, solver.Simplified.SimulationTime));

            var dielectric = project.Materials[$"materials/{model.Dielectric.ObjectId}"];
            Assert.False(dielectric.PerfectConductor);
            Assert.True(project.Materials[$"materials/{model.Conductor.ObjectId}"].PerfectConductor);
            var properties = project.Doubles[$"{dielectric.Name}/electromagnetic"];
            // 50 rows for 50 frequencies by 6 columns, stored one column after another: index 0 is
            // the first frequency, 50 starts the second column (4.4) and 100 the third (0.02).
            Assert.Equal(new long[] { 50, 6 }, properties.Dimlist);
            Assert.Equal((500e6, 4.4, 0.02), (properties.Data[0], properties.Data[50], properties.Data[100]));

            var box = project.Primitives.Values.Single(p => p.Type == GeometryPrimitive.Types.PrimitiveType.Composite);
            var sheet = project.Primitives.Values.Single(p => p.Type == GeometryPrimitive.Types.PrimitiveType.TriangleMesh);
            Assert.Equal((model.Dielectric.ObjectId.ToString(), model.Conductor.ObjectId.ToString()), (box.Material, sheet.Material));
            // The box is stored as 6 faces of 4 vertices with 3 coordinates each: 72 values.
            Assert.Equal(6 * 4 * 3, project.Doubles[$"{box.Name}/vertices"].Data.Count);
            // 6 quads give 12 triangles of 3 indices, plus 11 separators because none follows the
            // last triangle: 47.
            Assert.Equal(12 * 3 + 11, project.Longs[$"{box.Name}/facets"].Data.Count);
            // The sheet is one quad: two triangles and one separator.
            Assert.Equal(new long[] { 0, 1, 2, -2, 0, 2, 3 }, project.Longs[$"{sheet.Name}/facets"].Data);

            var port = project.Ports.Values.Single();
            Assert.Equal((FdtdPort.Types.FdtdPortType.Circuit, 50.0), (port.Type, port.AsCircuitPort.CircuitOptions.R));
            Assert.Equal((1.0, 0.0, 50.0), (port.AsCircuitPortExcitation.Magnitude, port.AsCircuitPortExcitation.Radians, port.AsCircuitPortExcitation.Impedance.R));
            // Four port vertices of 3 coordinates each.
            Assert.Equal(12, project.Doubles[$"{port.Name}/vertices"].Data.Count);
            // The vertex indices of the two nominated edges, split by -1.
            Assert.Equal(new long[] { 0, 1, -1, 2, 3 }, project.Longs[$"{port.Name}/nominated"].Data);

            var constraint = project.Constraints.Single();
            // Compared with the tolerance comparer, not exactly.
            Assert.Equal((0.001, 0.04, 0.02), (constraint.MaximumDx, constraint.Extent.XSpan, constraint.Extent.ZSpan), new ToleranceComparer());
            // The ini stores the analysis ids, and the project keys the analyses "analysis/<id>";
            // from the defaults, far field gets 12 points and near field 50.
            Assert.Equal(12, project.Analyses[$"analysis/{saved["farfieldAnalysis"]}"].Farfield.NumberFrequencyPoints);
            Assert.Equal(50, project.Analyses[$"analysis/{saved["nearfieldAnalysis"]}"].Nearfield.NumberFrequencyPoints);

            var map = IniUtil.ReadFile(Path.Combine(folder, "project.map"));
            using var instance = test.Host.Get<IDalberoInstanceManager>().BorrowInstance(context.OperationId);
            // project.map maps the port's object id, in "N" format, to the full engine name: the
            // instance project's name followed by the port's name.
            Assert.Equal($"{instance.Instance.Project.Name}/{port.Name}", map[model.Port.ObjectId.ToString("N")]);
        }

        [Fact]
        public async Task AbortCancelsTheEngineJobAndTheSolveFails()
        {
            using var test = new TestHost();
            var context = test.SolveContext(test.Model());
            var operation = test.Host.Execute(new SolveOperation(), context);
            var runtime = new OperationRuntime();

            var solve = operation.Start(runtime);
            // Polls every 20 ms until the solve reports progress, so the abort lands on a running
            // job; the completion check ends the loop if the solve finishes first.
            while (runtime.Progress.Count == 0 && !solve.IsCompleted)
            {
                await Task.Delay(20);
            }

            // The operation must support the abort action, or this cast throws.
            var output = await ((ISupportOperationAction<AbortOperationAction>)operation).ExecuteAction(new AbortOperationAction { TargetOperationId = context.OperationId });

            Assert.Equal(context.OperationId, output.TargetOperationId);
            Assert.Contains("cancelled", (await Assert.ThrowsAsync<InvalidOperationException>(() => solve)).Message);
            using var instance = test.Host.Get<IDalberoInstanceManager>().BorrowInstance(context.OperationId);
            // Every engine job operation is listed, and each must be done with error code 1, which
            // google.rpc codes define as CANCELLED.
            Assert.All(instance.Instance.EngineOperations.ListOperations(new ListOperationsRequest { Name = "jobs/*/operations" }).Operations,
                o => Assert.Equal((true, 1), (o.Done, o.Error.Code)));
        }
    }
}
