using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Google.LongRunning;
using Melmedex.Artemis.Module.Contracts.Handlers.Operations;

namespace Melmedex.Artemis.Proxy.Dalbero.Grpc
{
    /// <summary>
    /// Waits for Dalbero's long-running engine operations.
    /// </summary>
    public static class OperationsClientExtensions
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);

        /// <summary>
        /// Polls each operation until it is done, reporting its progress, and reports the whole wait done at the end.
        /// Throws when an operation ends in error, a cancelled one included.
        /// </summary>
        public static async Task WaitForOperation(this Operations.OperationsClient client, Queue<Operation> operations, IOperationRuntime runtime, DalberoProgress progress)
        {
            // Operations are waited on one at a time in queue order, and the queue is emptied as
            // they are dequeued.
            while (operations.TryDequeue(out var operation))
            {
                // An operation that is already done is not polled and reports no progress.
                while (!operation.Done)
                {
                    await Task.Delay(PollInterval);
                    operation = await client.GetOperationAsync(new GetOperationRequest { Name = operation.Name });
                    progress.Report(operation);
                }

                // The error is checked only once the operation is done.
                if (operation.Error is not null)
                {
                    throw new InvalidOperationException($"Dalbero engine operation {operation.Name} failed with code {operation.Error.Code}: {operation.Error.Message}");
                }
            }

            // This reports 1 even when the queue was empty.
            runtime.ReportProgress(1);
        }
    }
}
