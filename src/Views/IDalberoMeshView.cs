/*
 * Declares a disposable mesh view that is also a store item and exposes the dalbero mesh instance
 * it is linked to.
 */
using Melmedex.Artemis.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Data.Contracts.Views;
using Melmedex.Artemis.Proxy.Dalbero.Instance.Mesh;
using System;

namespace Melmedex.Artemis.Proxy.Dalbero.Views
{
    public interface IDalberoMeshView: IMeshView, IStoreItem, IDisposable
    {
        /// <summary>
        /// Gets the linked instance.
        /// </summary>
        IDalberoMeshInstance Instance { get; }
    }
}
