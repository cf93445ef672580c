/*
 * Loads the Dalbero proxy provider into a ModuleHost over a temporary folder unique to each
 * TestHost, and gives tests short ways to build the small model and a solve context and to run
 * operations. Reopen replaces the host with a new one over the same folder and configuration.
 * Dispose releases the host and only then deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DalberoHost;
using Melmedex.Artemis.Data.Contracts.State.Operations.Outputs;
using Melmedex.Artemis.Hosting;
using Melmedex.Artemis.Mesh.Data.Contracts.Views;
using Melmedex.Artemis.Module.Contracts;
using Melmedex.Artemis.Module.Contracts.Handlers.Operations;
using Melmedex.Artemis.Proxy.Dalbero.Grpc;
using Melmedex.Artemis.Proxy.Dalbero.Providers;
using Melmedex.Artemis.Proxy.Module.Contracts.Contexts;
using Melmedex.Artemis.Proxy.Module.Contracts.Handlers.Initialization;
using Melmedex.Artemis.Simulation.Contracts.Data.Operations;
using Melmedex.Artemis.Simulation.Contracts.Data.Simulation;

namespace Melmedex.Artemis.Proxy.Dalbero.Tests
{
    /// <summary>The platform's part for a test: the module loaded into a host over a folder of its own.</summary>
    internal sealed class TestHost : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance keeps tests that run at the same time out of each other's
        /// files.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "dalbero-tests", Guid.NewGuid().ToString("N"));
        private readonly IDictionary<string, string> _configuration;

        public TestHost(IDictionary<string, string> configuration = null)
        {
            // Sets the server path only when it is unset, so a path given from outside wins; the
            // variable is process-wide and stays set for every later test.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(FdtdServer.ServerPathVariable)))
            {
                Environment.SetEnvironmentVariable(FdtdServer.ServerPathVariable, Path.Combine(AppContext.BaseDirectory, "Dalbero.Server"));
            }

            // A null configuration becomes an empty dictionary, which Reopen passes again
            // unchanged.
            _configuration = configuration ?? new Dictionary<string, string>();
            Host = new ModuleHost(_directory, new DalberoProxyProvider(), _configuration);
        }

        public ModuleHost Host { get; private set; }

        /// <summary>Unloads the module and loads it again over the same folder, as a restarted platform does.</summary>
        public void Reopen()
        {
            Host.Dispose();
            Host = new ModuleHost(_directory, new DalberoProxyProvider(), _configuration);
        }

        /// <summary>
        /// Null when the operation has nothing persisted under the provider's key.
        /// </summary>
        public string PersistedFolder(Guid operationId) =>
            Host.Files.TryGetPersistedDirectory(operationId, DalberoProxyProvider.PersistenceKey, out var folder) ? folder.Path : null;

        /// <summary>
        /// The model takes the default static settings the host generates, so tests see the
        /// defaults checked in RegistrationTests.
        /// </summary>
        public SmallModel Model(double sheetConductivity = 5.8e7) =>
            new(Host.Get<ISettingInitializationHandler>().GenerateDefaultSettings(new ElectromagneticSimulationOptions.Static()), sheetConductivity);

        public SolveContext SolveContext(SmallModel model, IMeshView mesh = null) => model.SolveContext(Host, mesh);

        /// <summary>
        /// The cast throws if the operation returns a different output type; without a runtime a
        /// fresh OperationRuntime is used.
        /// </summary>
        public static async Task<T> Run<T>(IOperation operation, IOperationRuntime runtime = null) where T : OperationOutput =>
            (T)await operation.Start(runtime ?? new OperationRuntime());

        public Task<SolveOperationOutput> Solve(SolveContext context) => Run<SolveOperationOutput>(Host.Execute(new SolveOperation(), context));

        public void Dispose()
        {
            Host.Dispose();
            // The host is disposed first, then the whole folder tree is removed.
            if (Directory.Exists(_directory))
            {
                Directory.Delete(_directory, true);
            }
        }
    }
}
