using Melmedex.Artemis.Geometry.Data.Contracts.Components;
using System.Collections.Generic;

namespace Melmedex.Artemis.Proxy.Dalbero.Mapping
{
    /// <summary>
    /// Defines an object which can be notified when a mesh node matches to a geometry point.
    /// </summary>
    internal interface ITessellationObserver
    {
        /// <summary>
        /// If the face is being watched.
        /// </summary>
        bool IsWatchingFace(ulong referenceId);

        /// <summary>
        /// Provides a list of coords for indices.
        /// </summary>
        IReadOnlyList<Vector3> CoordsForIndices { get; }

        /// <summary>
        /// Provides a list of matched coordinates and their original Ids.
        /// </summary>
        IReadOnlyList<(Vector3 coord, uint index)> MappedCoords { get; }

        /// <summary>
        /// Notifies this object of a match.
        /// </summary>
        void Match(Vector3 coord, uint index);
    }
}
