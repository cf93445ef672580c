/*
 * Declares the shared manager for dalbero instances and adds an asynchronous create method taking
 * a persisted directory root and a core count; the attribute tags the interface with the proxy
 * module identifier.
 */
using Melmedex.Artemis.Module.Contracts;
using Melmedex.Artemis.Module.Contracts.Attributes;
using Melmedex.Artemis.Module.Contracts.Instances;
using Melmedex.Artemis.Module.Contracts.Persistence;
using System.Threading.Tasks;


namespace Melmedex.Artemis.Proxy.Dalbero.Instance
{
    [OutputInstance(ModuleIdentifier.PROXY)]
    public interface IDalberoInstanceManager : ISharedInstanceManager<IDalberoInstance>
    {
        Task<IDalberoInstance> CreateInstanceAsync(IPersistedDirectoryRoot persistedDirectory, int numberOfCores);
    }
}
