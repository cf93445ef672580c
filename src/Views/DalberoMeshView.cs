/*
 * Mesh view over a borrowed Dalbero mesh instance. Instance and Id read through to the borrowed
 * instance, ModuleId reports the Dalbero module identifier, and Dispose disposes the borrowed
 * instance.
 */
using System;
using Melmedex.Artemis.Common.Collections;
using Melmedex.Artemis.Geometry.Data.Contracts.Views;
using Melmedex.Artemis.Mesh.Data.Contracts.Components;
using Melmedex.Artemis.Mesh.Data.Contracts.Views;
using Melmedex.Artemis.Module.Contracts.Instances;
using Melmedex.Artemis.Proxy.Dalbero.Instance.Mesh;
using Melmedex.Artemis.Proxy.Dalbero.Providers;

namespace Melmedex.Artemis.Proxy.Dalbero.Views
{
    /// <inheritdoc cref="IDalberoMeshView" />
    internal class DalberoMeshView : IDalberoMeshView
    {
        /// <summary>
        /// Owned by this view from construction until Dispose, then cleared so it is disposed at
        /// most once.
        /// </summary>
        private BorrowedInstance<IDalberoMeshInstance>? _borrowedInstance;

        public IDalberoMeshInstance Instance => _borrowedInstance.Instance;

        /// <summary>
        /// Reads through Instance on each call rather than caching the value.
        /// </summary>
        public Guid Id => Instance.Id;

        public string ModuleId => DalberoProxyProvider.ModuleIdentifier;

        public DalberoMeshView(BorrowedInstance<IDalberoMeshInstance>? borrowedInstance)
        {
            _borrowedInstance = borrowedInstance;
        }

        public double GetEdgeLength(IEdgeView edge)
        {
            throw new NotImplementedException();
        }

        public ILargeReadOnlyCollection<MeshElement> GetElements(IBodyView body, ITopologyView? topology = null)
        {
            throw new NotImplementedException();
        }

        public double GetFaceArea(IFaceView face)
        {
            throw new NotImplementedException();
        }

        public ILargeReadOnlyCollection<MeshNode> GetNodes(IBodyView body, ITopologyView? topology = null)
        {
            throw new NotImplementedException();
        }

        #region Dispose

        public void Dispose()
        {
            // The null-conditional call together with the reset to null makes every Dispose call
            // after the first do nothing.
            _borrowedInstance?.Dispose();
            _borrowedInstance = null;
        }

        #endregion
    }
}
