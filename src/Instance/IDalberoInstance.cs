using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Melmedex.Api.Fdtd.V0;
using Melmedex.Artemis.Module.Contracts.Instances;
using Melmedex.Artemis.Proxy.Dalbero.Mapping;
using Google.LongRunning;

namespace Melmedex.Artemis.Proxy.Dalbero.Instance
{
    /// <summary>
    /// The instance is shared and disposable. Callers should hold the disposable from TakeLockAsync
    /// while using it, because only one operation runs at a time.
    /// </summary>
    public interface IDalberoInstance : ISharedInstance, IDisposable
    {
        /// <summary>
        /// Dalbero client.
        /// </summary>
        FdtdService.FdtdServiceClient Client { get; }

        /// <summary>
        /// Dalbero config client.
        /// </summary>
        FdtdConfigService.FdtdConfigServiceClient ConfigClient { get; }
        /// <summary>
        /// Dalbero engine client. Long-running calls are tracked through EngineOperations.
        /// </summary>
        FdtdEngineService.FdtdEngineServiceClient EngineClient { get; }

        /// <summary>
        /// Gets long running operations client
        /// </summary>
        Operations.OperationsClient EngineOperations { get; }

        /// <summary>
        /// Gets the entity map.
        /// </summary>
        SimulationEntityMap EntityMap { get; }
        
        /// <summary>
        /// Gets the current project.
        /// </summary>
        Project Project { get; }

        /// <summary>
        /// Name of the far-field analysis in the current project.
        /// </summary>
        string ProjectFarfieldAnalysisName { get; }

        /// <summary>
        /// Name of the near-field analysis in the current project.
        /// </summary>
        string ProjectNearfieldAnalysisName { get; }

        /// <summary>
        /// Generate an analyzed project and save as for solve
        /// </summary>
        Task<IEnumerable<System.Uri>> SaveForAnalysisAsync();

        /// <summary>
        /// Update current analysis project for finalization and save a report
        /// </summary>
        Task SwitchToAnalysisProjectAsync(FdtdAnalysis farfieldAnalysis, FdtdAnalysis nearfieldAnalysis, EngineTaskUriList engineTaskUriList);

        /// <summary>
        /// Save after finalization
        /// </summary>
        Task SaveAfterAnalysisAsync(FdtdAnalysis farfieldAnalysis, FdtdAnalysis nearfieldAnalysis, EngineTaskUriList engineTaskUriList);

        /// <summary>
        /// Unloads the project.
        /// </summary>
        void Unload();

        /// <summary>
        /// Terminates the process.
        /// </summary>
        void Kill();

        /// <summary>
        /// Await if there is another operation in progress.
        /// </summary>
        /// <returns>task with disposable to indicate resource usage, call dispose on disposable to release</returns>
        Task<IDisposable> TakeLockAsync();
    }
}
