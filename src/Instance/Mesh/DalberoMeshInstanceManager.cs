namespace Melmedex.Artemis.Proxy.Dalbero.Instance.Mesh;

#region Using Directives

using Melmedex.Artemis.Common;
using Melmedex.Artemis.Module.Contracts;
using Melmedex.Artemis.Module.Contracts.Instances.Common;
using Melmedex.Artemis.Module.Contracts.Persistence;
using Melmedex.Artemis.Proxy.Dalbero.Providers;

#endregion

/// <inheritdoc cref="IDalberoMeshInstanceManager"/>
internal class DalberoMeshInstanceManager : FileBasedInstanceManager<IDalberoMeshInstance>, IDalberoMeshInstanceManager
{
    /// <inheritdoc/>
    public override PersistenceKey PersistenceKey => DalberoProxyProvider.PersistenceKey;

    /// <inheritdoc />
    public override ModuleIdentifier OutputModuleType { get; } = ModuleIdentifier.Mesh;

    /// <summary>
    /// Initializes a new instance of the <see cref="DalberoMeshInstanceManager"/> class.
    /// </summary>
    /// <param name="fileManager">The manager for serializing/de-serializing file output and mirroring it to other instances.</param>
    public DalberoMeshInstanceManager(IFileManager fileManager)
        : base(fileManager)
    {
    }

    /// <inheritdoc/>
    protected override IDalberoMeshInstance LoadInstance(IPersistedDirectory outputDirectory)
        => new DalberoMeshInstance(outputDirectory.Id, outputDirectory.Path);

    /// <inheritdoc/>
    protected override void UnloadInstance(IDalberoMeshInstance instance) => instance.Dispose();

    /// <inheritdoc/>
    public void CreateEmptyInstance(IPersistedDirectoryRoot persistedDirectory)
    {
        // Create our requested instance
        var outputDirectory = persistedDirectory.GetOrCreateDirectory(PersistenceKey);
        // Uses the same constructor as LoadInstance, so if GetOrCreateDirectory returns an
        // existing directory that already has mesh.ini, the new instance picks up that link.
        // Registering it makes the base manager dispose it through UnloadInstance.
        var newInstance = new DalberoMeshInstance(outputDirectory.Id, outputDirectory.Path);

        // Register instance
        AddInstance(newInstance, outputDirectory);
    }
}
