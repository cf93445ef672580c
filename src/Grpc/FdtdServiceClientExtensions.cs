using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Melmedex.Api.Fdtd.V0;
using Microsoft.Extensions.Logging;

namespace Melmedex.Artemis.Proxy.Dalbero.Grpc
{
    /// <summary>
    /// Writes matrices to a Dalbero project resource.
    /// </summary>
    public static class FdtdServiceClientExtensions
    {
        /// <summary>
        /// The most values that one message of vertex data carries: whole (x, y, z) triplets, well under gRPC's 4 MB message size.
        /// </summary>
        public const int MaximumTripletValuesPerMessage = 3 * 150_000;

        /// <summary>
        /// Sends the chunk whole in one message.
        /// </summary>
        public static Task WriteChunkAsync(this FdtdService.FdtdServiceClient client, DoubleMatrixChunk chunk, ILogger logger) =>
            WriteAsync(client.WriteDoubleMatrices(), new[] { chunk }, chunk.Name, logger);

        public static Task WriteChunkAsync(this FdtdService.FdtdServiceClient client, Int64MatrixChunk chunk, ILogger logger) =>
            WriteAsync(client.WriteInt64Matrices(), new[] { chunk }, chunk.Name, logger);

        /// <summary>
        /// Writes vertex data in messages that keep each (x, y, z) triplet whole.
        /// </summary>
        public static Task WriteTripletChunkAsync(this FdtdService.FdtdServiceClient client, DoubleMatrixChunk chunk, ILogger logger) =>
            WriteAsync(client.WriteDoubleMatrices(), SplitIntoTriplets(chunk), chunk.Name, logger);

        /// <summary>
        /// Splits the data into pieces of at most 450,000 values, each repeating Name, Length and
        /// Dimlist. For example, 1,000,000 values give pieces of 450,000, 450,000 and 100,000.
        /// Empty data still yields one empty piece because of the do-while.
        /// </summary>
        private static IEnumerable<DoubleMatrixChunk> SplitIntoTriplets(DoubleMatrixChunk chunk)
        {
            var start = 0;
            do
            {
                var piece = new DoubleMatrixChunk { Name = chunk.Name, Length = chunk.Length, Dimlist = { chunk.Dimlist } };
                piece.Data.AddRange(chunk.Data.Skip(start).Take(MaximumTripletValuesPerMessage));
                yield return piece;
                start += MaximumTripletValuesPerMessage;
            }
            while (start < chunk.Data.Count);
        }

        /// <summary>
        /// The call is disposed on every path.
        /// </summary>
        private static async Task WriteAsync<T>(AsyncClientStreamingCall<T, Empty> call, IEnumerable<T> messages, string name, ILogger logger)
        {
            using (call)
            {
                var count = 0;
                foreach (var message in messages)
                {
                    await call.RequestStream.WriteAsync(message);
                    count++;
                }

                // The request stream must be completed before the response is awaited. Server
                // errors surface at the await on the call.
                await call.RequestStream.CompleteAsync();
                await call;
                logger.LogDebug($"Wrote {name} in {count} message(s).");
            }
        }
    }
}
