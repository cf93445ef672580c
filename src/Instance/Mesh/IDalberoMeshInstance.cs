using Melmedex.Artemis.Module.Contracts.Instances;
using System;

namespace Melmedex.Artemis.Proxy.Dalbero.Instance.Mesh
{
    /// <summary>
    /// Defines a Dalbero Fdtd mesh instance containing the mesh and hull operation methods on top of definition of base instance contract.
    /// </summary>
    public interface IDalberoMeshInstance : ISharedInstance, IDisposable
    {
        /// <summary>
        /// Returns the DalberoInstanceId this instance is linked to.
        /// </summary>
        Guid DalberoInstanceId { get; }

        /// <summary>
        /// Links a dalbero instance so that it will be disposed when this instance is disposed.
        /// </summary>
        void LinkDalberoInstance(Guid instanceId);
    }
}
