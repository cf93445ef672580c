// Stand-in Dalbero server: projects in memory, with their solver, materials, primitives, ports, analyses and matrices.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Melmedex.Api.Fdtd.V0;

namespace Dalbero.Server
{
    internal class ProjectService : FdtdService.FdtdServiceBase
    {
        private readonly Dictionary<string, ProjectFile> _projects = new();

        public static ProjectFile Read(string uri)
        {
            var path = new Uri(uri).LocalPath;
            return File.Exists(path) ? ProjectFile.Parser.ParseFrom(File.ReadAllBytes(path)) : throw NotFound(uri);
        }

        public static void Write(ProjectFile project, string uri) => File.WriteAllBytes(new Uri(uri).LocalPath, project.ToByteArray());

        public static RpcException NotFound(string name) => new(new Status(StatusCode.NotFound, $"'{name}' names nothing."));

        public override Task<Project> CreateProject(CreateProjectRequest request, ServerCallContext context)
        {
            var import = !string.IsNullOrEmpty(request.ImportUri) ? request.ImportUri : request.EngineTaskUriList?.ImportUriList.FirstOrDefault();
            var project = import is null ? new ProjectFile { Solver = new FdtdSolver() } : Read(import);
            var name = $"projects/{Guid.NewGuid():N}";
            lock (_projects)
            {
                _projects[name] = project;
            }

            return Task.FromResult(new Project { Name = name });
        }

        public override Task<Empty> DeleteProject(DeleteProjectRequest request, ServerCallContext context)
        {
            lock (_projects)
            {
                Find(request.Name, "");
                _projects.Remove(request.Name);
            }

            return Task.FromResult(new Empty());
        }

        public override Task<Project> UpdateProject(UpdateProjectRequest request, ServerCallContext context) => Reply(() =>
        {
            var (project, _) = Find(request.Name, "");
            var uri = !string.IsNullOrEmpty(request.ExportUri) ? request.ExportUri : new Uri(new Uri(request.EngineExportUriPrefix).LocalPath + ".dalbero").ToString();
            Write(project, uri);
            return new Project { Name = request.Name, UriList = { uri } };
        });

        public override Task<ListGeometryPrimitivesResponse> ListGeometryPrimitives(ListGeometryPrimitivesRequest request, ServerCallContext context) => Reply(() =>
        {
            var (project, _) = Find(request.Parent, "geometry");
            return new ListGeometryPrimitivesResponse { Primitives = { project.Primitives.Select(p => new GeometryPrimitive(p.Value) { Name = $"{ProjectOf(request.Parent)}/{p.Key}" }) } };
        });

        public override async Task<Empty> DeleteGeometryPrimitives(IAsyncStreamReader<DeleteGeometryPrimitiveRequest> requestStream, ServerCallContext context)
        {
            await foreach (var request in requestStream.ReadAllAsync())
            {
                Locked(() => Remove(request.Name, p => p.Primitives));
            }

            return new Empty();
        }

        public override async Task CreateGeometryPrimitives(IAsyncStreamReader<CreateGeometryPrimitiveRequest> requestStream, IServerStreamWriter<GeometryPrimitive> responseStream, ServerCallContext context)
        {
            await foreach (var request in requestStream.ReadAllAsync())
            {
                await responseStream.WriteAsync(Locked(() =>
                {
                    var (project, _) = Find(request.Parent, "geometry");
                    Find($"{ProjectOf(request.Parent)}/materials/{request.Material}", null, p => p.Materials);
                    var key = $"geometry/{Guid.NewGuid():N}";
                    project.Primitives[key] = new GeometryPrimitive { Name = key, Type = request.Type, Material = request.Material };
                    return new GeometryPrimitive(project.Primitives[key]) { Name = $"{ProjectOf(request.Parent)}/{key}" };
                }));
            }
        }

        public override Task<FdtdSolver> GetFdtdSolver(GetFdtdSolverRequest request, ServerCallContext context) => Reply(() =>
            new FdtdSolver(Find(request.Name, "simulation").Project.Solver) { Name = request.Name });

        public override Task<FdtdSolver> UpdateFdtdSolver(FdtdSolver request, ServerCallContext context) => Reply(() =>
        {
            Find(request.Name, "simulation").Project.Solver = new FdtdSolver(request) { Name = "simulation" };
            return request;
        });

        public override Task<Material> CreateMaterial(CreateMaterialRequest request, ServerCallContext context) => Reply(() =>
        {
            var (project, key) = Find(request.Name, null);
            if (!key.StartsWith("materials/") || project.Materials.ContainsKey(key))
            {
                throw new RpcException(new Status(StatusCode.AlreadyExists, $"'{request.Name}' is not a new material."));
            }

            project.Materials[key] = new Material { Name = key, PerfectConductor = request.PerfectConductor };
            return new Material(project.Materials[key]) { Name = request.Name };
        });

        public override Task<ListMaterialsResponse> ListMaterials(ListMaterialsRequest request, ServerCallContext context) => Reply(() =>
            new ListMaterialsResponse { Materials = { Find(request.Parent, "materials").Project.Materials.Select(m => new Material(m.Value) { Name = $"{ProjectOf(request.Parent)}/{m.Key}" }) } });

        public override Task<Empty> DeleteMaterial(DeleteMaterialRequest request, ServerCallContext context) => Reply(() => Remove(request.Name, p => p.Materials));

        public override async Task<Empty> CreateYeeGridConstraints(IAsyncStreamReader<CreateYeeGridConstraintRequest> requestStream, ServerCallContext context)
        {
            await foreach (var request in requestStream.ReadAllAsync())
            {
                Locked(() => Find(request.Parent, "simulation/grid/constraints").Project.Constraints.Add(request));
            }

            return new Empty();
        }

        public override Task<FdtdPort> CreateFdtdPort(CreateFdtdPortRequest request, ServerCallContext context) => Reply(() =>
        {
            var (project, _) = Find(request.Parent, "simulation/ports");
            var key = $"simulation/ports/{Guid.NewGuid():N}";
            var port = project.Ports[key] = new FdtdPort { Name = key, Type = request.Type, Passive = request.Passive };
            if (request.AsCircuitPort is not null)
            {
                port.AsCircuitPort = request.AsCircuitPort;
            }

            if (request.AsModePort is not null)
            {
                port.AsModePort = request.AsModePort;
            }

            return new FdtdPort(port) { Name = $"{ProjectOf(request.Parent)}/{key}" };
        });

        public override Task<FdtdPort> UpdateFdtdPort(FdtdPort request, ServerCallContext context) => Reply(() =>
        {
            var port = Find(request.Name, null, p => p.Ports);
            if (request.AsCircuitPortExcitation is not null)
            {
                port.AsCircuitPortExcitation = request.AsCircuitPortExcitation;
            }

            if (request.AsModePortExcitation is not null)
            {
                port.AsModePortExcitation = request.AsModePortExcitation;
            }

            return new FdtdPort(port) { Name = request.Name };
        });

        public override Task<FdtdPort> GetFdtdPort(GetFdtdPortRequest request, ServerCallContext context) => Reply(() =>
            new FdtdPort(Find(request.Name, null, p => p.Ports)) { Name = request.Name });

        public override Task<ListFdtdPortsResponse> ListFdtdPorts(ListFdtdPortsRequest request, ServerCallContext context) => Reply(() =>
            new ListFdtdPortsResponse { Ports = { Find(request.Parent, "simulation/ports").Project.Ports.Select(p => new FdtdPort(p.Value) { Name = $"{ProjectOf(request.Parent)}/{p.Key}" }) } });

        public override Task<Empty> DeleteFdtdPort(DeleteFdtdPortRequest request, ServerCallContext context) => Reply(() => Remove(request.Name, p => p.Ports));

        public override Task<FdtdAnalysis> CreateFdtdAnalysis(CreateFdtdAnalysisRequest request, ServerCallContext context) => Reply(() =>
        {
            var (project, _) = Find(request.Parent, "analysis");
            var key = $"analysis/{Guid.NewGuid():N}";
            var analysis = project.Analyses[key] = new FdtdAnalysis { Name = key };
            if (request.Farfield is not null)
            {
                analysis.Farfield = request.Farfield;
            }

            if (request.Nearfield is not null)
            {
                analysis.Nearfield = request.Nearfield;
            }

            return new FdtdAnalysis(analysis) { Name = $"{ProjectOf(request.Parent)}/{key}" };
        });

        public override Task<FdtdAnalysis> RunFdtdAnalysis(RunFdtdAnalysisRequest request, ServerCallContext context) => Reply(() =>
        {
            var analysis = Find(request.Name, null, p => p.Analyses);
            Results.ProjectFarfield(Find(request.Name, null).Project, analysis);
            return new FdtdAnalysis(analysis) { Name = request.Name };
        });

        public override async Task GetDoubleMatrices(IAsyncStreamReader<GetDoubleMatrixRequest> requestStream, IServerStreamWriter<DoubleMatrixChunk> responseStream, ServerCallContext context)
        {
            await foreach (var request in requestStream.ReadAllAsync())
            {
                await responseStream.WriteAsync(Locked(() =>
                {
                    var (project, key) = Find(request.Name, null);
                    var matrix = project.Doubles.TryGetValue(key, out var stored) ? stored : Results.Farfield(project, key) ?? throw NotFound(request.Name);
                    return new DoubleMatrixChunk(matrix) { Name = request.Name };
                }));
            }
        }

        public override Task<Empty> WriteDoubleMatrices(IAsyncStreamReader<DoubleMatrixChunk> requestStream, ServerCallContext context) =>
            WriteMatrices(requestStream, p => p.Doubles, (stored, piece) => stored.Data.Add(piece.Data));

        public override Task<Empty> WriteInt64Matrices(IAsyncStreamReader<Int64MatrixChunk> requestStream, ServerCallContext context) =>
            WriteMatrices(requestStream, p => p.Longs, (stored, piece) => stored.Data.Add(piece.Data));

        /// <summary>Stores each matrix of a stream under its resource; pieces of one resource in one stream are joined.</summary>
        private async Task<Empty> WriteMatrices<T>(IAsyncStreamReader<T> requestStream, Func<ProjectFile, MapField<string, T>> matrices, Action<T, T> append)
            where T : class, IMessage<T>
        {
            var written = new HashSet<string>();
            await foreach (var piece in requestStream.ReadAllAsync())
            {
                Locked(() =>
                {
                    var name = (string)piece.Descriptor.FindFieldByName("name").Accessor.GetValue(piece);
                    var (project, key) = Find(name, null);
                    if (!Owns(project, key[..Math.Max(0, key.LastIndexOf('/'))]))
                    {
                        throw NotFound(name);
                    }

                    if (written.Add(key))
                    {
                        matrices(project)[key] = piece;
                    }
                    else
                    {
                        append(matrices(project)[key], piece);
                    }
                });
            }

            return new Empty();
        }

        private static bool Owns(ProjectFile project, string key) =>
            project.Materials.ContainsKey(key) || project.Primitives.ContainsKey(key) || project.Ports.ContainsKey(key) || project.Analyses.ContainsKey(key);

        private static string ProjectOf(string name) => string.Join('/', name.Split('/').Take(2));

        /// <summary>Finds the project that a name starts with, and the rest of the name, which must be <paramref name="expected"/> where given.</summary>
        private (ProjectFile Project, string Key) Find(string name, string expected)
        {
            var key = name.Split('/', 3).ElementAtOrDefault(2) ?? "";
            if (!_projects.TryGetValue(ProjectOf(name), out var project) || (expected is not null && key != expected))
            {
                throw NotFound(name);
            }

            return (project, key);
        }

        private T Find<T>(string name, string expected, Func<ProjectFile, MapField<string, T>> entities)
        {
            var (project, key) = Find(name, expected);
            return entities(project).TryGetValue(key, out var entity) ? entity : throw NotFound(name);
        }

        private Empty Remove<T>(string name, Func<ProjectFile, MapField<string, T>> entities)
        {
            var (project, key) = Find(name, null);
            if (!entities(project).Remove(key))
            {
                throw NotFound(name);
            }

            foreach (var matrix in project.Doubles.Keys.Concat(project.Longs.Keys).Where(k => k.StartsWith(key + "/")).ToList())
            {
                project.Doubles.Remove(matrix);
                project.Longs.Remove(matrix);
            }

            return new Empty();
        }

        private Task<T> Reply<T>(Func<T> action) => Task.FromResult(Locked(action));

        private T Locked<T>(Func<T> action)
        {
            lock (_projects)
            {
                return action();
            }
        }

        private void Locked(Action action)
        {
            lock (_projects)
            {
                action();
            }
        }
    }
}
