using System.Collections.Generic;
using Melmedex.Artemis.Proxy.Dalbero.Export.HfssBlock;

namespace Melmedex.Artemis.Proxy.Dalbero.Export
{
    /// <summary>
    /// Xml serializer for .hfss
    /// </summary>
    internal interface IHfssExporter
    {
        /// <summary>
        /// Exports data to .hfss file
        /// </summary>
        /// <returns><see cref="Block"/> list</returns>
        IEnumerable<Block> Export();
    }
}
