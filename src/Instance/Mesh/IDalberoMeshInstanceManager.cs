/*
 * Declares a disposable shared manager for dalbero mesh instances that can create an empty
 * instance for a persisted directory root.
 */
using Melmedex.Artemis.Module.Contracts.Instances;
using Melmedex.Artemis.Module.Contracts.Persistence;
using System;

namespace Melmedex.Artemis.Proxy.Dalbero.Instance.Mesh
{
    public interface IDalberoMeshInstanceManager : IDisposable, ISharedInstanceManager<IDalberoMeshInstance>
    {
        void CreateEmptyInstance(IPersistedDirectoryRoot persistedDirectory);
    }
}
