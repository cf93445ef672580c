/*
 * Mesh store for the Dalbero module, tagged with the module identifier. Its base class is given
 * the mesh instance manager, and Wrap turns each borrowed mesh instance into a DalberoMeshView.
 */
using Melmedex.Artemis.Mesh.Data.Contracts.Views;
using Melmedex.Artemis.Module.Contracts.Attributes;
using Melmedex.Artemis.Module.Contracts.Instances;
using Melmedex.Artemis.Module.Contracts.Stores;
using Melmedex.Artemis.Module.Contracts.Stores.Common;
using Melmedex.Artemis.Proxy.Dalbero.Instance.Mesh;
using Melmedex.Artemis.Proxy.Dalbero.Providers;
using Melmedex.Artemis.Proxy.Dalbero.Views;

namespace Melmedex.Artemis.Proxy.Dalbero.Stores
{
    /// <inheritdoc cref="IMeshStore" />
    [StoreIdentifier(DalberoProxyProvider.ModuleIdentifier)]
    internal class DalberoMeshStore : InstanceBackedStore<IMeshView, IDalberoMeshInstance>
    {
        public DalberoMeshStore(IDalberoMeshInstanceManager instanceManager) : base(instanceManager)
        {
        }

        /// <summary>
        /// The view takes over the borrowed instance and disposes it when the view itself is
        /// disposed.
        /// </summary>
        protected override IMeshView Wrap(BorrowedInstance<IDalberoMeshInstance> instance)
        {
            return new DalberoMeshView(instance);
        }
    }
}
