using System;
using Google.LongRunning;
using Melmedex.Api.Fdtd.V0;
using Melmedex.Artemis.Module.Contracts.Handlers.Operations;

namespace Melmedex.Artemis.Proxy.Dalbero.Grpc
{
    /// <summary>
    /// Turns an engine job's progress, the time it has simulated, into the runtime's progress against the
    /// simulation time of the solver's fidelity preset.
    /// </summary>
    public class DalberoProgress
    {
        private readonly IOperationRuntime _runtime;
        private readonly FdtdSolver.Types.FidelityPreset _preset;

        public DalberoProgress(IOperationRuntime runtime, FdtdSolver.Types.FidelityPreset preset)
        {
            _runtime = runtime;
            _preset = preset;
        }

        public void Report(Operation operation)
        {
            if (operation.Metadata is not null && operation.Metadata.TryUnpack<EngineJobMetadata>(out var metadata))
            {
                // The ratio is clamped to [0, 1], so a simulated time of 3 against a preset time
                // of 2 reports 1. Operations without EngineJobMetadata report nothing.
                _runtime.ReportProgress(Math.Clamp(metadata.SimulatedTime / _preset.SimulationTime, 0, 1));
            }
        }
    }
}
