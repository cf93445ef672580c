using System;
using System.Threading.Tasks;
using Grpc.Core;

namespace Melmedex.Artemis.Proxy.Dalbero.Grpc
{
    /// <summary>
    /// A running Dalbero server process.
    /// </summary>
    public interface IFdtdServer : IDisposable
    {
        /// <summary>
        /// Gets a channel connected to the server.
        /// </summary>
        Task<Channel> GetChannel();

        /// <summary>
        /// Ends the server process at once.
        /// </summary>
        void Kill();
    }
}
