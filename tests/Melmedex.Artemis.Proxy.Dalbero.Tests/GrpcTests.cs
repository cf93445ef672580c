/*
 * Tests two gRPC helpers against hand-made clients that need no server. WriteTripletChunkAsync
 * splits a large DoubleMatrixChunk into several streamed pieces. WaitForOperation polls a
 * long-running operation, reports progress and throws when it ends in error. RecordingClient keeps
 * every message written to the WriteDoubleMatrices stream, and ScriptedOperationsClient answers
 * each GetOperationAsync from a fixed queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Google.LongRunning;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Melmedex.Api.Fdtd.V0;
using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
using Melmedex.Artemis.Proxy.Dalbero.Grpc;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Melmedex.Artemis.Proxy.Dalbero.Tests
{
    public class GrpcTests
    {
        [Fact]
        public async Task TripletChunksGoInPiecesThatKeepTripletsWholeUnderTheMessageLimit()
        {
            // The matrix holds 600,003 doubles, about 4.8 MB at 8 bytes each, which is above the 4
            // MiB limit and so forces a split.
            var chunk = new DoubleMatrixChunk { Name = "projects/p1/geometry/g/vertices", Dimlist = { 3, 200_001 }, Length = 600_003 };
            chunk.Data.AddRange(Enumerable.Range(0, 600_003).Select(i => (double)i));
            var client = new RecordingClient();

            await client.WriteTripletChunkAsync(chunk, NullLogger.Instance);

            Assert.True(client.Written.Count > 1);
            Assert.All(client.Written, piece =>
            {
                // Every piece repeats the name and the full length and carries a multiple of 3
                // values, so no triplet is cut.
                Assert.Equal((chunk.Name, chunk.Length, 0), (piece.Name, piece.Length, piece.Data.Count % 3));
                Assert.Equal(chunk.Dimlist, piece.Dimlist);
                Assert.True(piece.CalculateSize() < 4 * 1024 * 1024);
            });
            // Concatenating the pieces in write order must give back every value exactly once and
            // in order.
            Assert.Equal(chunk.Data, client.Written.SelectMany(p => p.Data));
        }

        [Fact]
        public async Task WaitForOperationReportsProgressAndThrowsWhenAnOperationEndsInError()
        {
            // 0.5 ns simulated against the preset's 1 ns simulation time gives progress 0.5; the
            // failed answer copies this metadata and adds Done and an error.
            var running = new Operation { Name = "jobs/j/operations/o", Metadata = Any.Pack(new EngineJobMetadata { SimulatedTime = 0.5e-9 }) };
            var failed = new Operation(running) { Done = true, Error = new Google.Rpc.Status { Code = 1, Message = "cancelled" } };
            var client = new ScriptedOperationsClient(running, failed);
            var runtime = new OperationRuntime();
            var progress = new DalberoProgress(runtime, new FdtdSolver.Types.FidelityPreset { SimulationTime = 1e-9 });

            var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                client.WaitForOperation(new Queue<Operation>(new[] { new Operation { Name = running.Name } }), runtime, progress));

            Assert.Contains(running.Name, error.Message);
            // Progress is reported for both answers, the failed one included, before the throw.
            Assert.Equal(new[] { 0.5, 0.5 }, runtime.Progress);
        }

        /// <summary>
        /// The overridden stream call completes at once with an empty success response, so only the
        /// written messages matter.
        /// </summary>
        private class RecordingClient : FdtdService.FdtdServiceClient
        {
            public List<DoubleMatrixChunk> Written { get; } = new();

            public override AsyncClientStreamingCall<DoubleMatrixChunk, Empty> WriteDoubleMatrices(CallOptions options) =>
                new(new Writer(Written), Task.FromResult(new Empty()), Task.FromResult(new Metadata()), () => Status.DefaultSuccess, () => new Metadata(), () => { });

            private class Writer : IClientStreamWriter<DoubleMatrixChunk>
            {
                private readonly List<DoubleMatrixChunk> _written;

                public Writer(List<DoubleMatrixChunk> written) => _written = written;

                public WriteOptions WriteOptions { get; set; }

                /// <summary>
                /// Messages are added synchronously, so Written keeps the order in which they were
                /// sent.
                /// </summary>
                public Task WriteAsync(DoubleMatrixChunk message)
                {
                    _written.Add(message);
                    return Task.CompletedTask;
                }

                public Task CompleteAsync() => Task.CompletedTask;
            }
        }

        private class ScriptedOperationsClient : Operations.OperationsClient
        {
            private readonly Queue<Operation> _answers;

            public ScriptedOperationsClient(params Operation[] answers) => _answers = new Queue<Operation>(answers);

            /// <summary>
            /// Dequeue on an empty queue also throws InvalidOperationException, and the check on
            /// the operation name in the message tells that case apart from a reported error.
            /// </summary>
            public override AsyncUnaryCall<Operation> GetOperationAsync(GetOperationRequest request, CallOptions options) =>
                new(Task.FromResult(_answers.Dequeue()), Task.FromResult(new Metadata()), () => Status.DefaultSuccess, () => new Metadata(), () => { });
        }
    }
}
