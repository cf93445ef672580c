// Stand-in Dalbero server: engine jobs as long-running operations. A job "solves" a project file in a few short
// steps, reporting the simulated time in its metadata, then writes the results into the same file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.LongRunning;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Melmedex.Api.Fdtd.V0;

namespace Dalbero.Server
{
    internal class EngineService : FdtdEngineService.FdtdEngineServiceBase
    {
        private const int Steps = 5;
        private static readonly TimeSpan StepTime = TimeSpan.FromMilliseconds(200);

        private readonly Dictionary<string, (Operation Operation, CancellationTokenSource Cancel)> _jobs = new();

        public EngineService() => Operations = new OperationsService(this);

        public Operations.OperationsBase Operations { get; }

        public override Task<Operation> CreateEngineJob(EngineJobOptions request, ServerCallContext context)
        {
            var project = ProjectService.Read(request.InputUri);
            var operation = new Operation { Name = $"jobs/{Guid.NewGuid():N}/operations/{Guid.NewGuid():N}", Metadata = Any.Pack(new EngineJobMetadata()) };
            var cancel = new CancellationTokenSource();
            lock (_jobs)
            {
                _jobs[operation.Name] = (operation, cancel);
            }

            _ = Task.Run(() => RunAsync(operation.Name, project, request.InputUri, cancel.Token));
            return Task.FromResult(operation.Clone());
        }

        private async Task RunAsync(string name, ProjectFile project, string uri, CancellationToken cancel)
        {
            var simulationTime = project.Solver?.Simplified?.SimulationTime ?? 0;
            try
            {
                for (var step = 1; step <= Steps; step++)
                {
                    await Task.Delay(StepTime, cancel);
                    Update(name, o => o.Metadata = Any.Pack(new EngineJobMetadata { SimulatedTime = simulationTime * step / Steps }));
                }

                Results.Solve(project);
                ProjectService.Write(project, uri);
                Update(name, o => o.Response = Any.Pack(new Empty()));
            }
            catch (OperationCanceledException)
            {
                Update(name, o => o.Error = new Google.Rpc.Status { Code = (int)StatusCode.Cancelled, Message = "The engine job was cancelled." });
            }
            catch (Exception e)
            {
                Update(name, o => o.Error = new Google.Rpc.Status { Code = (int)StatusCode.Internal, Message = e.Message });
            }
        }

        private void Update(string name, Action<Operation> change)
        {
            lock (_jobs)
            {
                var operation = _jobs[name].Operation;
                change(operation);
                operation.Done = operation.ResultCase != Operation.ResultOneofCase.None;
            }
        }

        /// <summary>
        /// DeleteOperation and WaitOperation are not overridden, so the generated base answers both
        /// with Unimplemented in this stub, whereas the google.longrunning Operations API defines
        /// them.
        /// </summary>
        private class OperationsService : Operations.OperationsBase
        {
            private readonly EngineService _engine;

            public OperationsService(EngineService engine) => _engine = engine;

            public override Task<Operation> GetOperation(GetOperationRequest request, ServerCallContext context)
            {
                lock (_engine._jobs)
                {
                    return Task.FromResult(Job(request.Name).Operation.Clone());
                }
            }

            /// <summary>
            /// Every stored operation comes back in one response in this stub, whatever the
            /// request's name, filter, page size or page token, unlike the google.longrunning API,
            /// which lists the operations that match the filter, a page at a time.
            /// </summary>
            public override Task<ListOperationsResponse> ListOperations(ListOperationsRequest request, ServerCallContext context)
            {
                lock (_engine._jobs)
                {
                    return Task.FromResult(new ListOperationsResponse { Operations = { _engine._jobs.Values.Select(j => j.Operation.Clone()) } });
                }
            }

            public override Task<Empty> CancelOperation(CancelOperationRequest request, ServerCallContext context)
            {
                lock (_engine._jobs)
                {
                    Job(request.Name).Cancel.Cancel();
                }

                return Task.FromResult(new Empty());
            }

            private (Operation Operation, CancellationTokenSource Cancel) Job(string name) =>
                _engine._jobs.TryGetValue(name, out var job) ? job : throw ProjectService.NotFound(name);
        }
    }
}
