namespace Melmedex.Artemis.Proxy.Dalbero.Instance;

#region Using Directives

using System;
using System.Threading.Tasks;
using Melmedex.Artemis.Common;
using Melmedex.Artemis.Logging;
using Melmedex.Artemis.Module.Contracts;
using Melmedex.Artemis.Module.Contracts.Instances.Common;
using Melmedex.Artemis.Module.Contracts.Persistence;
using Melmedex.Artemis.Proxy.Dalbero.Providers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

#endregion

/// <inheritdoc cref="IDalberoInstanceManager"/>
// ReSharper disable once ClassNeverInstantiated.Global
internal class DalberoInstanceManager : FileBasedInstanceManager<IDalberoInstance>, IDalberoInstanceManager
{
    /// <inheritdoc/>
    public override ModuleIdentifier OutputModuleType { get; } = ModuleIdentifier.Solve;

    /// <inheritdoc/>
    public override PersistenceKey PersistenceKey => DalberoProxyProvider.PersistenceKey;

    /// <summary>
    /// Floor for instances reloaded from disk, which get Math.Max(4, Environment.ProcessorCount)
    /// cores: a 2-core machine still passes 4, a 16-core machine passes 16. Newly created instances
    /// use the caller's count instead.
    /// </summary>
    private const int _defaultNumberOfCoresForLoad = 4;

    private readonly IDalberoInstanceFactory _instanceFactory;
    private readonly DalberoOptions _options;
    private readonly ILoggerFactory _loggerFactory;
    private readonly string _logDirectory;

    /// <summary>
    /// Initializes a new instance of the <see cref="DalberoInstanceManager"/> class.
    /// </summary>
    /// <param name="instanceFactory">The provider for creating dalbero instances.</param>
    /// <param name="fileManager">The manager for serializing/de-serializing file output and mirroring it to other instances.</param>
    /// <param name="loggerFactory">The factory for creating new loggers to pass on to objects that need it.</param>
    /// <param name="loggingOptions">Options for where to dump logging output.</param>
    /// <param name="options">Options for launching dalbero instances.</param>
    public DalberoInstanceManager(
        IDalberoInstanceFactory instanceFactory,
        IFileManager fileManager,
        ILoggerFactory loggerFactory,
        IOptions<LoggingOptions> loggingOptions,
        IOptions<DalberoOptions> options)
        : base(fileManager)
    {
        _instanceFactory = instanceFactory;
        _loggerFactory = loggerFactory;
        // Read once here; every instance created or loaded by this manager logs to this directory.
        _logDirectory = loggingOptions.Value.LogDirectory;
        // A null options value fails construction here rather than at the first instance launch;
        // the other arguments are not checked.
        _options = options.Value ?? throw new ArgumentNullException(nameof(options));
    }

    /// <inheritdoc/>
    protected override IDalberoInstance LoadInstance(IPersistedDirectory outputDirectory)
        => _instanceFactory.Create(
            _loggerFactory,
            outputDirectory.Id,
            outputDirectory.Path,
            _logDirectory,
            Math.Max(_defaultNumberOfCoresForLoad, Environment.ProcessorCount),
            _options.ShowUi).GetAwaiter().GetResult();

    /// <inheritdoc/>
    protected override void UnloadInstance(IDalberoInstance instance) => instance.Unload();

    /// <inheritdoc/>
    public async Task<IDalberoInstance> CreateInstanceAsync(IPersistedDirectoryRoot persistedDirectory, int numberOfCores)
    {
        // Create our requested instance
        var outputDirectory = persistedDirectory.GetOrCreateDirectory(PersistenceKey);
        // Awaited before registration, so if creation throws, nothing is added to the manager.
        var newInstance = await _instanceFactory.Create(_loggerFactory, persistedDirectory.Id, outputDirectory.Path, _logDirectory, numberOfCores, _options.ShowUi);

        // Register instance
        AddInstance(newInstance, outputDirectory);
        // The returned instance is also tracked by the base manager, which unloads it through
        // UnloadInstance.
        return newInstance;
    }
}
