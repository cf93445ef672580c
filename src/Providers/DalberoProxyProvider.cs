/*
 * Plugs the Dalbero proxy into the module host. It exposes the module identifier and a persistence
 * key built from it. When registered, it wires options, module services, operation handlers and
 * two instance managers into the container.
 */
using Melmedex.Artemis.Module.Contracts.Providers;
using Microsoft.Extensions.DependencyInjection;
using Melmedex.Artemis.Module.Contracts.Persistence;
using Melmedex.Artemis.Proxy.Dalbero.Composition;
using Melmedex.Artemis.Proxy.Dalbero.Instance;
using Melmedex.Artemis.Proxy.Dalbero.Instance.Mesh;

namespace Melmedex.Artemis.Proxy.Dalbero.Providers
{
    public class DalberoProxyProvider : IModuleProvider
    {
        /// <summary>
        /// Primary identifier for this module.
        /// </summary>
        public const string ModuleIdentifier = "Dalbero";

        public static readonly PersistenceKey PersistenceKey = new PersistenceKey(ModuleIdentifier);

        public string Identifier => ModuleIdentifier;

        /// <summary>
        /// Add services in the dependency injection container that are required for the Dalbero proxy provider.
        /// </summary>

        public void Register(IConfigContainer container)
        {
            // Binds DalberoOptions to the configuration section named by DalberoOptions.ID, so
            // consumers of the options see those settings.
            container.Services.Configure<DalberoOptions>(container.Configuration.GetSection(DalberoOptions.ID));
            DalberoModule.AddDalberoModule(container.Services);
            container.RegisterOperationHandlersInAssembly<DalberoProxyProvider>(this);

            // Registers one manager for general Dalbero instances and a separate one for mesh
            // instances; DalberoMeshStore receives the mesh manager through its constructor.
            container.Module.RegisterInstanceManager<IDalberoInstanceManager, IDalberoInstance>();
            container.Module.RegisterInstanceManager<IDalberoMeshInstanceManager, IDalberoMeshInstance>();
        }
    }
}
