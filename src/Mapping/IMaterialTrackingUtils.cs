using Melmedex.Api.Fdtd.V0;

namespace Melmedex.Artemis.Proxy.Dalbero.Mapping
{
    internal interface IMaterialTrackingUtils
    {
        /// <summary>
        /// Returns Dalbero material object if it exists
        /// </summary>
        Material TryGetMaterial(ulong bodyRefId);

        /// <summary>
        /// Maps a resource URI to its Dalbero id.
        /// </summary>
        string GetDalberoId(string uri);
    }
}
