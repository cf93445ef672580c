namespace Melmedex.Artemis.Proxy.Dalbero.Instance;

#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.Api.Fdtd.V0;
using Melmedex.Artemis.Common;
using Melmedex.Artemis.Common.Threading;
using Melmedex.Artemis.Common.Util;
using Melmedex.Artemis.Module.Contracts.Instances;
using Melmedex.Artemis.Proxy.Dalbero.Grpc;
using Melmedex.Artemis.Proxy.Dalbero.Mapping;
using Google.LongRunning;
using global::Grpc.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

#endregion

/// <inheritdoc cref="IDalberoInstance"/>
internal class DalberoInstance : IDalberoInstance
{
    /// <inheritdoc/>
    public Project Project { get; private set; }

    /// <inheritdoc/>
    public Guid Id { get; }

    /// <inheritdoc/>
    public FdtdService.FdtdServiceClient Client { get; }

    /// <inheritdoc/>
    public FdtdConfigService.FdtdConfigServiceClient ConfigClient { get; }

    /// <inheritdoc/>
    public FdtdEngineService.FdtdEngineServiceClient EngineClient { get; }

    /// <inheritdoc/>
    public Google.LongRunning.Operations.OperationsClient EngineOperations { get; }

    /// <inheritdoc/>
    public Guid Geometry { get; set; }

    /// <inheritdoc/>
    public string ProjectFarfieldAnalysisName { get; private set; }

    /// <inheritdoc/>
    public string ProjectNearfieldAnalysisName { get; private set; }

    /// <summary>
    /// Allows synchronizing with other instances for access to the same project.
    /// </summary>
    private readonly DisposableSemaphore _instanceLock = new(1);

    /// <inheritdoc/>
    public SimulationEntityMap EntityMap { get; } = new();

    /// <summary>
    /// Makes Unload run its shutdown once; Dispose shares the same path.
    /// </summary>
    private bool _unloaded = false;

    private readonly ILogger _logger;

    private IFdtdServer _server;
    private IFdtdServer _engineServer;

    /// <summary>
    /// Project file to write out the project.
    /// </summary>
    private Uri _projectFilePrefix { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="DalberoInstance"/> class.
    /// </summary>
    /// <param name="logger">Logger for instance output.</param>
    /// <param name="server">The server the instance is running on.</param>
    /// <param name="engineServer">The engine server the instance is running on.</param>
    /// <param name="client">The grpc client used for communicating with the instance.</param>
    /// <param name="configClient">The grpc client used for communicating with the instance for config purpose.</param>
    /// <param name="engineClient">The grpc client used for communicating with the instance for engine purpose.</param>
    /// <param name="engineOperations">The grpc client used for managing engine operations.</param>
    /// <param name="project">The grpc project instance.</param>
    /// <param name="farfieldAnalysisId">Optional unique project farfield analysis id.</param>
    /// <param name="nearfieldAnalysisId">Optional unique project nearfield analysis id.</param>
    /// <param name="id">A unique identifier for this instance.</param>
    /// <param name="saveFilePrefix">Optional path to load a dalbero project from.</param>
    private DalberoInstance(
        ILogger logger,
        IFdtdServer server,
        IFdtdServer engineServer,
        FdtdService.FdtdServiceClient client,
        FdtdConfigService.FdtdConfigServiceClient configClient,
        FdtdEngineService.FdtdEngineServiceClient engineClient,
        Google.LongRunning.Operations.OperationsClient engineOperations,
        Project project,
        string farfieldAnalysisId,
        string nearfieldAnalysisId,
        Guid id,
        string saveFilePrefix)
    {
        _logger = logger;
        _server = server;
        _engineServer = engineServer;

        Client = client;
        ConfigClient = configClient;
        EngineClient = engineClient;
        EngineOperations = engineOperations;
        Project = project;
        Id = id;

        // saveFilePrefix must be an absolute path, since new Uri(string) throws UriFormatException
        // for a relative one.
        _projectFilePrefix = new(saveFilePrefix);

        // Validate analysis ID's
        ProjectFarfieldAnalysisName = string.IsNullOrEmpty(farfieldAnalysisId)
            ? null
            : $"{Project.Name}/analysis/{farfieldAnalysisId}";
        // A null or empty id leaves the name null. An id of 42 under project P gives
        // P/analysis/42.
        ProjectNearfieldAnalysisName = string.IsNullOrEmpty(nearfieldAnalysisId)
            ? null
            : $"{Project.Name}/analysis/{nearfieldAnalysisId}";

        // Check if there is a map present that needs to be loaded
        var mapPath = saveFilePrefix + ".map";
        // For a prefix of dir/project this is dir/project.map, the same file
        // UpdateLocalPersistedData saves.
        if (File.Exists(mapPath))
        {
            // Load existing
            EntityMap.Load(mapPath, Project.Name);
        }
    }

    /// <inheritdoc/>
    public void Dispose() => Unload();

    /// <inheritdoc/>
    public void Unload()
    {
        if (_unloaded)
        {
            return;
        }

        // Any failure while deleting the project is only logged, so both servers are still
        // disposed.
        try
        {
            // Delete project prior to finishing
            Client.DeleteProject(new DeleteProjectRequest { Name = Project.Name });
        }
        catch
        {
            _logger.LogWarning("Failed to delete dalbero project prior to shutting down server.");
        }

        _server.Dispose();
        _engineServer.Dispose();
        // Set only after both disposals return, so if one throws, a later Unload tries the whole
        // shutdown again.
        _unloaded = true;

        _logger.LogInformation($"Unloaded Dalbero instance {Id}");
    }

    /// <inheritdoc/>
    public void Kill()
    {
        // Kill neither deletes the project nor marks the instance unloaded, so a later Unload
        // still attempts both.
        _server.Kill();
        _engineServer.Kill();
    }

    /// <inheritdoc/>
    public async Task<IEnumerable<Uri>> SaveForAnalysisAsync()
    {
        var response = await Client.UpdateProjectAsync(
            new() { Name = Project.Name, EngineExportUriPrefix = _projectFilePrefix.ToString() });

        var projectUris = response.UriList.Select(uri => new Uri(uri)).ToList();
        // A save that returns no URIs counts as failed, and nothing is persisted locally.
        if (projectUris.Count <= 0)
        {
            throw new InvalidOperationException("Dalbero save was not successful, no project URIs were returned");
        }

        // Null analyses keep the analysis names already held; only the first URI is recorded as
        // the save file.
        UpdateLocalPersistedData(null, null, projectUris.First());

        _logger.LogInformation($"Successfully saved Dalbero instance {Id} to {_projectFilePrefix}");
        return projectUris;
    }

    /// <inheritdoc/>
    public async Task SwitchToAnalysisProjectAsync(
        FdtdAnalysis farfieldAnalysis,
        FdtdAnalysis nearfieldAnalysis,
        EngineTaskUriList engineTaskUriList)
    {
        // Delete our originally loaded project on the primary solver so we don't duplicate projects (potentially loads twice now)
        await Client.DeleteProjectAsync(new DeleteProjectRequest() { Name = Project.Name });

        // Project is replaced only after creation succeeds. If creation throws, Project still
        // names the project that was just deleted.
        var project = await Client.CreateProjectAsync(new() { EngineTaskUriList = engineTaskUriList });

        Project = project;
        // First() throws InvalidOperationException when the URI list is empty.
        var uri = new Uri(engineTaskUriList.ImportUriList.First());
        UpdateLocalPersistedData(farfieldAnalysis, nearfieldAnalysis, uri);
    }

    /// <inheritdoc/>
    public async Task SaveAfterAnalysisAsync(
        FdtdAnalysis farfieldAnalysis,
        FdtdAnalysis nearfieldAnalysis,
        EngineTaskUriList engineTaskUriList)
    {
        // The export goes to the first import URI, so the project is written back over the file it
        // was created from.
        var exportUri = new Uri(engineTaskUriList.ImportUriList.First());
        var project = await Client.UpdateProjectAsync(new()
        {
            Name = Project.Name,
            ExportUri = exportUri.ToString()
        });

        Project = project;
        UpdateLocalPersistedData(farfieldAnalysis, nearfieldAnalysis, exportUri);
    }

    /// <summary>
    /// Persists the entity map and the ini metadata that Create reads back. The ini keys save,
    /// farfieldAnalysis and nearfieldAnalysis must match the ones read there.
    /// </summary>
    private void UpdateLocalPersistedData(FdtdAnalysis farfieldAnalysis, FdtdAnalysis nearfieldAnalysis, Uri projectFileUri)
    {
        // Update our instance to know what analyses we already have computed, if provided.
        if (farfieldAnalysis is not null)
        {
            // Only the last path segment is kept and re-rooted under the current project.
            // X/analysis/42 with Project Y gives Y/analysis/42, which is why Project must be
            // replaced before this runs.
            ProjectFarfieldAnalysisName = Project.Name + "/analysis/" + farfieldAnalysis.Name[(farfieldAnalysis.Name.LastIndexOf('/') + 1)..];
        }

        if (nearfieldAnalysis is not null)
        {
            ProjectNearfieldAnalysisName = Project.Name + "/analysis/" + nearfieldAnalysis.Name[(nearfieldAnalysis.Name.LastIndexOf('/') + 1)..];
        }

        // Update our processed entity map & save it since we have new project data being written
        EntityMap.UpdateProjectUri(Project.Name);
        EntityMap.Save(_projectFilePrefix.LocalPath + ".map");

        // Write out meta data for the project with latest analysis id, and filename of data
        var iniPath = GetSaveMetaFilePath(Path.GetDirectoryName(_projectFilePrefix.LocalPath));
        // Only the file name is stored, and Create joins it with the persisted directory, so the
        // saved file must lie in that directory. A null analysis name is stored as an empty
        // string, which the constructor turns back into null.
        var dataToWrite = new Dictionary<string, string>()
        {
            { "save", Path.GetFileName(projectFileUri.LocalPath) },
            { "farfieldAnalysis", ProjectFarfieldAnalysisName?[(ProjectFarfieldAnalysisName.LastIndexOf('/') + 1)..] ?? string.Empty },
            { "nearfieldAnalysis", ProjectNearfieldAnalysisName?[(ProjectNearfieldAnalysisName.LastIndexOf('/') + 1)..] ?? string.Empty },
        };

        IniUtil.WriteFile(dataToWrite, iniPath);
    }

    /// <inheritdoc/>
    public async Task<IDisposable> TakeLockAsync() => await _instanceLock.WaitAsync();

    /// <summary>
    /// Creates a dalbero instance from an existing project if there is one in the persisted directory. If there is none, will create a new empty project.
    /// </summary>
    /// <param name="loggerFactory">Factory for creating loggers suitable for DI with other common classes.</param>
    /// <param name="id">Unique identifier for this instance.</param>
    /// <param name="persistedDirectory">The directory to load definitions from or save updated data.</param>
    /// <param name="logdirectory">The directory to write log files to.</param>
    /// <param name="numberOfCores">Number of cores to allocate to the instance on startup.</param>
    /// <param name="showUi">Whether or not dalbero should display the standard UI on startup.</param>
    /// <returns>An instance of a <see cref="DalberoInstance"/> object.</returns>
    public static async Task<DalberoInstance> Create(ILoggerFactory loggerFactory, Guid id, string persistedDirectory, string logdirectory, int numberOfCores, bool showUi = false)
    {
        // Create our logger
        var logger = loggerFactory.CreateLogger($"{nameof(IDalberoInstance)}_{id}");

        // Create our server
        var serverLaunchArgs = new FdtdServerLaunchArgs(FdtdServerType.NonLicensed, logdirectory, numberOfCores, showUi);

        // Start server instance
        var server = new FdtdServer(loggerFactory.CreateLogger<IFdtdServer>(), serverLaunchArgs);
        var channel = await server.GetChannel();
        var client = new FdtdService.FdtdServiceClient(channel);

        // Start up second server instance for doing exports for solver
        FdtdServer engineServer = null;
        Channel engineChannel;
        try
        {
            // Same launch arguments as the primary server except for the server type.
            engineServer = new FdtdServer(loggerFactory.CreateLogger<IFdtdServer>(), serverLaunchArgs with { ServerType = FdtdServerType.ExportData });
            engineChannel = await engineServer.GetChannel();
        }
        catch
        {
            // Both processes are disposed so a failed engine start does not leave the primary
            // server running.
            engineServer?.Dispose();
            server.Dispose();
            throw;
        }
        var engineClient = new FdtdEngineService.FdtdEngineServiceClient(engineChannel);

        try
        {
            // For directory D these are D/project and D/project_artemis.ini.
            var saveFilePrefix = Path.Combine(persistedDirectory, "project");
            var saveMetaFilePath = GetSaveMetaFilePath(persistedDirectory);

            string farfieldAnalysisId = null, nearfieldAnalysisId = null;

            CreateProjectRequest createRequest;
            // The ini file alone decides whether a saved project is imported or a new empty one is
            // created.
            if (File.Exists(saveMetaFilePath))
            {
                var saveFileMeta = IniUtil.ReadFile(saveMetaFilePath);

                // Load an existing save file into our project
                var importFilePath = Path.Combine(persistedDirectory, saveFileMeta["save"]);

                // Cache persisted analysis id
                farfieldAnalysisId = saveFileMeta["farfieldAnalysis"];
                nearfieldAnalysisId = saveFileMeta["nearfieldAnalysis"];

                createRequest = new()
                {
                    ImportUri = new Uri(importFilePath).ToString(),
                };
                logger.LogInformation($"Loading Dalbero instance {id} from {importFilePath} at [{channel.ResolvedTarget}, {engineChannel.ResolvedTarget}]");
            }
            else
            {
                // Create a new project to work with
                createRequest = new();
                logger.LogInformation($"Creating new Dalbero instance {id} at [{channel.ResolvedTarget}, {engineChannel.ResolvedTarget}]");
            }

            var createResponse = await client.CreateProjectAsync(createRequest);

            // The config client shares the primary channel, while the operations client uses the
            // engine channel, where the engine jobs run.
            return new DalberoInstance(
                logger,
                server,
                engineServer,
                client,
                new(channel),
                engineClient,
                new(engineChannel),
                createResponse,
                farfieldAnalysisId,
                nearfieldAnalysisId,
                id,
                saveFilePrefix);
        }
        catch (RpcException e)
        {
            // engineServer is always set here, since reaching this block requires its channel to
            // have been obtained.
            server.Dispose();
            engineServer.Dispose();
            logger.LogError(e, $"Exception caught trying to create dalbero project. This likely indicates a licensing issue.");
            throw;
        }
    }

    private static string GetSaveMetaFilePath(string persistedDirectory) => Path.Combine(persistedDirectory, "project_artemis.ini");
}
